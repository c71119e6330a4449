/*
 * Downloads this device's runtime settings from the server, keeps each number inside a fixed
 * range, and falls back to the on-disk cache or the built-in defaults whenever anything goes
 * wrong. LoadAsync sends the stored device token and parses the "config" object. A good download
 * writes the admin PIN into the local verifier, then saves a copy with the PIN blanked, which
 * ReadCache later returns with Source "cache". A 401 whose body carries code device_not_paired
 * clears and saves the token, so later calls skip the network and read only the cache.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace WorkstationAccessAgent;

internal static class ConfigFetcher
{
    /// <summary>
    /// One client shared by all calls. A request that passes 6 seconds throws, and the outer catch
    /// turns that into a cache read.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    public static async Task<RuntimeConfig> LoadAsync(SecureStore store)
    {
        SecureSettings s = store.Settings;
        // Without a base URL or token no request is made. Once the token is cleared below, every
        // later call ends here until a new token is stored.
        if (string.IsNullOrWhiteSpace(s.LaravelBaseUrl) || string.IsNullOrWhiteSpace(s.DeviceToken))
            return ReadCache();

        try
        {
            string url = s.LaravelBaseUrl.Trim().TrimEnd('/') + "/api/device/config";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("X-Device-Token", s.DeviceToken);
            req.Headers.Accept.ParseAdd("application/json");
            using HttpResponseMessage res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                int status = (int)res.StatusCode;
                string err = await res.Content.ReadAsStringAsync();
                AgentLog.Write($"[config] HTTP {status} from {url}: {Preview(err)}");
                // A 401 clears the token only when the body names device_not_paired. Any other
                // 401, or an unparseable body, keeps the token.
                if (status == 401 && IsDeviceNotPaired(err))
                {
                    s.DeviceToken = "";
                    // Persists the empty token, so it stays cleared after a restart.
                    store.Save();
                    AgentLog.Write("[config] device token revoked by server; cleared locally");
                }
                else if (status == 401)
                {
                    AgentLog.Write("[config] 401 did not confirm device_not_paired; keeping device token");
                }
                return ReadCache();
            }
            // A body that is not JSON throws here; the catch below then returns the cache.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            JsonElement root = doc.RootElement;
            // A missing or non-object "config" yields the cache, not the defaults.
            if (!root.TryGetProperty("config", out JsonElement cfg) || cfg.ValueKind != JsonValueKind.Object)
                return ReadCache();

            // Example: no_presence_timeout_seconds 10 becomes 30, and "600" given as a string
            // becomes 600. A missing or non-string root "version" gives "server".
            var runtime = new RuntimeConfig
            {
                NoPresenceTimeoutSeconds = ClampInt(cfg, "no_presence_timeout_seconds", 300, 30, 86400),
                InactivityWarningSeconds = ClampInt(cfg, "inactivity_warning_seconds", 10, 3, 120),
                ShutdownGraceSeconds = ClampInt(cfg, "shutdown_grace_seconds", 90, 5, 3600),
                DisableTaskManager = ReadBool(cfg, "disable_task_manager", false),
                AdminPin = ReadString(cfg, "admin_pin"),
                Version = root.TryGetProperty("version", out JsonElement ver) && ver.ValueKind == JsonValueKind.String ? ver.GetString() ?? "server" : "server",
                FetchedAt = DateTimeOffset.Now.ToString("O"),
                Source = "server",
            };
            // An empty PIN leaves any earlier verifier file as it was.
            if (!string.IsNullOrEmpty(runtime.AdminPin))
                LocalPinVerifier.Write(runtime.AdminPin);
            // The cache is written after the verifier, and the runtime object returned to the
            // caller still holds the PIN.
            WriteCache(runtime);
            AgentLog.Write("[config] downloaded from server (version " + runtime.Version + ")");
            return runtime;
        }
        catch (Exception ex)
        {
            AgentLog.Write("[config] download failed: " + ex.Message);
            return ReadCache();
        }
    }

    /// <summary>
    /// Returns the cached settings marked "cache". A missing file, a read or parse error, or a file
    /// holding JSON null all give a fresh defaults object. AdminPin from the cache is empty,
    /// because WriteCache blanks it.
    /// </summary>
    public static RuntimeConfig ReadCache()
    {
        try
        {
            if (File.Exists(Paths.CacheFile))
            {
                RuntimeConfig? cached = JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(Paths.CacheFile), Json.Options);
                if (cached is not null)
                {
                    cached.Source = "cache";
                    return cached;
                }
            }
        }
        catch (Exception ex)
        {
            AgentLog.Write("[config] cache read failed: " + ex.Message);
        }
        return new RuntimeConfig { Source = "defaults" };
    }

    /// <summary>
    /// Saves a copy with AdminPin set to "". It writes a temp file and moves it over the target, so
    /// a reader never sees a half-written cache. Errors are only logged.
    /// </summary>
    private static void WriteCache(RuntimeConfig config)
    {
        try
        {
            Directory.CreateDirectory(Paths.DataFolder);
            string tmp = Paths.CacheFile + ".tmp";
            var stored = new RuntimeConfig
            {
                NoPresenceTimeoutSeconds = config.NoPresenceTimeoutSeconds,
                InactivityWarningSeconds = config.InactivityWarningSeconds,
                ShutdownGraceSeconds = config.ShutdownGraceSeconds,
                DisableTaskManager = config.DisableTaskManager,
                AdminPin = "",
                Version = config.Version,
                FetchedAt = config.FetchedAt,
                Source = config.Source,
            };
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, Json.Options));
            File.Move(tmp, Paths.CacheFile, overwrite: true);
            // Lets built-in Users read the cache file.
            LocalPinVerifier.EnsureReadableByUsers(Paths.CacheFile);
        }
        catch (Exception ex)
        {
            AgentLog.Write("[config] cache write failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Matches code case-insensitively, so "DEVICE_NOT_PAIRED" also counts. A body that does not
    /// parse returns false.
    /// </summary>
    private static bool IsDeviceNotPaired(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("code", out JsonElement code)
                && code.ValueKind == JsonValueKind.String
                && string.Equals(code.GetString(), "device_not_paired", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Turns line breaks into spaces so the log entry stays on one line. Text over 240 characters
    /// is cut to 240 plus "...". Null gives "".
    /// </summary>
    private static string Preview(string value)
    {
        string text = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length > 240 ? text.Substring(0, 240) + "..." : text;
    }

    /// <summary>
    /// A missing key or an unusable kind returns the fallback unclamped; a usable value is clamped.
    /// GetInt32 throws on a number such as 12.5, and inside LoadAsync that leads to the cache.
    /// </summary>
    private static int ClampInt(JsonElement element, string name, int fallback, int min, int max)
    {
        if (!element.TryGetProperty(name, out JsonElement el)) return fallback;
        int value;
        if (el.ValueKind == JsonValueKind.Number) value = el.GetInt32();
        else if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int parsed)) value = parsed;
        else return fallback;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Numbers count as true when nonzero. Strings go through bool.TryParse, so "True" works but
    /// "1" gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement element, string name, bool fallback)
    {
        if (!element.TryGetProperty(name, out JsonElement el)) return fallback;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.GetInt32() != 0,
            JsonValueKind.String => bool.TryParse(el.GetString(), out bool b) ? b : fallback,
            _ => fallback,
        };
    }

    /// <summary>
    /// A missing key or JSON null gives "". Other kinds become their trimmed JSON text, so 1234
    /// becomes "1234".
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement el)) return "";
        return el.ValueKind switch
        {
            JsonValueKind.String => (el.GetString() ?? "").Trim(),
            JsonValueKind.Null => "",
            _ => (el.ToString() ?? "").Trim(),
        };
    }
}
