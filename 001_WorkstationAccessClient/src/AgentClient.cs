using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WorkstationAccessClient;

internal sealed class AgentReply
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? Source { get; set; }
    public string? FetchedAt { get; set; }
    public string? Version { get; set; }
    public int? NoPresenceTimeoutSeconds { get; set; }
    public int? InactivityWarningSeconds { get; set; }
    public int? ShutdownGraceSeconds { get; set; }
    public bool? DisableTaskManager { get; set; }
    public string? LaravelBaseUrl { get; set; }
    public string? DeviceUid { get; set; }
    public string? DeviceToken { get; set; }
    public string? PairingCode { get; set; }
    public bool? Paired { get; set; }
    public bool? SetupComplete { get; set; }
    public bool? Matches { get; set; }
    public bool? MaintenanceExit { get; set; }
    /// <summary>
    /// Guard token returned by a successful verify_pin for the current client
    /// process, sent (as authToken) with the agent's guarded commands.
    /// </summary>
    public string? AuthToken { get; set; }
}

/// <summary>
/// Client side of the Workstation Access Agent's pipe protocol
/// (\\.\pipe\WorkstationAccessAgent, JSON-lines: one request line, one reply
/// line).
/// </summary>
internal static class AgentClient
{
    private const string PipeName = "WorkstationAccessAgent";

    /// <summary>
    /// In-memory guard token from the last successful verify_pin. Not
    /// persisted: token presence is per-process only.
    /// </summary>
    private static string? _authToken;
    /// <summary>
    /// Becomes true only after a PIN match that returned a non-blank token, and never resets within
    /// the process.
    /// </summary>
    public static bool IsAuthorized => !string.IsNullOrEmpty(_authToken);

    /// <summary>
    /// Sends one JSON-line request and reads one JSON-line reply. Returns null
    /// when the agent is not running (every caller treats that as "agent
    /// unavailable" and falls back to local cached config).
    /// </summary>
    public static async Task<AgentReply?> SendAsync(
        object request,
        int connectTimeoutMs = 4000,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Timeouts below 100 ms are raised to 100 ms. The linked source also cancels the reply
            // read, not just the connect.
            timeoutCts.CancelAfter(Math.Max(100, connectTimeoutMs));
            await pipe.ConnectAsync(timeoutCts.Token).ConfigureAwait(false);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request)).ConfigureAwait(false);
            var line = await reader.ReadLineAsync(timeoutCts.Token).ConfigureAwait(false);
            // Closed pipe with no line yields null, treated like an unavailable agent.
            return line == null ? null : JsonSerializer.Deserialize<AgentReply>(line, ReadOptions);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            SimpleLog.Log("[Agent] TimeoutException: The operation has timed out.");
            return null;
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Agent] " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Blocks the calling thread; on the UI thread this freezes the window for up to the timeout.
    /// </summary>
    public static AgentReply? Send(object request, int connectTimeoutMs = 4000)
        => SendAsync(request, connectTimeoutMs).GetAwaiter().GetResult();

    public static async Task<bool> IsAvailableAsync(int connectTimeoutMs = 500)
        => (await SendAsync(new { cmd = "ping" }, connectTimeoutMs).ConfigureAwait(false))?.Ok == true;

    public static bool IsAvailable()
        => IsAvailableAsync(500).GetAwaiter().GetResult();

    /// <summary>
    /// Agent's current machine config (watchdog thresholds, disable_task_manager,
    /// Laravel URL + token presence). Null if the agent is unavailable.
    /// </summary>
    public static Task<AgentReply?> GetConfigAsync()
        => SendAsync(new { cmd = "get_config", debug = !AppMode.IsProduction }, 8000);

    public static AgentReply? GetConfig()
        => GetConfigAsync().GetAwaiter().GetResult();

    public static Task<AgentReply?> GetRuntimeAsync()
        => SendAsync(new { cmd = "get_runtime" });

    public static AgentReply? GetRuntime(int connectTimeoutMs = 4000)
        => Send(new { cmd = "get_runtime" }, connectTimeoutMs);

    /// <summary>
    /// Sends the PIN to the agent for verification. True/false is the admin's
    /// answer; null means the agent couldn't adjudicate — callers must then
    /// keep the kiosk locked instead of accepting the PIN locally.
    /// </summary>
    public static async Task<bool?> VerifyPinAsync(string pin)
    {
        // Null reply or missing Matches both return null, which callers treat as unknown, not as a
        // mismatch.
        var reply = await SendAsync(new { cmd = "verify_pin", pin }).ConfigureAwait(false);
        // A successful adjudication mints the per-process guard token; capture it
        // so later guarded calls can authenticate.
        if (reply?.Matches == true && !string.IsNullOrWhiteSpace(reply.AuthToken))
            _authToken = reply.AuthToken;
        return reply?.Matches;
    }

    public static bool? VerifyPin(string pin)
        => VerifyPinAsync(pin).GetAwaiter().GetResult();

    /// <summary>
    /// Sends the new PIN to the agent for storage. Returns the agent's reply;
    /// null when the agent is unavailable.
    /// </summary>
    public static Task<AgentReply?> SetPinAsync(string pin)
        => SendAsync(new { cmd = "set_pin", pin, authToken = _authToken }, 4000);

    public static AgentReply? SetPin(string pin)
        => SetPinAsync(pin).GetAwaiter().GetResult();

    /// <summary>
    /// Pairs this machine with the server through the agent; the device token
    /// stays with the agent.
    /// </summary>
    public static Task<AgentReply?> PairAsync(string deviceUid, string pairingCode, string baseUrl,
                                              bool firstRun = false)
        => SendAsync(new { cmd = "pair", deviceUid, pairingCode, baseUrl, authToken = _authToken,
                           firstRun }, 20000);

    public static AgentReply? Pair(string deviceUid, string pairingCode, string baseUrl,
                                   bool firstRun = false)
        => PairAsync(deviceUid, pairingCode, baseUrl, firstRun).GetAwaiter().GetResult();

    /// <summary>
    /// Removes this machine's server-side pairing through the agent. Returns
    /// the agent's reply; null when it is unavailable.
    /// </summary>
    public static Task<AgentReply?> ForgetPairingAsync()
        => SendAsync(new { cmd = "forget_pairing", authToken = _authToken }, 20000);

    public static AgentReply? ForgetPairing()
        => ForgetPairingAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Arms or disarms the agent's no-presence watchdog guard. Disarming sends
    /// the guard token. Returns false when the agent is unavailable.
    /// </summary>
    public static async Task<bool> SetWatchdogAsync(bool enabled, int connectTimeoutMs = 4000)
        => (await SendAsync(new { cmd = "set_watchdog", enabled, authToken = enabled ? null : _authToken },
                            connectTimeoutMs).ConfigureAwait(false))?.Ok == true;

    public static bool SetWatchdog(bool enabled)
        => SetWatchdogAsync(enabled).GetAwaiter().GetResult();

    /// <summary>
    /// Asks the agent to exit via the pipe. True only means the agent accepted
    /// the request.
    /// </summary>
    public static async Task<bool> ShutdownAgentAsync()
        => (await SendAsync(new { cmd = "shutdown", authToken = _authToken }).ConfigureAwait(false))?.Ok == true;

    public static bool ShutdownAgent() => ShutdownAgentAsync().GetAwaiter().GetResult();

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
