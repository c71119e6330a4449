using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkstationAccessClient;

/// <summary>
/// The kiosk's settings in kiosk.config.json (beside the log), and the last config the access
/// agent reported, kept so the kiosk still has values while the agent is down.
/// </summary>
public sealed class ClientConfig
{
    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    public static string ConfigPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WorkstationAccessClient",
        "kiosk.config.json");

    /// <summary>
    /// Loaded once; a missing or unreadable file gives defaults.
    /// </summary>
    public static ClientConfig Instance { get; } = Load();

    /// <summary>
    /// Whether the agent answered the last config request.
    /// </summary>
    public static bool AgentAvailable { get; private set; }

    public static event Action? SettingsChanged;

    public string LaravelBaseUrl { get; set; } = "http://localhost:8000";
    public string DeviceUid { get; set; } = Environment.MachineName;
    public string PairingCode { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public bool SerialEnabled { get; set; } = true;
    public string SerialPort { get; set; } = "";
    public int SerialBaud { get; set; } = 115200;
    public int PcPort { get; set; } = 1;
    public int ListenPort { get; set; } = 8765;
    public string Mode { get; set; } = "";
    public bool SoundEnabled { get; set; } = true;
    public bool AllowSimulationHotkeys { get; set; }
    public bool FirstRunSetupDone { get; set; }

    // The last config from the agent.
    public int NoPresenceTimeoutSeconds { get; set; } = 300;
    public int InactivityWarningSeconds { get; set; } = 10;
    public int ShutdownGraceSeconds { get; set; } = 90;
    public bool DisableTaskManager { get; set; }
    public string ConfigSource { get; set; } = "defaults";
    public string ConfigFetchedAt { get; set; } = "";
    public bool AgentSetupComplete { get; set; }

    /// <summary>
    /// The agent's last answer on pairing; null until it has answered.
    /// </summary>
    [JsonIgnore]
    public bool? AgentPaired { get; private set; }

    [JsonIgnore]
    public bool HasToken => AgentPaired ?? !string.IsNullOrWhiteSpace(DeviceToken);

    // Clamped to the same ranges the agent applies to server values.
    [JsonIgnore]
    public int EffectiveNoPresenceTimeoutSeconds => Math.Clamp(NoPresenceTimeoutSeconds, 30, 86400);

    [JsonIgnore]
    public int EffectiveWarningSeconds => Math.Clamp(InactivityWarningSeconds, 3, 120);

    [JsonIgnore]
    public int EffectiveShutdownGraceSeconds => Math.Clamp(ShutdownGraceSeconds, 5, 3600);

    internal static ClientConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(ConfigPath)) ?? new ClientConfig();
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Config] could not read kiosk.config.json: " + ex.Message);
        }
        return new ClientConfig();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, FileOptions));
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Config] could not save kiosk.config.json: " + ex.Message);
        }
    }

    public static void NotifySettingsChanged() => SettingsChanged?.Invoke();

    /// <summary>
    /// "debug" gives "Debug", "production" or "prod" gives "Production", in any case; anything
    /// else gives "".
    /// </summary>
    public static string NormalizeMode(string? mode) => (mode ?? "").Trim().ToLowerInvariant() switch
    {
        "debug" => "Debug",
        "production" or "prod" => "Production",
        _ => "",
    };

    /// <summary>
    /// Copies the agent's config and saves it. With no agent the values held stay. Returns whether
    /// the values came from the server.
    /// </summary>
    public async Task<bool> RefreshFromAgentAsync()
    {
        AgentReply? reply = await AgentClient.GetConfigAsync().ConfigureAwait(false);
        if (reply?.Ok != true)
        {
            AgentAvailable = false;
            SimpleLog.Log("[Config] agent unavailable; keeping cached config");
            return false;
        }

        AgentAvailable = true;
        NoPresenceTimeoutSeconds = reply.NoPresenceTimeoutSeconds ?? NoPresenceTimeoutSeconds;
        InactivityWarningSeconds = reply.InactivityWarningSeconds ?? InactivityWarningSeconds;
        ShutdownGraceSeconds = reply.ShutdownGraceSeconds ?? ShutdownGraceSeconds;
        DisableTaskManager = reply.DisableTaskManager ?? DisableTaskManager;
        ConfigSource = reply.Source ?? ConfigSource;
        ConfigFetchedAt = reply.FetchedAt ?? ConfigFetchedAt;
        AgentSetupComplete = reply.SetupComplete ?? AgentSetupComplete;
        AgentPaired = reply.Paired;
        if (reply.DeviceToken != null) DeviceToken = reply.DeviceToken;
        if (!string.IsNullOrWhiteSpace(reply.LaravelBaseUrl)) LaravelBaseUrl = reply.LaravelBaseUrl;
        if (!string.IsNullOrWhiteSpace(reply.DeviceUid)) DeviceUid = reply.DeviceUid;
        Save();
        SimpleLog.Log($"[Config] agent config applied (source {ConfigSource})");
        return reply.Source == "server";
    }

    /// <summary>
    /// Only the agent can check the PIN; with no agent nothing matches.
    /// </summary>
    public async Task<bool> PinMatchesAsync(string pin)
        => await AgentClient.VerifyPinAsync(pin).ConfigureAwait(false) == true;
}
