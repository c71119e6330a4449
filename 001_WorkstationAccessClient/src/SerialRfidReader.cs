/*
 * Runs a background thread that opens a serial port, reads newline-terminated text lines from the
 * card-reader board, and turns them into card, motion and PIR-health state and events. Each pass
 * of Run picks a port through ResolvePort, which combines a cached port list with the SelectPort
 * preference order. It then reads with a 500 ms timeout until the read fails, a reconnect is
 * requested or the reader is disposed. The finally block clears connection and sensor state so the
 * volatile fields never describe a dead link. SendCommand shares the open port with the reader
 * thread through _activePort under _writeLock. Start must be called before anything is read, and
 * Dispose stops the loop.
 */
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace WorkstationAccessClient;

/// <summary>
/// Reads the Arduino card reader over a serial port on a background thread.
/// The Arduino prints "Scan: &lt;UID&gt;" for every card, "Motion: DETECTED/clear" for
/// the PIR motion sensor and "PIR: FAULT..."/"PIR: OK" for the sensor's health.
/// </summary>
public sealed class SerialRfidReader : IDisposable
{
    /// <summary>
    /// Used only by SelectPort, when no ports are listed and none is configured.
    /// </summary>
    private const string FallbackPort = "COM4";

    /// <summary>
    /// Passed unchanged as the second argument of every CardScanned event, so subscribers can tell
    /// readers apart.
    /// </summary>
    private readonly int _reader;
    private Thread? _thread;
    /// <summary>
    /// Loop condition for Run and SleepWhileRunning; Start sets it and Dispose clears it, from a
    /// different thread than the reader, hence volatile.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Set by Restart and Dispose; it ends the inner read loop and cuts the retry delay short, and
    /// Run clears it before reopening.
    /// </summary>
    private volatile bool _reconnectRequested;

    //  MotionDetected - the state of the room as the Arduino last reported it.
    //  MotionLineSeen - the firmware has sent at least one motion line since the
    //                   port was opened.
    //  PirFaulted     - the Arduino last reported the PIR as faulted, until it
    //                   reports "PIR: OK" again.
    public volatile bool MotionDetected;
    public volatile bool MotionLineSeen;
    public volatile bool PirFaulted;

    /// <summary>
    /// True only between a successful Open and the finally block of the same pass.
    /// </summary>
    public volatile bool IsConnected;

    /// <summary>Fires on the reader thread for every card - subscribers must marshal to the UI.</summary>
    public event Action<string, int>? CardScanned;

    /// <summary>Fires on the reader thread when the room goes occupied ('true') or vacant ('false').</summary>
    public event Action<bool>? MotionChanged;

    /// <summary>Every complete line received, for diagnostics.</summary>
    public event Action<string>? LineReceived;

    /// <summary>Fires when the port opens or is lost.</summary>
    public event Action? ConnectionChanged;

    /// <summary>
    /// Name of the open port, or null whenever IsConnected is false.
    /// </summary>
    public string? ConnectedPort { get; private set; }

    /// <summary>UTC timestamp of the last line received from the Arduino.</summary>
    public DateTime LastLineAtUtc { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Drops repeats of the same UID: a card read at t=0 s, 1 s and 2 s raises one event; a read at
    /// 2.6 s raises another, because lastScanAt only moves when an event fires.
    /// </summary>
    private static readonly TimeSpan RescanCooldown = TimeSpan.FromSeconds(2.5);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Threshold for the one-time log hint when an open port has produced no non-blank line.
    /// </summary>
    private static readonly TimeSpan NoDataHintAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The whole trimmed line must be "Scan:", whitespace and 4 to 16 hex digits; "Scan: 04a1b2c3"
    /// matches and "Scan: 04a1b2c3x" does not.
    /// </summary>
    private static readonly Regex ScanPattern = new(
        @"^Scan:\s+([0-9A-Fa-f]{4,16})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-insensitive, so "motion: Detected" and "Motion: CLEAR" both match.
    /// </summary>
    private static readonly Regex MotionPattern = new(
        @"^Motion:\s+(DETECTED|clear)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // "Devices and Printers" friendly names end in "(COM7)". Port numbers are assigned
    // per machine, so the description is what identifies the reader.
    private static readonly Regex PortCaptionPattern = new(
        @"^(?<desc>.*?)\s*\((?<port>COM\d+)\)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Lower-case substrings that LooksLikeUsbSerial searches for in the lower-cased port
    /// description.
    /// </summary>
    private static readonly string[] UsbSerialHints =
    {
        "usb serial", "usb-serial", "usb jtag", "usb to serial",
        "cp210", "ch340", "ch341", "ch343", "ch910",
        "espressif", "silicon labs", "prolific", "ftdi",
        "arduino"
    };

    /// <summary>
    /// Serialises SendCommand writes with Run publishing and clearing _activePort, so the port is
    /// only closed after any write holding the lock has finished.
    /// </summary>
    private readonly object _writeLock = new();

    public SerialRfidReader(int reader)
    {
        _reader = reader;
    }

    public void Start()
    {
        // When serial is disabled in config, no thread is created and every later Restart is a
        // no-op.
        if (!ClientConfig.Instance.SerialEnabled)
        {
            SimpleLog.Log("[Serial] disabled in kiosk.config.json");
            return;
        }

        // A second Start while the loop runs does nothing, so there is never more than one reader
        // thread per instance.
        if (_running)
        {
            return;
        }

        _running = true;
        // A background thread, so it does not keep the process alive if Dispose is never called.
        _thread = new Thread(Run) { IsBackground = true, Name = "SerialRfidReader" };
        _thread.Start();
    }

    /// <summary>Ask the reader to drop and reopen the port.</summary>
    public void Restart()
    {
        // Same config gate as Start, so a disabled reader never starts through Restart.
        if (!ClientConfig.Instance.SerialEnabled)
        {
            return;
        }

        // A running loop only needs the flag; otherwise Start begins a fresh thread.
        if (_running)
        {
            _reconnectRequested = true;
        }
        else
        {
            Start();
        }
    }

    /// <summary>The currently open port, used for writes.</summary>
    private volatile SerialPort? _activePort;

    /// <summary>
    /// Writes a command to the Arduino on the currently open port.
    /// </summary>
    public bool SendCommand(string command)
    {
        // Null or empty commands are rejected before the lock or the port are touched.
        if (string.IsNullOrEmpty(command))
        {
            return false;
        }

        lock (_writeLock)
        {
            try
            {
                // Read once into a local so the open check and the write use the same port
                // instance.
                SerialPort? port = _activePort;
                if (port is null || !port.IsOpen)
                {
                    return false;
                }

                // No NewLine is appended; the string goes out exactly as given.
                port.Write(command);
                SimpleLog.Log("[Serial] wrote '" + command + "'");
                return true;
            }
            catch (Exception ex)
            {
                // Write failures are reported as false instead of thrown, so callers never see
                // serial exceptions.
                SimpleLog.Log("[Serial] write failed: " + ex.Message);
                return false;
            }
        }
    }

    private void Run()
    {
        // Declared outside the reconnect loop, so the scan debounce also spans a reconnect;
        // lastMotion is reset on each open instead.
        string lastScan = "";
        DateTime lastScanAt = DateTime.MinValue;
        bool? lastMotion = null;

        while (_running)
        {
            // Clears a request made during the retry sleep, so the inner loop of the new
            // connection does not exit at once.
            if (_reconnectRequested)
            {
                _reconnectRequested = false;
            }

            // Resolved on every pass, so a newly plugged board or a config change is picked up at
            // the next reconnect.
            string portName = ResolvePort(out string portDescription);
            // A zero or negative SerialBaud falls back to 115200.
            int baud = ClientConfig.Instance.SerialBaud > 0 ? ClientConfig.Instance.SerialBaud : 115200;

            SerialPort? port = null;
            bool gotData = false;
            bool noDataHinted = false;
            // Given a value before the try so it is set even if Open throws; it is reset after a
            // successful Open.
            DateTime openedAt = DateTime.UtcNow;

            try
            {
                // The 500 ms read timeout makes ReadLine return regularly, so the loop notices
                // _running and _reconnectRequested within about half a second; lines split on LF,
                // and a trailing CR is removed later by Trim.
                port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 500,
                    NewLine = "\n",
                    DtrEnable = false,
                    RtsEnable = false
                };

                // A missing or busy port throws here, goes to the outer catch, and falls through
                // the finally block to the retry delay.
                port.Open();
                // The no-data hint is timed from the successful open, not from port construction.
                openedAt = DateTime.UtcNow;
                IsConnected = true;
                ConnectedPort = portName;

                // The room starts unknown after a (re)connect. Forget everything we
                // knew about this board from a previous session.
                MotionLineSeen = false;
                MotionDetected = false;
                PirFaulted = false;
                LastLineAtUtc = DateTime.MinValue;
                // The state edge below must fire again, even if the room was last
                // left occupied on the previous link.
                lastMotion = null;

                // Published under the write lock so SendCommand sees either no port or a fully
                // opened one.
                lock (_writeLock)
                {
                    _activePort = port;
                }

                string detail = string.IsNullOrWhiteSpace(portDescription)
                    ? $"[Serial] {portName} opened @ {baud} baud"
                    : $"[Serial] {portName} opened @ {baud} baud ({portDescription})";
                SimpleLog.Log(detail);
                // Raised on the reader thread, after the state fields above are already set.
                ConnectionChanged?.Invoke();

                // Leaves on Dispose, on a reconnect request, or when the port reports itself
                // closed.
                while (_running && !_reconnectRequested && port.IsOpen)
                {
                    string line;
                    try
                    {
                        // Blocks for at most the 500 ms ReadTimeout.
                        line = port.ReadLine();
                    }
                    catch (TimeoutException)
                    {
                        // Logged at most once per connection, and only if not one non-blank line
                        // has arrived in the first 10 seconds.
                        if (!gotData && !noDataHinted && DateTime.UtcNow - openedAt > NoDataHintAfter)
                        {
                            noDataHinted = true;
                            SimpleLog.Log(
                                $"[Serial] no data from {portName} after {NoDataHintAfter.TotalSeconds:0}s - " +
                                "close any serial monitor (Arduino IDE, VS Code, PuTTY) using this port, " +
                                "or check SerialBaud");
                        }
                        // A timeout is normal idle time, not an error, so reading simply resumes.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any other read error ends this connection; the finally block cleans up
                        // and the outer loop retries.
                        SimpleLog.Log("[Serial] read error: " + ex.Message);
                        break;
                    }

                    // Blank lines, including a bare "\r", are skipped and do not count as data for
                    // the no-data hint.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Every non-blank line counts, including ones dropped later by the debounce or
                    // matching no pattern.
                    gotData = true;
                    LastLineAtUtc = DateTime.UtcNow;
                    LineReceived?.Invoke(line);

                    // Scan lines are tried first, then PIR health, then motion; a line matching
                    // none of them is only visible through LineReceived.
                    if (TryParseScanLine(line, out var uid))
                    {
                        DateTime now = DateTime.UtcNow;
                        // Only an identical UID inside the cooldown is dropped; a different card
                        // always fires at once.
                        if (uid == lastScan && now - lastScanAt < RescanCooldown)
                        {
                            continue;
                        }

                        lastScan = uid;
                        lastScanAt = now;
                        // The UID is logged only through LogRedactor.Card.
                        SimpleLog.Log("[Serial] scan uid=" + LogRedactor.Card(uid));
                        // Raised on the reader thread; a handler that throws leaves through the
                        // outer catch and drops the connection.
                        CardScanned?.Invoke(uid, _reader);
                        continue;
                    }

                    // PirFaulted is set on every fault or OK line without edge detection, unlike
                    // motion below.
                    if (TryParsePirFaultLine(line, out bool faulted))
                    {
                        PirFaulted = faulted;
                        SimpleLog.Log(faulted
                            ? "[Serial] PIR fault: stuck_high (falling back to OS activity)"
                            : "[Serial] PIR fault cleared");
                        continue;
                    }

                    // MotionLineSeen is set by every motion line, but MotionDetected and the event
                    // change only on a state edge; lastMotion starts null after each open, so the
                    // first line fires even if it is "clear".
                    if (TryParseMotionLine(line, out bool motion))
                    {
                        MotionLineSeen = true;
                        if (lastMotion != motion)
                        {
                            lastMotion = motion;
                            MotionDetected = motion;
                            SimpleLog.Log("[Serial] motion " + (motion ? "detected" : "clear"));
                            MotionChanged?.Invoke(motion);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors raised while shutting down are not logged.
                if (_running)
                {
                    // Throttled to one message per 30 seconds, so a missing board does not flood
                    // the log every retry.
                    LogRetry("[Serial] " + portName + " error: " + ex.Message);
                }
            }
            finally
            {
                // Captured first so ConnectionChanged fires on loss only if the port had actually
                // opened; failed opens stay silent.
                bool wasConnected = IsConnected;
                IsConnected = false;
                ConnectedPort = null;
                // Sensor state is cleared so callers never act on values left from a dead link.
                MotionDetected = false;
                MotionLineSeen = false;
                PirFaulted = false;

                // Cleared before Close, so SendCommand cannot start a new write on a port that is
                // closing.
                lock (_writeLock)
                {
                    _activePort = null;
                }

                // Close and Dispose are guarded separately so a failing Close still lets Dispose
                // run.
                try
                {
                    if (port is not null && port.IsOpen)
                    {
                        port.Close();
                    }
                }
                catch
                {
                    // ignored
                }

                try
                {
                    port?.Dispose();
                }
                catch
                {
                    // ignored
                }

                // Pairs with the ConnectionChanged raised after Open, so subscribers see one
                // "opened" and one "lost" per connection.
                if (wasConnected)
                {
                    ConnectionChanged?.Invoke();
                }
            }

            // Dispose ends the thread here, without the retry delay.
            if (!_running)
            {
                break;
            }

            // A requested reconnect reopens at once; otherwise the loop waits ReconnectDelay, and
            // Dispose or Restart can cut that wait short.
            if (_reconnectRequested)
            {
                _reconnectRequested = false;
            }
            else
            {
                LogRetry($"[Serial] {portName} closed - retrying in {ReconnectDelay.TotalSeconds:0}s");
                SleepWhileRunning(ReconnectDelay);
            }
        }
    }

    /// <summary>
    /// Trims, matches the whole line and returns the UID upper-cased: " Scan: 04a1b2c3\r" gives
    /// true and "04A1B2C3"; any failure leaves uid as "".
    /// </summary>
    public static bool TryParseScanLine(string? line, out string uid)
    {
        uid = "";
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var match = ScanPattern.Match(line.Trim());
        if (!match.Success)
        {
            return false;
        }

        uid = match.Groups[1].Value.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// "motion: Detected\r" gives true with detected true; "Motion: clear" gives true with detected
    /// false; anything else gives false.
    /// </summary>
    public static bool TryParseMotionLine(string? line, out bool detected)
    {
        detected = false;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var match = MotionPattern.Match(line.Trim());
        if (!match.Success)
        {
            return false;
        }

        detected = !match.Groups[1].Value.Equals("clear", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// Case-insensitive: any trimmed line starting with "PIR: FAULT", such as "PIR: FAULT
    /// stuck_high", gives faulted true; exactly "PIR: OK" gives true with faulted false; other
    /// lines give false.
    /// </summary>
    public static bool TryParsePirFaultLine(string? line, out bool faulted)
    {
        faulted = false;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        string trimmed = line.Trim();
        if (trimmed.StartsWith("PIR: FAULT", StringComparison.OrdinalIgnoreCase))
        {
            faulted = true;
            return true;
        }

        if (trimmed.Equals("PIR: OK", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Serial port inventory. Cached for a few seconds because every reconnect attempt
    /// asks for it, and Win32_PnPEntity is expensive.
    /// </summary>
    private static readonly object PortCacheLock = new();
    /// <summary>
    /// Calls within 5 seconds of the last query get the cached list: a query at t=0 s serves t=3 s,
    /// and t=6 s queries again.
    /// </summary>
    private static readonly TimeSpan PortCacheTtl = TimeSpan.FromSeconds(5);
    private static IReadOnlyList<SerialPortInfo> _portCache = Array.Empty<SerialPortInfo>();
    private static DateTime _portCacheAtUtc = DateTime.MinValue;

    /// <summary>
    /// The cached list instance is shared by all callers and all readers; forceRefresh bypasses the
    /// age check.
    /// </summary>
    public static IReadOnlyList<SerialPortInfo> GetAvailablePorts(bool forceRefresh = false)
    {
        lock (PortCacheLock)
        {
            if (!forceRefresh && DateTime.UtcNow - _portCacheAtUtc < PortCacheTtl)
            {
                return _portCache;
            }

            _portCache = QueryPorts();
            _portCacheAtUtc = DateTime.UtcNow;
            return _portCache;
        }
    }

    /// <summary>
    /// Joins the port names from GetPortNames with friendly names from WMI; if either source fails
    /// it is logged and treated as empty, so the result can be empty or lack descriptions but the
    /// method does not throw.
    /// </summary>
    private static IReadOnlyList<SerialPortInfo> QueryPorts()
    {
        string[] names;
        try
        {
            names = SerialPort.GetPortNames();
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Serial] cannot list ports: " + ex.Message);
            names = Array.Empty<string>();
        }

        var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // "Ports (COM & LPT)" child devices carry the friendly name that Devices and
            // Printers shows, including the "(COMx)" suffix.
            const string query = "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'";
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                // Entries with no usable Name are skipped.
                if (item["Name"] is not string name || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // "USB Serial Device (COM7)" yields port "COM7" and description "USB Serial
                // Device"; names without the trailing "(COMn)" are ignored.
                var match = PortCaptionPattern.Match(name);
                if (match.Success)
                {
                    // If two devices claim the same port, the later one's description is kept.
                    descriptions[match.Groups["port"].Value] = match.Groups["desc"].Value.Trim();
                }
            }
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Serial] cannot read port descriptions: " + ex.Message);
        }

        var ports = new List<SerialPortInfo>(names.Length);
        foreach (var name in names)
        {
            // The case-insensitive dictionary lets "com7" match "COM7"; ports with no friendly
            // name get "".
            descriptions.TryGetValue(name, out var description);
            ports.Add(new SerialPortInfo(name.ToUpperInvariant(), description ?? ""));
        }

        // This is plain string ordering, so "COM10" sorts before "COM3".
        return ports
            .OrderBy(p => p.PortName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Pure picking logic, separated out so it can be checked without rescanning.</summary>
    public static SerialPortInfo SelectPort(IReadOnlyList<SerialPortInfo> ports, string configured)
    {
        // A null configured name is treated as empty.
        configured = (configured ?? "").Trim();

        // With no ports listed, the configured name, or else FallbackPort, is still returned, and
        // Run will try to open it.
        if (ports.Count == 0)
        {
            return new SerialPortInfo(configured.Length > 0 ? configured : FallbackPort, "");
        }

        // 1. a configured port that is present
        if (configured.Length > 0)
        {
            // Step 1: a configured name that is actually present wins.
            foreach (var p in ports)
            {
                if (p.PortName.Equals(configured, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
        }

        // 2. a port that actually describes itself as USB serial
        foreach (var p in ports)
        {
            // Step 2: the first port in sorted order whose description passes LooksLikeUsbSerial.
            if (LooksLikeUsbSerial(p.Description))
            {
                return p;
            }
        }

        // 3. only one port - use it
        if (ports.Count == 1)
        {
            // Step 3: a lone port is used whatever its description.
            return ports[0];
        }

        // 4. nothing recognisable, but a pin is better than a guess
        if (configured.Length > 0)
        {
            // Step 4 returns the configured name even though it is not in the list.
            return new SerialPortInfo(configured, "");
        }

        // 5. last resort - first port in order
        return ports[0];
    }

    /// <summary>
    /// Picks the port for one connection attempt and logs the cases where the choice is doubtful,
    /// through the 30-second throttle.
    /// </summary>
    private static string ResolvePort(out string description)
    {
        // Read from config each attempt, so a change to SerialPort takes effect at the next
        // reconnect.
        string configured = (ClientConfig.Instance.SerialPort ?? "").Trim();
        var ports = GetAvailablePorts();
        // Logs the list only when it has changed since the last call.
        LogPortList(ports);

        SerialPortInfo chosen = SelectPort(ports, configured);
        description = chosen.Description;

        // A configured name that SelectPort returns counts as pinned, even when step 4 returns it
        // while it is not present.
        bool pinned = configured.Length > 0 &&
                      chosen.PortName.Equals(configured, StringComparison.OrdinalIgnoreCase);

        // The configured name was present in neither the list nor step 4, so another port was
        // chosen.
        if (configured.Length > 0 && !pinned)
        {
            LogRetry($"[Serial] configured port '{configured}' not found - using {chosen.Label}");
        }
        else if (ports.Count > 1 && configured.Length == 0 && !LooksLikeUsbSerial(chosen.Description))
        {
            // Warns only when no pin is set, several ports exist and the choice does not look like
            // a USB reader.
            LogRetry($"[Serial] multiple ports, none look like a USB reader: {DescribePorts(ports)} " +
                     $"- using {chosen.Label}. Set SerialPort to pin the right one.");
        }

        // Only the name is returned; the description goes out through the out parameter for the
        // open log line.
        return chosen.PortName;
    }

    /// <summary>
    /// "USB Serial Device" gives true through the "usb serial" hint; "Standard Serial over
    /// Bluetooth link" gives false; null or blank gives false.
    /// </summary>
    private static bool LooksLikeUsbSerial(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        // Lower-cased once so the lower-case hints match any capitalisation.
        string value = description.ToLowerInvariant();

        // Bluetooth SPP ports present as a virtual COM port and would otherwise look
        // "serial-ish" - exclude them.
        if (value.Contains("bluetooth"))
        {
            // The Bluetooth check runs before the hints, so a description containing both is
            // rejected.
            return false;
        }

        return UsbSerialHints.Any(h => value.Contains(h));
    }

    /// <summary>
    /// Shared by all instances and not locked, like the other static log-throttling state.
    /// </summary>
    private static string _lastPortSignature = "";

    private static void LogPortList(IReadOnlyList<SerialPortInfo> ports)
    {
        // The list COM3 without a description plus COM7 "USB Serial Device" gives "COM3=|COM7=USB
        // Serial Device".
        string signature = string.Join("|", ports.Select(p => p.PortName + "=" + p.Description));
        if (signature == _lastPortSignature)
        {
            return;
        }

        _lastPortSignature = signature;
        // The signature is stored before this check, so "no ports" is logged once until the list
        // changes.
        if (ports.Count == 0)
        {
            SimpleLog.Log("[Serial] no COM ports detected");
            return;
        }

        SimpleLog.Log("[Serial] ports: " + DescribePorts(ports));
    }

    private static string DescribePorts(IReadOnlyList<SerialPortInfo> ports)
    {
        return string.Join(", ", ports.Select(p => p.Label));
    }

    /// <summary>
    /// Checks every 100 ms, so Dispose or Restart ends the wait within about 100 ms.
    /// </summary>
    private void SleepWhileRunning(TimeSpan duration)
    {
        DateTime until = DateTime.UtcNow + duration;
        while (_running && !_reconnectRequested && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Static, so the 30-second throttle is shared by every reader in the process.
    /// </summary>
    private static DateTime _lastRetryLogUtc = DateTime.MinValue;
    private static readonly TimeSpan RetryLogInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Messages inside the interval are dropped, not queued: logged at t=0 s, dropped at t=10 s,
    /// logged again at t=31 s.
    /// </summary>
    private static void LogRetry(string message)
    {
        DateTime now = DateTime.UtcNow;
        if (now - _lastRetryLogUtc < RetryLogInterval)
        {
            return;
        }

        _lastRetryLogUtc = now;
        SimpleLog.Log(message);
    }

    /// <summary>
    /// Stops the loop and breaks both the read loop and the retry wait, then waits up to 1.5
    /// seconds for the thread; a blocked ReadLine returns within its 500 ms timeout.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        _reconnectRequested = true;
        try
        {
            // If the thread is still running after the timeout, it is left to finish on its own as
            // a background thread.
            _thread?.Join(1500);
        }
        catch
        {
            // ignored
        }
        // A later Start can only begin a new thread once Run has exited and _running is false.
        _thread = null;
    }
}
