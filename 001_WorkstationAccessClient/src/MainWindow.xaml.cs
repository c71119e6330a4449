/*
 * Runs the kiosk lock screen. After App calls CompleteStartup, card ids from the serial reader and
 * the HTTP listener are moved onto the UI thread and checked with the library server one at a
 * time; an allowed card hides this window and shows the session sidebar. A one-second timer clears
 * old messages and, during a session, tracks the last sign of presence, opening a countdown
 * warning that can end the session and power off. A fifteen-second timer polls remote commands,
 * and global hotkeys on the window handle open the admin menu, the PIR monitor and the simulated
 * warning. The busy, open and polling flags are UI-thread state that keep these paths from
 * overlapping, since modal dialogs keep the dispatcher running.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WorkstationAccessClient;

/// <summary>
/// The kiosk lock screen: a loading gate until App completes startup, then "Tap your ID card".
/// A scan that the server allows hides it for a session with the floating sidebar; the session
/// ends from the sidebar, an admin, a remote "lock" or nobody being present.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 registers a system-wide key combination for this window; each press arrives as a
    /// WM_HOTKEY message whose wParam is the id given here.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// WM_HOTKEY and the Win32 MOD_CONTROL and MOD_SHIFT flags, which are combined with |; the
    /// three ids below are matched against wParam in WndProc.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const uint ModControl = 0x2;
    private const uint ModShift = 0x4;
    private const int HotkeyAdmin = 1;
    private const int HotkeyPirMonitor = 2;
    private const int HotkeySimulateWarning = 3;

    /// <summary>
    /// PresenceTick clears a message once _messageUntilUtc has passed, so with its one-second tick
    /// a message disappears 10 to 11 seconds after ShowMessage.
    /// </summary>
    private static readonly TimeSpan MessageVisible = TimeSpan.FromSeconds(10);

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so both handlers can touch controls and the flags
    /// below without marshalling.
    /// </summary>
    private readonly DispatcherTimer _presenceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _commandTimer = new() { Interval = TimeSpan.FromSeconds(15) };

    private SerialRfidReader? _serial;
    private ClientHttpListener? _listener;
    private SessionSidebarWindow? _sidebar;
    private IntPtr _hwnd;

    /// <summary>
    /// _sessionId stays null for a session started without the server, such as the admin bypass,
    /// and EndSession then skips the server call.
    /// </summary>
    private bool _sessionActive;
    private string? _sessionId;
    private DateTime _lastPresenceUtc;
    private DateTime _messageUntilUtc;
    /// <summary>
    /// Each guard is set on entry and cleared in a finally block or after its dialog closes, so a
    /// scan, tick or hotkey handled during a modal dialog returns early instead of running twice.
    /// </summary>
    private bool _scanBusy;
    private bool _warningOpen;
    private bool _adminOpen;
    private bool _polling;
    /// <summary>
    /// Set only by the admin Exit path, after the agent has paused its watchdog; OnClosing refuses
    /// every close while it is false.
    /// </summary>
    private bool _exitAllowed;

    /// <summary>
    /// When the loading gate went up; App keeps it visible for a minimum time.
    /// </summary>
    internal DateTime GateShownAtUtc { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        // The splash was created first; the lock screen takes its place so closing it keeps the app.
        Application.Current.MainWindow = this;
        App.ClientWindow = this;
        AppMode.Refresh();
        App.StartupLog($"mode {AppMode.Current} ({AppMode.Source})");
        // App reads this to keep the loading gate up for its minimum time.
        GateShownAtUtc = DateTime.UtcNow;

        _presenceTimer.Tick += (_, _) => PresenceTick();
        _commandTimer.Tick += (_, _) => PollCommands();
        // The settings event may be raised off the UI thread, so the status refresh is queued to
        // the dispatcher.
        ClientConfig.SettingsChanged += () => Dispatcher.BeginInvoke(UpdateStatus);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Hotkeys are global, so the admin menu opens during a session while this window is hidden.
        _hwnd = new WindowInteropHelper(this).Handle;
        // The window handle exists only from OnSourceInitialized on, which is why the hook and the
        // hotkeys are set up here rather than in the constructor.
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
        RegisterHotkey(HotkeyAdmin, ModControl | ModShift, 0x41); // Ctrl+Shift+A
        if (AppMode.PirMonitorEnabled) RegisterHotkey(HotkeyPirMonitor, ModControl | ModShift, 0x50); // Ctrl+Shift+P
        RefreshSimulationHotkey();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        App.OnMainWindowRendered();
    }

    /// <summary>
    /// Hides the loading gate, shows the lock prompt and starts the card inputs, the presence
    /// check and the command poll.
    /// </summary>
    internal void CompleteStartup()
    {
        // The inputs start only after the gate is hidden, so no scan can be checked while the
        // loading gate is still showing.
        LoadingGate.Visibility = Visibility.Collapsed;
        LockPanel.Visibility = Visibility.Visible;
        UpdateStatus();
        StartInputs();
        _presenceTimer.Start();
        _commandTimer.Start();
    }

    internal void OpenFirstRunSetup()
    {
        // The setup dialog may change ports and ids, so the inputs are rebuilt once it closes.
        new SetupWindow(firstRun: true).ShowDialog();
        RestartInputs();
    }

    private void UpdateStatus()
    {
        var cfg = ClientConfig.Instance;
        TxtStatus.Text = $"{cfg.DeviceUid} · {(cfg.HasToken ? "paired" : "not paired")} · " +
                         $"{(ClientConfig.AgentAvailable ? "agent connected" : "agent unavailable")} · {AppMode.Label}";
    }

    // ---- Card inputs ----

    private void StartInputs()
    {
        var cfg = ClientConfig.Instance;
        // Both inputs pass cfg.PcPort as their reader number; ListenPort is only the HTTP port,
        // and both feed the same OnCardScanned handler.
        _serial = new SerialRfidReader(cfg.PcPort);
        _serial.CardScanned += OnCardScanned;
        _serial.Start();
        _listener = new ClientHttpListener(cfg.ListenPort, cfg.PcPort);
        _listener.CardScanned += OnCardScanned;
        _listener.Start();
    }

    private void StopInputs()
    {
        _serial?.Dispose();
        _listener?.Dispose();
    }

    /// <summary>
    /// Applies saved settings (port, baud, listen port, reader id) by starting the inputs anew.
    /// </summary>
    private void RestartInputs()
    {
        // The old readers are disposed first, so the HTTP prefix is released before the new
        // listener adds it again.
        StopInputs();
        StartInputs();
        UpdateStatus();
        RefreshSimulationHotkey();
    }

    /// <summary>Both readers raise this on their own threads.</summary>
    private void OnCardScanned(string cardId, int reader)
        => Dispatcher.BeginInvoke(new Action(async () => await CheckInAsync(cardId)));

    private async Task CheckInAsync(string cardId)
    {
        // One check at a time, and none during a session.
        if (_sessionActive || _scanBusy) return;
        // Set before the first await, so a second scan that arrives while the server is still
        // answering is dropped, not queued.
        _scanBusy = true;
        try
        {
            ShowMessage("Checking your card...", error: false);
            ScanOutcome outcome = await LaravelApiClient.CheckInAsync(cardId);
            // Only an answer with Allowed true opens a session; a missing Student becomes an empty
            // one and the session id may be null.
            if (outcome.Result is { Allowed: true } result)
            {
                StartSession(result.Student ?? new Student(), result.SessionId);
                return;
            }

            // A 200 answer that refuses the card logs its own code; a failed call logs the error
            // code from ScanOutcome.
            SimpleLog.Log("[Scan] refused: " + (outcome.Result?.Code ?? outcome.ErrorCode));
            ShowMessage(DescribeRefusal(outcome), error: true);
        }
        finally
        {
            _scanBusy = false;
        }
    }

    private static string DescribeRefusal(ScanOutcome outcome)
    {
        // Example: an HTTP 401 gives no Result and the DeviceNotPaired code, so the text is the
        // "not paired" sentence plus the server message, if any, on a new line; unknown codes get
        // the generic sentence.
        string text = (outcome.Result?.Code ?? outcome.ErrorCode) switch
        {
            ScanErrorCodes.CardNotRegistered => "This card is not registered.",
            ScanErrorCodes.SessionLimitReached => "You already have an open session.",
            ScanErrorCodes.StudentDatabaseUnavailable => "The student database is unavailable. Please try again later.",
            ScanErrorCodes.StudentDatabaseConfiguration => "The student database is not set up correctly. Please tell the library staff.",
            ScanErrorCodes.StudentDatabaseUnexpectedResponse => "The student database gave an unexpected answer. Please try again.",
            ScanErrorCodes.DeviceNotPaired => "This PC is not paired with the library server. Please tell the library staff.",
            ScanErrorCodes.LibraryServerUnavailable => "The library server cannot be reached. Please try again later.",
            _ => "The library server could not check your card. Please try again.",
        };
        // The reason, or the server message when there is no result, comes first and the hint
        // second, each on its own line; blank ones are skipped.
        foreach (string? extra in new[] { outcome.Result?.Reason ?? outcome.ServerMessage, outcome.Result?.Hint })
        {
            if (!string.IsNullOrWhiteSpace(extra)) text += "\n" + extra;
        }
        return text;
    }

    private void ShowMessage(string text, bool error)
    {
        TxtMessage.Text = text;
        TxtMessage.Foreground = UiColor.Brush(error ? "danger" : "text");
        _messageUntilUtc = DateTime.UtcNow + MessageVisible;
    }

    // ---- Session ----

    private void StartSession(Student student, string? sessionId)
    {
        // _sessionActive is set first, so a scan already queued on the dispatcher is refused by
        // CheckInAsync.
        _sessionActive = true;
        _sessionId = sessionId;
        _lastPresenceUtc = DateTime.UtcNow;
        TxtMessage.Text = "";
        SimpleLog.Log("[Session] started" + (sessionId == null ? " without the server" : ""));
        Hide();

        // The sidebar is created once and reused; it is given EndSession so it can end the session
        // itself.
        _sidebar ??= new SessionSidebarWindow(EndSession);
        _sidebar.SetUser(student);
        _sidebar.StartSession(DateTime.UtcNow);
        _sidebar.ShowSidebar();
    }

    private void EndSession()
    {
        // Ending is idempotent, so the sidebar, the admin menu, the warning and a remote lock can
        // all call it without checking first.
        if (!_sessionActive) return;
        _sessionActive = false;
        string? sessionId = _sessionId;
        _sessionId = null;
        SimpleLog.Log("[Session] ended");
        // The server call is not awaited; its result is only logged, and the kiosk locks whether
        // or not it succeeds.
        if (!string.IsNullOrEmpty(sessionId)) _ = LaravelApiClient.EndSessionAsync(sessionId);

        _sidebar?.HideSidebar();
        Show();
        Activate();
    }

    /// <summary>
    /// Motion from the serial reader counts when it reports a working sensor, else motion from the
    /// HTTP listener; without motion the OS input idle time decides.
    /// </summary>
    private void PresenceTick()
    {
        // Clearing the message runs on every tick, with or without a session.
        if (TxtMessage.Text.Length > 0 && DateTime.UtcNow > _messageUntilUtc) TxtMessage.Text = "";
        // While the warning dialog is open its message loop keeps this timer ticking, so the check
        // is skipped to avoid opening a second warning.
        if (!_sessionActive || _warningOpen) return;

        DateTime now = DateTime.UtcNow;
        // Serial motion counts only when the board is connected, has sent motion lines and reports
        // no PIR fault; otherwise the last HTTP motion state is used.
        bool serialSensor = _serial is { IsConnected: true, MotionLineSeen: true, PirFaulted: false };
        bool motion = serialSensor ? _serial!.MotionDetected : _listener?.MotionDetected == true;
        // Input time only moves presence forward: for a session started at 10:00:00 with the PC
        // idle for 5 minutes at 10:02:00, the last input reads 09:57:00 and is ignored.
        DateTime lastInputUtc = now - SystemActivity.GetIdleTime();
        if (motion) _lastPresenceUtc = now;
        else if (lastInputUtc > _lastPresenceUtc) _lastPresenceUtc = lastInputUtc;

        // Example: NoPresenceTimeoutSeconds 300, clamped to 30..86400, opens the warning on the
        // first tick at least 300 seconds after the last presence.
        if (now - _lastPresenceUtc >= TimeSpan.FromSeconds(ClientConfig.Instance.EffectiveNoPresenceTimeoutSeconds))
            ShowInactivityWarning();
    }

    private void ShowInactivityWarning()
    {
        // ShowDialog blocks here while the dispatcher keeps running, and _warningOpen keeps
        // PresenceTick and F9 from opening another warning.
        _warningOpen = true;
        SimpleLog.Log("[Presence] nobody present; warning shown");
        var warning = new InactivityWarningWindow(ClientConfig.Instance.EffectiveWarningSeconds);
        warning.ShowDialog();
        _warningOpen = false;

        if (warning.ShutdownNow)
        {
            // The session is ended first, so the server hears of it before the power action.
            EndSession();
            PowerAction(restart: false, "nobody present");
            return;
        }

        SimpleLog.Log("[Presence] warning acknowledged");
        // After an acknowledgement the full timeout starts again from now.
        _lastPresenceUtc = DateTime.UtcNow;
    }

    // ---- Remote commands ----

    private async void PollCommands()
    {
        // A fetch can take up to the 10-second HTTP timeout and an announcement blocks until it is
        // closed, so ticks during that time are skipped.
        if (_polling) return;
        _polling = true;
        try
        {
            // FetchCommandsAsync returns an empty list on any failure, so a dead server just means
            // nothing runs.
            foreach (RemoteCommand command in await LaravelApiClient.FetchCommandsAsync())
                RunCommand(command);
        }
        finally
        {
            _polling = false;
        }
    }

    private void RunCommand(RemoteCommand command)
    {
        // Commands run in the order the server lists them; an announcement dialog holds back the
        // rest until it is closed.
        SimpleLog.Log($"[Command] #{command.Id} {command.Type}");
        switch (command.Type)
        {
            case "announcement":
                new AnnouncementWindow(command.Message ?? "").ShowDialog();
                break;
            case "lock":
                EndSession();
                break;
            case "shutdown":
                PowerAction(restart: false, "remote command");
                break;
            case "restart":
                PowerAction(restart: true, "remote command");
                break;
            default:
                SimpleLog.Log("[Command] unknown type ignored: " + command.Type);
                break;
        }
    }

    /// <summary>
    /// Shuts down or restarts the PC; in debug mode the action is only logged.
    /// </summary>
    private static void PowerAction(bool restart, string reason)
    {
        string verb = restart ? "restart" : "shutdown";
        // In simulation mode nothing is started; the action is only logged.
        if (AppMode.SimulateDestructiveActions)
        {
            SimpleLog.Log($"[Power] {verb} simulated ({reason})");
            return;
        }

        SimpleLog.Log($"[Power] {verb} ({reason})");
        try
        {
            // shutdown.exe with /s shuts down and /r restarts, and /t 0 sets no delay; the process
            // is started but not waited on.
            var info = new ProcessStartInfo("shutdown.exe", restart ? "/r /t 0" : "/s /t 0")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            using Process? process = Process.Start(info);
        }
        catch (Exception ex)
        {
            SimpleLog.Log($"[Power] {verb} failed: {ex.Message}");
        }
    }

    // ---- Keys ----

    private void RegisterHotkey(int id, uint modifiers, uint key)
    {
        // A failed registration is only logged, and the kiosk runs without that hotkey.
        if (!RegisterHotKey(_hwnd, id, modifiers, key))
            SimpleLog.Log($"[Keys] hotkey {id} is taken by another program");
    }

    /// <summary>
    /// F9 is taken from other programs only while the simulation hotkeys are on.
    /// </summary>
    private void RefreshSimulationHotkey()
    {
        // Unregistering first lets a mode change release F9 and keeps a re-registration from
        // failing; unregistering an id that is not registered just fails quietly.
        UnregisterHotKey(_hwnd, HotkeySimulateWarning);
        if (AppMode.SimulationHotkeysEnabled) RegisterHotkey(HotkeySimulateWarning, 0, 0x78); // F9
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages pass on unhandled.
        if (msg != WmHotkey) return IntPtr.Zero;
        handled = true;
        switch (wParam.ToInt32())
        {
            case HotkeyAdmin:
                OpenAdminMenu();
                break;
            // The conditions are checked again at press time because the mode may have changed
            // since registration, and the monitor needs both readers, which exist only after
            // StartInputs.
            case HotkeyPirMonitor when AppMode.PirMonitorEnabled && _serial != null && _listener != null:
                new PirMonitorWindow(_serial, _listener).Show();
                break;
            case HotkeySimulateWarning when AppMode.SimulationHotkeysEnabled && _sessionActive && !_warningOpen:
                ShowInactivityWarning();
                break;
        }
        return IntPtr.Zero;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F1 reaches this only while the lock screen is visible and focused, unlike the global
        // hotkeys.
        if (e.Key == Key.F1)
            new AboutWindow { Owner = this }.ShowDialog();
    }

    // ---- Admin ----

    private async void OpenAdminMenu()
    {
        // Keeps a second Ctrl+Shift+A from stacking another admin dialog while one is open.
        if (_adminOpen) return;
        _adminOpen = true;
        try
        {
            var dialog = new AdminOverrideWindow();
            if (dialog.ShowDialog() != true) return;
            SimpleLog.Log("[Admin] " + dialog.SelectedAction);
            switch (dialog.SelectedAction)
            {
                case AdminAction.Exit:
                    if (await App.ShutdownForMaintenanceAsync())
                    {
                        // Set before Shutdown, so OnClosing lets the close through.
                        _exitAllowed = true;
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        MessageDialogWindow.Show(this, "Cannot exit",
                            "The access agent did not pause its watchdog, so the kiosk stays open.", isError: true);
                    }
                    break;
                case AdminAction.Setup:
                    new SetupWindow(adminAuthorized: true).ShowDialog();
                    RestartInputs();
                    break;
                case AdminAction.ViewLog:
                    new LogViewerWindow().ShowDialog();
                    break;
                case AdminAction.ToggleMode:
                    var cfg = ClientConfig.Instance;
                    // The new Mode is saved and then read back by AppMode.Refresh; the F9 hotkey
                    // depends on the mode, so it is refreshed too.
                    cfg.Mode = AppMode.IsDebug ? "Production" : "Debug";
                    cfg.Save();
                    AppMode.Refresh();
                    UpdateStatus();
                    RefreshSimulationHotkey();
                    break;
                case AdminAction.LockNow:
                    EndSession();
                    break;
                case AdminAction.BypassLockscreen:
                    // The bypass session has a null id, so ending it makes no server call.
                    if (!_sessionActive) StartSession(new Student { FirstName = "Staff" }, null);
                    break;
                case AdminAction.Restart:
                    PowerAction(restart: true, "admin");
                    break;
                case AdminAction.Shutdown:
                    PowerAction(restart: false, "admin");
                    break;
            }
        }
        finally
        {
            _adminOpen = false;
        }
    }

    /// <summary>
    /// Only an admin's Exit closes the lock screen.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exitAllowed)
        {
            // Any other close, such as Alt+F4, is cancelled and logged.
            e.Cancel = true;
            SimpleLog.Log("[Lock] close refused");
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Timers stop and the readers are disposed, so no tick or scan touches the closed window.
        _presenceTimer.Stop();
        _commandTimer.Stop();
        StopInputs();
        base.OnClosed(e);
    }
}
