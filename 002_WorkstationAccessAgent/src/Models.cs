/*
 * Plain data shapes for the persisted device settings and the runtime config. Their initializers
 * are the values used when a field is missing from JSON or no config can be loaded.
 */
namespace WorkstationAccessAgent;

internal sealed class SecureSettings
{
    public bool SetupComplete { get; set; } = false;
    public string LaravelBaseUrl { get; set; } = "http://localhost:8000";
    public string DeviceUid { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public string AdminPinSalt { get; set; } = "";
    public string AdminPinHash { get; set; } = "";
}

internal sealed class RuntimeConfig
{
    /// <summary>
    /// These defaults equal the fallbacks ConfigFetcher uses for absent keys.
    /// </summary>
    public int NoPresenceTimeoutSeconds { get; set; } = 300;
    public int InactivityWarningSeconds { get; set; } = 10;
    public int ShutdownGraceSeconds { get; set; } = 90;
    public bool DisableTaskManager { get; set; } = false;
    /// <summary>
    /// Holds a value only after a fresh download. Cached copies store "".
    /// </summary>
    public string AdminPin { get; set; } = "";
    public string Version { get; set; } = "defaults";
    public string FetchedAt { get; set; } = "";
    /// <summary>
    /// ConfigFetcher sets this to "server", "cache" or "defaults".
    /// </summary>
    public string Source { get; set; } = "defaults";
}
