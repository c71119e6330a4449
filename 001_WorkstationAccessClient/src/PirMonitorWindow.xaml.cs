/*
 * Monitors the ESP32 PIR sensor by subscribing to SerialRfidReader events, which arrive on the
 * reader's thread and are marshalled to the UI dispatcher before they touch any state or the log.
 * ApplyMotion owns the single motion state and its transition counters, while a 250 ms timer runs
 * RefreshState, which reads the reader's connection and Motion-line flags, falls back to
 * ClientHttpListener's motion value when serial gives none, and redraws the banners, motion card
 * and counters. Append adds PirLogEntry rows to a bound collection capped at 1000. Closing stops
 * the timer and unsubscribes from the reader.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WorkstationAccessClient;

/// <summary>One line of the PIR monitor log (serial traffic + UI events).</summary>
public sealed class PirLogEntry
{
    /// <summary>
    /// Only the time of day is kept, to the millisecond, so entries from different days cannot be
    /// told apart in the log.
    /// </summary>
    public PirLogEntry(DateTime at, string source, string message)
    {
        Time = at.ToString("HH:mm:ss.fff");
        Source = source;
        Message = message;
    }

    public string Time { get; }
    public string Source { get; }
    public string Message { get; }

    /// <summary>
    /// Pads the source to seven characters so saved lines align, e.g. "12:03:04.567 HTTP
    /// motion=1" (four pad characters plus the separator).
    /// </summary>
    public string ToFileLine() => $"{Time} {Source,-7} {Message}";
}

/// <summary>
/// The "PIR Monitor" window: a live link dot driven by the ESP32's
/// USB serial line output, a big MOTION DETECTED / CLEAR indicator updated
/// from "Motion:" lines, and a scrolling raw-line log.
/// </summary>
public partial class PirMonitorWindow : Window
{
    /// <summary>
    /// Append drops the oldest entries once the list grows past this count.
    /// </summary>
    private const int MaxLogEntries = 1000;

    private readonly SerialRfidReader _serial;
    private readonly ClientHttpListener _listener;
    private readonly DispatcherTimer _refreshTimer;
    private readonly ObservableCollection<PirLogEntry> _entries = new();

    /// <summary>
    /// _stateKnown stays false until the first reading from serial or HTTP seeds _state; _httpKnown
    /// and _httpState hold the last HTTP value seen, so only HTTP changes are applied.
    /// </summary>
    private bool _stateKnown;
    private bool _state;
    private bool _httpKnown;
    private bool _httpState;
    /// <summary>
    /// Start of the current _state, used for the "for ..." duration on the motion card.
    /// </summary>
    private DateTime _stateSinceUtc = DateTime.UtcNow;

    /// <summary>
    /// These counters only grow; clearing the log does not reset them.
    /// </summary>
    private int _motionEvents;
    private int _clearEvents;
    private int _scanCount;
    private int _lineCount;

    public PirMonitorWindow(SerialRfidReader serial, ClientHttpListener listener)
    {
        InitializeComponent();

        _serial = serial;
        _listener = listener;

        // The list is bound to this collection, so it must only change on the UI thread; the
        // serial handlers below go through the dispatcher for that reason.
        LogList.ItemsSource = _entries;

        _serial.MotionChanged += OnSerialMotion;
        _serial.CardScanned += OnCardScanned;
        _serial.LineReceived += OnLineReceived;
        _serial.ConnectionChanged += OnConnectionChanged;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refreshTimer.Tick += (_, _) => RefreshState();
        _refreshTimer.Start();

        Append("SYS", "monitor opened - waiting for the ESP32");
        RefreshState();
    }

    // ---- Serial events (raised on the serial reader's thread) ----

    private void OnSerialMotion(bool motion)
    {
        // BeginInvoke queues the work without waiting, so the serial thread is never blocked on
        // the UI.
        Dispatcher.BeginInvoke(new Action(() => ApplyMotion(motion)));
    }

    private void OnCardScanned(string cardId, int reader)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _scanCount++;
            Append("SCAN", $"card {cardId}");
        }));
    }

    private void OnLineReceived(string line)
    {
        // The carriage return is trimmed before marshalling, so CRLF output does not leave a
        // trailing \r in log lines.
        var clean = line.TrimEnd('\r');
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _lineCount++;
            Append("SERIAL", clean);
        }));
    }

    private void OnConnectionChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // IsConnected is read when the queued action runs, so the message reflects the
            // reader's state at that moment rather than when the event fired.
            if (_serial.IsConnected)
                Append("SYS", $"serial connected: {_serial.ConnectedPort}");
            else
                Append("SYS", "serial disconnected - retrying");
            RefreshState();
        }));
    }

    /// <summary>
    /// Applies a sensor state reading, tracking how long the current state has
    /// held and how many times it has flipped. Repeats of the current state are
    /// ignored, so the counters and "for ..." duration measure real transitions.
    /// </summary>
    private void ApplyMotion(bool motion)
    {
        // The first reading only seeds the state and its start time; it is not counted as a motion
        // or clear event.
        if (!_stateKnown)
        {
            _stateKnown = true;
            _state = motion;
            _stateSinceUtc = DateTime.UtcNow;
            return;
        }

        if (_state == motion)
            return;

        _state = motion;
        _stateSinceUtc = DateTime.UtcNow;
        if (motion) _motionEvents++;
        else _clearEvents++;
    }

    // ---- UI refresh ----

    private void RefreshState()
    {
        // serialMotion is true only when the port is connected and the reader has already seen a
        // Motion: line.
        var connected = _serial.IsConnected;
        var serialMotion = connected && _serial.MotionLineSeen;

        // Pick up a serial "Motion:" state that arrived before any event
        // reached this window.
        if (!_stateKnown && serialMotion)
            ApplyMotion(_serial.MotionDetected);

        // No "Motion:" line coming through serial, so fall back to the HTTP
        // listener's view rather than showing a misleading state.
        if (!serialMotion)
        {
            var httpMotion = _listener.MotionDetected;
            // The first HTTP value after falling back only records a baseline and applies it just
            // when no state exists yet; later differing values are applied and logged as HTTP
            // transitions.
            if (!_httpKnown)
            {
                _httpKnown = true;
                _httpState = httpMotion;
                if (!_stateKnown) ApplyMotion(httpMotion);
            }
            else if (httpMotion != _httpState)
            {
                _httpState = httpMotion;
                ApplyMotion(httpMotion);
                Append("HTTP", $"motion={(httpMotion ? 1 : 0)}");
            }

            // Never got a state from either source: assume no motion.
            if (!_stateKnown) ApplyMotion(false);
        }
        else
        {
            _httpKnown = false; // serial took over; re-sync next time it drops
        }

        // --- Connection banner ---
        if (!connected)
        {
            // The link dot has three levels: danger when disconnected, warning when connected
            // without a Motion: line, success once such lines arrive.
            LinkDot.Fill = UiColor.Brush("danger");
            TxtLink.Text = "USB serial · disconnected (retrying every 3 s)";
            TxtLineAge.Text = "waiting for the ESP32 on USB";
        }
        else if (!_serial.MotionLineSeen)
        {
            LinkDot.Fill = UiColor.Brush("warning");
            TxtLink.Text = $"USB serial · {_serial.ConnectedPort} @ {ClientConfig.Instance.SerialBaud} baud";
            TxtLineAge.Text = "connected, but no \"Motion:\" line yet";
        }
        else
        {
            LinkDot.Fill = UiColor.Brush("success");
            TxtLink.Text = $"USB serial · {_serial.ConnectedPort} @ {ClientConfig.Instance.SerialBaud} baud";
            // DateTime.MinValue marks that no serial line has arrived yet.
            TxtLineAge.Text = _serial.LastLineAtUtc == DateTime.MinValue
                ? "waiting for serial data"
                : $"last serial line {Ago(_serial.LastLineAtUtc)} · {_lineCount} lines";
        }

        // --- Sensor fault banner ---
        var faulted = serialMotion && _serial.PirFaulted;
        // A fault is only reported while serial is the motion source, and it overrides the normal
        // motion display below.
        if (faulted)
        {
            TxtFault.Text = "PIR FAULT: stuck HIGH — falling back to keyboard/mouse";
            TxtFault.Visibility = Visibility.Visible;
        }
        else
        {
            TxtFault.Visibility = Visibility.Collapsed;
        }

        // --- Motion card ---
        TxtSource.Text = faulted ? "USB serial (FAULT)" : serialMotion ? "USB serial" : connected ? "USB (no Motion: line)" : "HTTP / LAN";

        if (faulted)
        {
            TxtMotion.Text = "SENSOR FAULT";
            MotionDot.Fill = UiColor.Brush("danger");
            MotionCard.Background = (System.Windows.Media.Brush)FindResource("DangerTintBrush");
        }
        else
        {
            TxtMotion.Text = _state ? "MOTION DETECTED" : "CLEAR";
            MotionDot.Fill = UiColor.Brush(_state ? "warning" : "success");
            MotionCard.Background = (System.Windows.Media.Brush)FindResource(_state ? "WarningTintBrush" : "SuccessTintBrush");
        }

        var detail = new StringBuilder(faulted
            ? "sensor output never released"
            : (_state ? "movement detected" : "no current motion"));
        // The duration is left out while faulted or before any state is known; a CLEAR held for 95
        // s reads "no current motion · for 1m 35s" followed by the serial part.
        if (!faulted && _stateKnown)
            detail.Append(" · for ").Append(Duration(DateTime.UtcNow - _stateSinceUtc));
        if (!connected)
            detail.Append(" · serial offline");
        else if (_serial.LastLineAtUtc != DateTime.MinValue)
            detail.Append(" · last line ").Append(Ago(_serial.LastLineAtUtc));
        else
            detail.Append(" · no serial data yet");
        TxtMotionDetail.Text = detail.ToString();

        // --- Event counters ---
        TxtMotionEvents.Text = _motionEvents.ToString();
        TxtClearEvents.Text = _clearEvents.ToString();
        TxtScans.Text = _scanCount.ToString();
        TxtLines.Text = _lineCount.ToString();
    }

    private void Append(string source, string message)
    {
        _entries.Add(new PirLogEntry(DateTime.Now, source, message));
        // Removing index 0 discards the oldest entry first.
        while (_entries.Count > MaxLogEntries)
            _entries.RemoveAt(0);

        // IsChecked is nullable, hence the comparison to true; scrolling follows the newest entry
        // only while the box is ticked.
        if (ChkAutoScroll.IsChecked == true && _entries.Count > 0)
            LogList.ScrollIntoView(_entries[_entries.Count - 1]);
    }

    /// <summary>
    /// Future timestamps clamp to zero; 0.4 s elapsed gives "just now" and 90 s gives "1.5m ago".
    /// </summary>
    private static string Ago(DateTime utc)
    {
        var elapsed = DateTime.UtcNow - utc;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        if (elapsed.TotalSeconds < 1) return "just now";
        if (elapsed.TotalSeconds < 60) return $"{elapsed.TotalSeconds:0.0}s ago";
        if (elapsed.TotalMinutes < 60) return $"{elapsed.TotalMinutes:0.0}m ago";
        return $"{elapsed.TotalHours:0.0}h ago";
    }

    /// <summary>
    /// Under a minute shows tenths, e.g. 42.36 s gives "42.4s"; 3725 s gives "1h 2m", dropping the
    /// seconds.
    /// </summary>
    private static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalSeconds < 60) return $"{span.TotalSeconds:0.0}s";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m {span.Seconds}s";
        return $"{(int)span.TotalHours}h {span.Minutes}m";
    }

    // ---- UI events ----

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held, so it is only called while it is pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnReconnect_Click(object sender, RoutedEventArgs e)
    {
        // Only the request is logged here; the new connection state shows up on the next refresh.
        _serial.Restart();
        Append("SYS", "reconnect requested");
    }

    // Diagnostic commands (M/C/A/P/R/T/V/I) go out on the same serial
    // connection the ESP32 uses to report motion.
    private void BtnForceMotion_Click(object sender, RoutedEventArgs e)
        => SendTest("m", "force motion (ignored during warmup)");

    private void BtnForceClear_Click(object sender, RoutedEventArgs e)
        => SendTest("c", "force clear (ignored during warmup)");

    private void BtnAuto_Click(object sender, RoutedEventArgs e)
        => SendTest("a", "back to the real sensor, re-baselining");

    private void BtnDiagPin_Click(object sender, RoutedEventArgs e)
        => SendTest("p", "prints the raw pin level now");

    private void BtnDiagSample_Click(object sender, RoutedEventArgs e)
        => SendTest("r", "samples the pin for 5 s - RFID pauses briefly");

    private void BtnDiagPull_Click(object sender, RoutedEventArgs e)
        => SendTest("t", "forced pull-down for 10 s - watch for raw=LOW");

    private void BtnDiagInvert_Click(object sender, RoutedEventArgs e)
        => SendTest("v", "flips active-high/low and re-baselines");

    private void BtnDiagInfo_Click(object sender, RoutedEventArgs e)
        => SendTest("i", "prints the PIR configuration");

    private void SendTest(string command, string note)
    {
        // A false result is logged as the port not being open, and the note is not shown in that
        // case.
        var ok = _serial.SendCommand(command);
        Append("TEST", ok ? $"sent '{command}' - {note}" : "serial port is not open");
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        // The new entry records the clear, so the log never appears empty after it.
        _entries.Clear();
        Append("SYS", "log cleared");
    }

    private void BtnSaveLog_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save PIR monitor log",
            FileName = $"pir-monitor-{DateTime.Now:yyyyMMdd-HHmmss}.log",
            DefaultExt = ".log",
            Filter = "Log files (*.log)|*.log|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Writes whatever the list holds, at most 1000 entries, in ToFileLine format; a failed
            // write is logged instead of being thrown.
            File.WriteAllLines(dialog.FileName, _entries.Select(entry => entry.ToFileLine()));
            Append("SYS", $"saved {dialog.FileName}");
        }
        catch (Exception ex)
        {
            Append("SYS", $"save failed: {ex.Message}");
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // The reader is handed in rather than owned here, so without unsubscribing its events
        // would keep calling into this closed window and keep it referenced.
        _refreshTimer.Stop();
        _serial.MotionChanged -= OnSerialMotion;
        _serial.CardScanned -= OnCardScanned;
        _serial.LineReceived -= OnLineReceived;
        _serial.ConnectionChanged -= OnConnectionChanged;
        base.OnClosed(e);
    }
}
