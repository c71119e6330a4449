using System.Security.Cryptography;
using System.Text.Json;

namespace WorkstationAccessAgent;

/// <summary>
/// Answers the client's pipe commands. Guarded commands need the authToken that the last matching
/// verify_pin returned.
/// </summary>
internal sealed class ClientAgent
{
    private readonly SecureStore _store;
    private volatile string? _authToken;

    public ClientAgent(SecureStore store)
    {
        _store = store;
    }

    public void ApplyCachedPolicy()
    {
        PolicyManager.SetTaskManagerDisabled(ConfigFetcher.ReadCache().DisableTaskManager);
    }

    public async Task<object> HandleAsync(JsonElement request)
    {
        string cmd = Text(request, "cmd");
        switch (cmd)
        {
            case "ping":
                return new { ok = true };

            case "get_config":
            {
                RuntimeConfig config = await ConfigFetcher.LoadAsync(_store);
                PolicyManager.SetTaskManagerDisabled(config.DisableTaskManager);
                return ConfigReply(config, Flag(request, "debug"), null);
            }

            case "get_runtime":
                return ConfigReply(ConfigFetcher.ReadCache(), false, MaintenanceFlag.IsActive);

            case "verify_pin":
            {
                if (!LocalPinVerifier.Matches(Text(request, "pin")))
                    return new { ok = true, matches = false };
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                _authToken = token;
                return new { ok = true, matches = true, authToken = token };
            }

            case "set_pin":
            {
                if (!IsAuthorized(request)) return Refused();
                string pin = Text(request, "pin");
                if (string.IsNullOrWhiteSpace(pin)) return new { ok = false, message = "The PIN must not be blank." };
                LocalPinVerifier.Write(pin);
                AgentLog.Write("[pin] admin PIN changed");
                return new { ok = true, message = "Admin PIN saved." };
            }

            case "set_watchdog":
            {
                bool enabled = Flag(request, "enabled");
                if (!enabled && !IsAuthorized(request)) return Refused();
                if (enabled)
                {
                    ClientWatchdog.Arm();
                    MaintenanceFlag.Clear();
                }
                else
                {
                    ClientWatchdog.Disarm();
                    MaintenanceFlag.Set("maintenance exit");
                }
                return new { ok = true };
            }

            case "shutdown":
                if (!IsAuthorized(request)) return Refused();
                AgentLog.Write("[pipe] shutdown requested");
                // A short delay lets this reply reach the client before the pipe closes.
                Program.ShutdownSource?.CancelAfter(250);
                return new { ok = true };

            default:
                return new { ok = false, message = "Unknown command." };
        }
    }

    private Dictionary<string, object?> ConfigReply(RuntimeConfig config, bool withToken, bool? maintenanceExit)
    {
        SecureSettings s = _store.Settings;
        var reply = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["source"] = config.Source,
            ["fetchedAt"] = config.FetchedAt,
            ["version"] = config.Version,
            ["noPresenceTimeoutSeconds"] = config.NoPresenceTimeoutSeconds,
            ["inactivityWarningSeconds"] = config.InactivityWarningSeconds,
            ["shutdownGraceSeconds"] = config.ShutdownGraceSeconds,
            ["disableTaskManager"] = config.DisableTaskManager,
            ["laravelBaseUrl"] = s.LaravelBaseUrl,
            ["deviceUid"] = s.DeviceUid,
            ["paired"] = !string.IsNullOrWhiteSpace(s.DeviceToken),
            ["setupComplete"] = s.SetupComplete,
        };
        if (withToken) reply["deviceToken"] = s.DeviceToken;
        if (maintenanceExit is bool active) reply["maintenanceExit"] = active;
        return reply;
    }

    private bool IsAuthorized(JsonElement request)
    {
        string? token = _authToken;
        return token is not null && Text(request, "authToken") == token;
    }

    private static object Refused() => new { ok = false, message = "Admin PIN required." };

    private static string Text(JsonElement request, string name)
        => request.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    private static bool Flag(JsonElement request, string name)
        => request.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.True;
}
