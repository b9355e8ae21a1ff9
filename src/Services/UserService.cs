/*
 * Plain data types for a user account and for the outcome of a sign-in attempt.
 */
using System.Security.Cryptography;

namespace IxvoLor.App.Services;

public class IxvoLorUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> FunctionalRoles { get; set; } = [];
    /// <summary>
    /// Joins roles with " + ", so roles A and B show "A + B". An empty list shows "—".
    /// </summary>
    public string FunctionalRolesDisplay => FunctionalRoles.Count > 0 ? string.Join(" + ", FunctionalRoles) : "—";
    public bool IsActive { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
}

public sealed class AuthenticationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public SessionUser? User { get; init; }
}
