namespace IxvoLor.App.Services;

/// <summary>The build version as the start log, audit and security events show it.</summary>
public static class AppInfo
{
    public static string VersionText => AppVersion.Current;
    public static string FullVersion => AppVersion.Current;
}
