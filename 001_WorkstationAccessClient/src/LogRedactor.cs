namespace WorkstationAccessClient;

/// <summary>
/// Keeps card ids out of the log in Production; Debug logs them for troubleshooting.
/// </summary>
public static class LogRedactor
{
    public static string Card(string uid) => AppMode.IsDebug ? uid : "[REDACTED]";
}
