/*
 * Takes each pipe request, picks a handler by its "cmd" string and returns an anonymous object or
 * a dictionary as the reply. A matching verify_pin puts a fresh random token in one shared field,
 * and set_pin, forget_pairing, shutdown, turning the watchdog off and any pairing after the first
 * then need that exact token in the request. Pairing and unpairing go to the server through
 * PostAsync, and the result is written into the SecureStore settings and saved. Config commands
 * and the watchdog switch hand their work to ConfigFetcher, PolicyManager, ClientWatchdog and
 * MaintenanceFlag.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace WorkstationAccessAgent;

/// <summary>
/// Answers the client's pipe commands. Guarded commands need the authToken that the last matching
/// verify_pin returned.
/// </summary>
internal sealed class ClientAgent
{
    /// <summary>
    /// One client shared by every instance. The 15-second timeout makes a hung server end up in
    /// PostAsync's catch, which the client sees as "Could not reach the server".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly SecureStore _store;
    /// <summary>
    /// Null until the first matching PIN, so IsAuthorized refuses every guarded command before
    /// then. It is volatile so that a request handled on another thread reads the latest token.
    /// </summary>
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
        // A missing or non-string "cmd" gives "", which falls through to "Unknown command.".
        string cmd = Text(request, "cmd");
        switch (cmd)
        {
            case "ping":
                return new { ok = true };

            case "get_config":
            {
                RuntimeConfig config = await ConfigFetcher.LoadAsync(_store);
                // The Task Manager policy is applied again from the freshly loaded config. The
                // device token goes into the reply only when "debug" is the JSON value true.
                PolicyManager.SetTaskManagerDisabled(config.DisableTaskManager);
                return ConfigReply(config, Flag(request, "debug"), null);
            }

            case "get_runtime":
                // Only this command adds maintenanceExit; get_config passes null, so that key is
                // left out.
                return ConfigReply(ConfigFetcher.ReadCache(), false, MaintenanceFlag.IsActive);

            case "verify_pin":
            {
                // A wrong PIN still answers ok=true, because the request itself worked. The
                // earlier token stays in force.
                if (!LocalPinVerifier.Matches(Text(request, "pin")))
                    return new { ok = true, matches = false };
                // 32 random bytes give 64 uppercase hex characters. A new token replaces the old
                // one, so only the most recent match authorizes.
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                _authToken = token;
                return new { ok = true, matches = true, authToken = token };
            }

            case "set_pin":
            {
                if (!IsAuthorized(request)) return Refused();
                string pin = Text(request, "pin");
                // Text gives "" for a missing or non-string pin, so those are refused here too.
                if (string.IsNullOrWhiteSpace(pin)) return new { ok = false, message = "The PIN must not be blank." };
                LocalPinVerifier.Write(pin);
                AgentLog.Write("[pin] admin PIN changed");
                return new { ok = true, message = "Admin PIN saved." };
            }

            case "pair":
            {
                // The first-run pairing needs no PIN, but only while this PC holds no device token.
                bool firstRun = Flag(request, "firstRun") && string.IsNullOrWhiteSpace(_store.Settings.DeviceToken);
                if (!firstRun && !IsAuthorized(request)) return Refused();
                string uid = Text(request, "deviceUid").Trim();
                // Trailing slashes are cut so that appending "/api/device/activate" never gives a
                // double slash.
                string baseUrl = Text(request, "baseUrl").Trim().TrimEnd('/');
                var (body, message) = await PostAsync(baseUrl + "/api/device/activate",
                    new { device_uid = uid, pairing_code = Text(request, "pairingCode").Trim() }, "");
                // Without a body, the message comes from PostAsync. With a body but no string
                // "token", the reply says the server sent no device token.
                string token = body is { } answer ? Text(answer, "token") : "";
                if (token.Length == 0) return new { ok = false, message = body is null ? message : "The server sent no device token." };

                SecureSettings s = _store.Settings;
                s.LaravelBaseUrl = baseUrl;
                s.DeviceUid = uid;
                s.DeviceToken = token;
                s.SetupComplete = true;
                // Save logs its own failures and does not throw, so the reply can report pairing
                // even if secure.json was not written.
                _store.Save();
                AgentLog.Write("[pair] paired as " + uid);
                await ConfigFetcher.LoadAsync(_store);
                return new { ok = true, message = "Paired as " + uid + "." };
            }

            case "forget_pairing":
            {
                if (!IsAuthorized(request)) return Refused();
                SecureSettings s = _store.Settings;
                // The local token is cleared only when the server answers with a JSON object. A
                // failed unpair leaves the PC paired. pairingCode is "" if the answer has none.
                var (body, message) = await PostAsync(s.LaravelBaseUrl.Trim().TrimEnd('/') + "/api/device/unpair", new { }, s.DeviceToken);
                if (body is not { } answer) return new { ok = false, message };
                s.DeviceToken = "";
                _store.Save();
                AgentLog.Write("[pair] unpaired; device token cleared");
                return new { ok = true, pairingCode = Text(answer, "pairing_code"), message = "Unpaired." };
            }

            case "set_watchdog":
            {
                bool enabled = Flag(request, "enabled");
                // Turning the watchdog on needs no token. Turning it off needs one, because it
                // also sets the maintenance flag.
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

    /// <summary>
    /// A dictionary is used so that optional keys can be added. "paired" is true only when the
    /// device token is not blank.
    /// </summary>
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

    /// <summary>
    /// Posts JSON to the server. Gives the answer's body on success; otherwise no body and a
    /// message for the client, the server's own when it sent one.
    /// </summary>
    private static async Task<(JsonElement? Body, string Message)> PostAsync(string url, object payload, string deviceToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
            req.Headers.Accept.ParseAdd("application/json");
            if (deviceToken.Length > 0) req.Headers.Add("X-Device-Token", deviceToken);
            using HttpResponseMessage res = await Http.SendAsync(req);
            string text = await res.Content.ReadAsStringAsync();
            JsonElement? body = null;
            // A body that is not JSON leaves body null. Clone gives an element that stays readable
            // once the parsed document is no longer used.
            try { body = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
            // Success needs both a 2xx status and a JSON object. A 200 with an array or plain text
            // counts as a failure: "The server answered HTTP 200.".
            if (res.IsSuccessStatusCode && body is { ValueKind: JsonValueKind.Object }) return (body, "");
            AgentLog.Write($"[pair] HTTP {(int)res.StatusCode} from {url}");
            string message = body is { ValueKind: JsonValueKind.Object } error ? Text(error, "message") : "";
            return (null, message.Length > 0 ? message : $"The server answered HTTP {(int)res.StatusCode}.");
        }
        catch (Exception ex)
        {
            AgentLog.Write("[pair] request to " + url + " failed: " + ex.Message);
            return (null, "Could not reach the server: " + ex.Message);
        }
    }

    private bool IsAuthorized(JsonElement request)
    {
        string? token = _authToken;
        // An exact string comparison. A missing authToken reads as "", which never equals a
        // 64-character token.
        return token is not null && Text(request, "authToken") == token;
    }

    private static object Refused() => new { ok = false, message = "Admin PIN required." };

    private static string Text(JsonElement request, string name)
        => request.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    /// <summary>
    /// Only the JSON literal true counts. The string "true" or the number 1 gives false.
    /// </summary>
    private static bool Flag(JsonElement request, string name)
        => request.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.True;
}
