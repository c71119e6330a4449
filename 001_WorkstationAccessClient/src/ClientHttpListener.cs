using System.Net;
using System.Text.RegularExpressions;

namespace WorkstationAccessClient;

/// <summary>
/// Takes card scans and motion from the reader board over the LAN: GET /scan?uid=HEX and
/// /motion?state=1|0, the HTTP twins of the serial "Scan:" and "Motion:" lines.
/// </summary>
public sealed class ClientHttpListener : IDisposable
{
    /// <summary>
    /// The same 4 to 16 hex digits as the serial "Scan:" line.
    /// </summary>
    private static readonly Regex UidPattern = new(
        @"^[0-9A-Fa-f]{4,16}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly HttpListener _listener = new();
    private readonly int _port;
    private readonly int _reader;

    /// <summary>
    /// The room's state as the board last reported it over HTTP.
    /// </summary>
    public volatile bool MotionDetected;

    /// <summary>Fires on a pool thread for every card - subscribers must marshal to the UI.</summary>
    public event Action<string, int>? CardScanned;

    public ClientHttpListener(int port, int reader)
    {
        _port = port;
        _reader = reader;
    }

    /// <summary>
    /// A failed start (port taken, no URL reservation) is logged, and the kiosk runs without it.
    /// </summary>
    public void Start()
    {
        try
        {
            _listener.Prefixes.Add($"http://+:{_port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
            SimpleLog.Log($"[Http] listening on port {_port}");
        }
        catch (Exception ex)
        {
            SimpleLog.Log($"[Http] could not listen on port {_port}: {ex.Message}");
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                // Dispose stops the listener, which ends the wait.
                break;
            }

            try
            {
                context.Response.StatusCode = Handle(context.Request);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                SimpleLog.Log("[Http] request failed: " + ex.Message);
            }
        }
    }

    private int Handle(HttpListenerRequest request)
    {
        string path = (request.Url?.AbsolutePath ?? "").TrimEnd('/');
        if (path.Equals("/scan", StringComparison.OrdinalIgnoreCase))
        {
            string uid = (request.QueryString["uid"] ?? "").Trim();
            if (!UidPattern.IsMatch(uid)) return 400;
            uid = uid.ToUpperInvariant();
            SimpleLog.Log("[Http] scan uid=" + LogRedactor.Card(uid));
            CardScanned?.Invoke(uid, _reader);
            return 200;
        }

        if (path.Equals("/motion", StringComparison.OrdinalIgnoreCase))
        {
            string? state = request.QueryString["state"];
            if (state is not ("1" or "0")) return 400;
            bool motion = state == "1";
            if (motion != MotionDetected) SimpleLog.Log("[Http] motion " + (motion ? "detected" : "clear"));
            MotionDetected = motion;
            return 200;
        }

        return 404;
    }

    public void Dispose()
    {
        try
        {
            _listener.Close();
        }
        catch
        {
            // ignored
        }
    }
}
