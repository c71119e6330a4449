/*
 * Declares the client's two run modes, the set of administrator actions, and the fixed string
 * codes that describe why a card scan failed.
 */
namespace WorkstationAccessClient;

public enum ClientMode
{
    /// <summary>
    /// Debug has value zero, so an unset ClientMode defaults to Debug.
    /// </summary>
    Debug,
    Production
}

public enum AdminAction
{
    /// <summary>
    /// None is zero and is the default for an unset AdminAction.
    /// </summary>
    None,
    Exit,
    Setup,
    ViewLog,
    ToggleMode,
    LockNow,
    Restart,
    Shutdown,
    BypassLockscreen
}

public static class ScanErrorCodes
{
    /// <summary>
    /// These are const strings, so their values are copied into every caller at compile time.
    /// </summary>
    public const string CardNotRegistered = "card_not_registered";
    public const string StudentDatabaseUnavailable = "student_database_unavailable";
    public const string StudentDatabaseConfiguration = "student_database_configuration_error";
    public const string StudentDatabaseUnexpectedResponse = "student_database_unexpected_response";
    public const string SessionLimitReached = "session_limit_reached";
    public const string DeviceNotPaired = "device_not_paired";
    public const string LibraryServerUnavailable = "library_server_unavailable";
    public const string LibraryServerError = "library_server_error";
}
