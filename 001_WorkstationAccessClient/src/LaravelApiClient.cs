using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace WorkstationAccessClient;

/// <summary>
/// The kiosk's own calls to the library server: pairing while the agent is down, card check-ins,
/// session ends and remote commands. Kiosk calls name this PC by X-Device-Uid; pairing calls use
/// the client's own device token.
/// </summary>
public static class LaravelApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Snake-case keys, so Student's properties match without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private sealed record TokenReply(string? Token);
    private sealed record ErrorReply(string? Code, string? Message);
    private sealed record CommandsReply(List<RemoteCommand>? Commands);

    /// <summary>
    /// Pairs this PC with a pairing code; on success the uid and token are saved in ClientConfig.
    /// </summary>
    public static async Task<bool> ActivateAsync(string deviceUid, string pairingCode)
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Post, "/api/device/activate",
                new { device_uid = deviceUid, pairing_code = pairingCode }, withToken: false).ConfigureAwait(false);
            var reply = res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<TokenReply>(ReadOptions).ConfigureAwait(false) : null;
            if (string.IsNullOrWhiteSpace(reply?.Token))
            {
                SimpleLog.Log($"[Server] pairing refused (HTTP {(int)res.StatusCode})");
                return false;
            }

            var cfg = ClientConfig.Instance;
            cfg.DeviceUid = deviceUid;
            cfg.DeviceToken = reply.Token;
            cfg.Save();
            SimpleLog.Log("[Server] paired as " + deviceUid);
            return true;
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Server] pairing failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Revokes this PC's pairing on the server with the client's own token.
    /// </summary>
    public static async Task<bool> UnpairAsync()
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Post, "/api/device/unpair", null, withToken: true).ConfigureAwait(false);
            SimpleLog.Log($"[Server] unpair HTTP {(int)res.StatusCode}");
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Server] unpair failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Asks the server whether the card may start a session. A 200 answer is the result, allowed
    /// or not; everything else is an error code from ScanErrorCodes.
    /// </summary>
    public static async Task<ScanOutcome> CheckInAsync(string cardId)
    {
        HttpResponseMessage res;
        try
        {
            res = await SendAsync(HttpMethod.Post, "/api/device/scan", new { card_id = cardId }, withToken: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Server] check-in failed: " + ex.Message);
            return ScanOutcome.Failure(ScanErrorCodes.LibraryServerUnavailable);
        }

        using (res)
        {
            try
            {
                if (res.IsSuccessStatusCode)
                {
                    var result = await res.Content.ReadFromJsonAsync<ScanResult>(ReadOptions).ConfigureAwait(false);
                    return result != null
                        ? ScanOutcome.FromResult(result)
                        : ScanOutcome.Failure(ScanErrorCodes.LibraryServerError);
                }

                SimpleLog.Log($"[Server] check-in HTTP {(int)res.StatusCode}");
                var error = await ReadErrorAsync(res).ConfigureAwait(false);
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                    return ScanOutcome.Failure(ScanErrorCodes.DeviceNotPaired, error?.Message);
                return ScanOutcome.Failure(
                    string.IsNullOrWhiteSpace(error?.Code) ? ScanErrorCodes.LibraryServerError : error.Code,
                    error?.Message);
            }
            catch (Exception ex)
            {
                SimpleLog.Log("[Server] check-in answer unreadable: " + ex.Message);
                return ScanOutcome.Failure(ScanErrorCodes.LibraryServerError);
            }
        }
    }

    public static async Task<bool> EndSessionAsync(string sessionId)
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Post, $"/api/device/sessions/{Uri.EscapeDataString(sessionId)}/end", null, withToken: false).ConfigureAwait(false);
            SimpleLog.Log($"[Server] end session HTTP {(int)res.StatusCode}");
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Server] end session failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The commands the server holds for this PC; none when it cannot be asked.
    /// </summary>
    public static async Task<List<RemoteCommand>> FetchCommandsAsync()
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Get, "/api/device/commands", null, withToken: false).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return new List<RemoteCommand>();
            var reply = await res.Content.ReadFromJsonAsync<CommandsReply>(ReadOptions).ConfigureAwait(false);
            return reply?.Commands ?? new List<RemoteCommand>();
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Server] command poll failed: " + ex.Message);
            return new List<RemoteCommand>();
        }
    }

    private static Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool withToken)
    {
        var cfg = ClientConfig.Instance;
        var req = new HttpRequestMessage(method, cfg.LaravelBaseUrl.Trim().TrimEnd('/') + path);
        if (body != null) req.Content = JsonContent.Create(body);
        req.Headers.Accept.ParseAdd("application/json");
        if (withToken) req.Headers.Add("X-Device-Token", cfg.DeviceToken);
        else req.Headers.Add("X-Device-Uid", cfg.DeviceUid);
        return Http.SendAsync(req);
    }

    private static async Task<ErrorReply?> ReadErrorAsync(HttpResponseMessage res)
    {
        try
        {
            return await res.Content.ReadFromJsonAsync<ErrorReply>(ReadOptions).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
