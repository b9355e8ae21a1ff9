namespace IxvoLor.App.Services;

public sealed class SessionUser
{
    public string Id { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Role { get; init; } = "Standard User";
    /// <summary>
    /// The password given at sign-in. A LAN client sends it with each request so the Primary Host
    /// can verify the named user against its own user store.
    /// </summary>
    public string Password { get; init; } = "";
    /// <summary>
    /// Falls back to Username when DisplayName is null, empty or whitespace, so the label is never
    /// blank unless Username is too.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
}

public static class SessionService
{
    /// <summary>
    /// Null means nobody is signed in; IsAuthenticated reads only this.
    /// </summary>
    public static SessionUser? Current { get; private set; }
    public static bool IsAuthenticated => Current is not null;

    public static void SignIn(SessionUser user) => Current = user;
    public static void SignOut() => Current = null;
}
