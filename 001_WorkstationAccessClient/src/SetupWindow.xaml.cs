/*
 * Settings window for this PC's client. It copies ClientConfig values into the form, validates
 * edits, writes them back and saves them. The admin PIN, pairing and unpairing go through
 * AgentClient when the access agent is available, and through LaravelApiClient when it is not. The
 * connection test and pairing both drive an animated overlay with three nodes (PC, Network,
 * Server). A flow must call ShowConnectionModal, then SetConnModalStage with rising stages, and
 * then CompleteConnectionModal or FailConnectionModal. The _connModalBusy flag keeps the overlay
 * open until a result arrives. Sound files are extracted from embedded resources into a local
 * cache once per process and are played through MCI, with MediaPlayer as the fallback.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO;

namespace WorkstationAccessClient;

/// <summary>First-run / admin settings window.</summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Every call in this class passes a null buffer, so no reply text is read back. Only the
    /// return code matters, and MciPlay treats 0 as success.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "mciSendString")]
    private static extern int mciSendString(string command, System.Text.StringBuilder? buffer, int bufferSize, IntPtr hwndCallback);

    /// <summary>
    /// Records which flow owns the overlay so that the Retry button can run that same flow again.
    /// It goes back to None only when the hide fade finishes.
    /// </summary>
    private enum ConnModalMode { None, Test, Pair }
    /// <summary>
    /// Selects the brush set that SetConnNodeState applies to a node.
    /// </summary>
    private enum ConnNodeVisual { Pending, Active, Success, Error }

    /// <summary>
    /// Set to true by SaveAndRefresh, which runs after every apply. This includes the save made at
    /// the start of pairing and an apply whose PIN change failed.
    /// </summary>
    public bool Saved { get; private set; }
    /// <summary>
    /// While _connModalBusy is true, every overlay button handler and HideConnectionModal does
    /// nothing. _connModalSuccess turns the primary button into "Done".
    /// </summary>
    private ConnModalMode _connModalMode = ConnModalMode.None;
    private bool _connModalBusy;
    private bool _connModalSuccess;
    private string _connModalRetryDetail = "";
    /// <summary>
    /// Keeps result-tone MediaPlayers referenced from Open until they end or fail. The Closed
    /// handler also stops and closes any players still listed here.
    /// </summary>
    private readonly List<MediaPlayer> _activeOneShotPlayers = new();
    /// <summary>
    /// The MediaPlayer event handlers check _connLoopActive so that events arriving after a stop do
    /// not start playback again. _connLoopUsingMci tells RestartConnectionLoopSound which player to
    /// rewind.
    /// </summary>
    private MediaPlayer? _connLoopPlayer;
    private bool _connLoopActive;
    private bool _connLoopUsingMci;
    /// <summary>
    /// Quotes are stripped from the path because the path is placed inside a quoted MCI command.
    /// The alias is closed first so that the same alias can be opened again. Returns false if open
    /// or play gives a nonzero code or the call throws. The optional extra text, such as "repeat",
    /// is appended to the play command.
    /// </summary>
    private static bool MciPlay(string alias, string path, string? extra = null)
    {
        try
        {
            var p = path.Replace("\"", "");
            mciSendString("close " + alias, null, 0, IntPtr.Zero);
            if (mciSendString("open \"" + p + "\" type mpegvideo alias " + alias, null, 0, IntPtr.Zero) != 0)
                return false;
            return mciSendString(extra == null ? "play " + alias : "play " + alias + " " + extra, null, 0, IntPtr.Zero) == 0;
        }
        catch { return false; }
    }
    /// <summary>
    /// Sends stop and then close, and ignores both return codes. Calling this for an alias that was
    /// never opened therefore has no visible effect.
    /// </summary>
    private static void MciStop(string alias)
    {
        try { mciSendString("stop " + alias, null, 0, IntPtr.Zero); mciSendString("close " + alias, null, 0, IntPtr.Zero); } catch { }
    }

    /// <summary>
    /// Pauses the owner's "EnterAnimation" storyboard while this window is shown, and resumes it
    /// when called with false. The owner that was paused is remembered, so resume targets the same
    /// window even if Owner changed in between. Otherwise it uses Owner, then the application's
    /// main window. It skips when the only candidate is this window. Every failure is swallowed.
    /// </summary>
    private void TrySuspendOwnerAnimations(bool suspend)
    {
        try
        {
            var owner = _suspendedOwnerWindow ?? Owner ?? System.Windows.Application.Current?.MainWindow;
            if (owner == null || owner == this) return;
            foreach (var key in new[] { "EnterAnimation" })
                try { if (owner.TryFindResource(key) is System.Windows.Media.Animation.Storyboard sb) { if (suspend) { try { sb.Pause(owner); } catch { } _suspendedOwnerWindow = owner; } else { try { sb.Resume(owner); } catch { } } } } catch { }
            // The remembered owner is cleared only on resume, so the next pause chooses its owner
            // again.
            if (!suspend) _suspendedOwnerWindow = null;
        }
        catch { }
    }

    private bool _isModalHiding;
    private bool _firstRun;
    /// <summary>
    /// Choices offered in CmbBaud. PopulateSerialControls appends any configured rate that is not
    /// in this list so the setting stays selectable.
    /// </summary>
    private static readonly int[] BaudRates = new[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800 };
    /// <summary>
    /// SoundExtractLock and _soundsExtracted are static, so the bulk extraction in ResolveSoundPath
    /// runs once per process across all SetupWindow instances.
    /// </summary>
    private static readonly object SoundExtractLock = new();
    private static bool _soundsExtracted;
    private Window? _suspendedOwnerWindow;

    /// <summary>
    /// InitializeComponent must run before LoadFromConfig because the named controls do not exist
    /// until it has run. The port scan is queued at Background priority so it runs after the window
    /// has rendered. resetSelection true means the port and baud are taken from config.
    /// </summary>
    public SetupWindow(bool adminAuthorized = false, bool firstRun = false)
    {
        InitializeComponent();
        _firstRun = firstRun;
        LoadFromConfig();
        RefreshDynamicText();
        Dispatcher.BeginInvoke(() => { try { PopulateSerialControls(resetSelection: true, forceRefresh: false); } catch { } }, System.Windows.Threading.DispatcherPriority.Background);
        // When Loaded fires, the main window becomes the owner if none was set. The owner's enter
        // animation is then paused, and this window is forced to the top and activated.
        Loaded += (_, _) =>
        {
            try { if (Owner == null) { var main = System.Windows.Application.Current?.MainWindow; if (main != null && main != this) Owner = main; } } catch { }
            TrySuspendOwnerAnimations(true);
            Topmost = true;
            Activate();
        };
        // SettingsChanged is a static event, so the Closed handler below must unsubscribe.
        // Otherwise the event would keep this window referenced and would keep calling the handler
        // after close.
        ClientConfig.SettingsChanged += OnSettingsChanged;
        Closed += (_, _) =>
        {
            ClientConfig.SettingsChanged -= OnSettingsChanged;
            // On close, the loop sound is stopped, the owner's animation is resumed, and any
            // result tones still playing are stopped. Each step has its own try so one failure
            // does not skip the others.
            try { StopConnectionLoopSound(); } catch { }
            try { TrySuspendOwnerAnimations(false); } catch { }
            try
            {
                // The list is copied to an array first because CleanupPlayer handlers may remove
                // entries while this loop runs.
                foreach (var p in _activeOneShotPlayers.ToArray())
                {
                    try { p.Stop(); p.Close(); } catch { }
                }
                _activeOneShotPlayers.Clear();
            }
            catch { }
        };
        // A first-run message takes priority over the admin-override message when both flags are
        // set.
        if (firstRun)
            TxtStatus.Text = "Welcome! Enter the pairing code from the dashboard, then pair this PC.";
        else if (adminAuthorized)
            TxtStatus.Text = "Opened from admin override.";
    }

    /// <summary>
    /// Copies config into the form. NormalizeMode maps "Debug" to index 1 and "Production" to index
    /// 2; any other value, including empty, maps to 0. TryReadForm maps index 0 back to "", so
    /// index 0 means no explicit mode.
    /// </summary>
    private void LoadFromConfig()
    {
        var cfg = ClientConfig.Instance;
        TxtLaravelUrl.Text = cfg.LaravelBaseUrl;
        TxtDeviceUid.Text = cfg.DeviceUid;
        TxtPairingCode.Text = cfg.PairingCode;

        ChkSerialEnabled.IsChecked = cfg.SerialEnabled;
        TxtPcPort.Text = cfg.PcPort.ToString();
        TxtListenPort.Text = cfg.ListenPort.ToString();
        CmbMode.SelectedIndex = ClientConfig.NormalizeMode(cfg.Mode) switch
        {
            "Debug" => 1,
            "Production" => 2,
            _ => 0
        };
        // Effective values are shown, not the raw stored ones. These boxes are made read-only just
        // below, so TryReadForm never reads them back.
        TxtOsIdle.Text = cfg.EffectiveNoPresenceTimeoutSeconds.ToString();
        TxtWarningSeconds.Text = cfg.EffectiveWarningSeconds.ToString();
        TxtShutdownGrace.Text = cfg.EffectiveShutdownGraceSeconds.ToString();
        ChkDisableTaskManager.IsChecked = cfg.DisableTaskManager;

        // Server-managed settings are shown for awareness; admins change them on the dashboard.
        TxtOsIdle.IsReadOnly = true;
        TxtWarningSeconds.IsReadOnly = true;
        TxtShutdownGrace.IsReadOnly = true;
        ChkDisableTaskManager.IsEnabled = false;

        TxtConfigPath.Text = ClientConfig.ConfigPath;

        // The PIN boxes are cleared on every load, including a refresh, so earlier input never
        // survives a reload. The agent sentence is added to the hint only while the agent is
        // available.
        PwdAdminPin.Clear();
        PwdAdminPinConfirm.Clear();
        TxtAdminPinHint.Text = "Leave both fields blank to keep the current PIN." +
            (ClientConfig.AgentAvailable ? " A secure hash is stored by the access agent." : "");
    }

    /// <summary>
    /// Recomputes every label that depends on config or AppMode. It runs after construction, after
    /// each save and after a refresh from the server.
    /// </summary>
    private void RefreshDynamicText()
    {
        UpdatePairState();
        UpdateAgentState();
        UpdateModeHint();
        DebugPanel.Visibility = AppMode.IsDebug ? Visibility.Visible : Visibility.Collapsed;
        TxtDebugInfo.Text = BuildDebugInfo();
    }

    /// <summary>
    /// Reads the cached ClientConfig.AgentAvailable flag only, without probing the agent.
    /// </summary>
    private void UpdateAgentState()
    {
        var available = ClientConfig.AgentAvailable;
        AgentStateDot.Fill = UiColor.Brush(available ? "success" : "warning");
        AgentStateTitle.Text = available ? "ACCESS AGENT CONNECTED" : "ACCESS AGENT UNAVAILABLE";
        AgentStateDetail.Text = available
            ? "Server-managed settings and admin PIN protection are available."
            : "Some managed settings may be unavailable until the access agent is running.";
    }

    private void UpdateModeHint() =>
        TxtModeHint.Text = $"Currently running in {AppMode.Label} ({AppMode.Source}).";

    /// <summary>
    /// SettingsChanged may be raised off the UI thread, so the update is queued on the dispatcher.
    /// Only the pairing and agent indicators are refreshed, which leaves unsaved edits in the form
    /// untouched.
    /// </summary>
    private void OnSettingsChanged()
    {
        Dispatcher.BeginInvoke(() =>
        {
            UpdatePairState();
            UpdateAgentState();
        });
    }

    /// <summary>
    /// HasToken alone decides whether the PC counts as paired. A null or blank device UID gives the
    /// shorter "This PC is paired." text. The Forget button is enabled only while paired.
    /// </summary>
    private void UpdatePairState()
    {
        var cfg = ClientConfig.Instance;
        var paired = cfg.HasToken;
        var detected = (cfg.DeviceUid ?? "").Trim();
        PairStateDot.Fill = UiColor.Brush(paired ? "success" : "warning");
        PairStateTitle.Text = paired ? "PAIRED" : "NOT PAIRED";
        PairStateDetail.Text = paired
            ? (detected.Length > 0 ? $"This PC is paired as {detected}." : "This PC is paired.")
            : "Pair this PC so it can verify cards.";
        BtnForgetPairing.IsEnabled = paired;
    }

    /// <summary>
    /// Builds the text for the debug panel. The fetched-at time is added in parentheses only when
    /// it is not blank. The serial line shows "disabled" when serial is off and "auto-detect" when
    /// the port is empty.
    /// </summary>
    private string BuildDebugInfo()
    {
        var cfg = ClientConfig.Instance;
        var configAt = string.IsNullOrWhiteSpace(cfg.ConfigFetchedAt) ? "" : $" ({cfg.ConfigFetchedAt})";
        return $"Mode      : {AppMode.Label} ({AppMode.Source})\n" +
               "Build     : Release\n" +
               $"Config    : {ClientConfig.ConfigPath}\n" +
               $"Power cfg : {cfg.ConfigSource}{configAt}\n" +
               $"Reader ID : {cfg.PcPort}\n" +
               $"Serial    : {(cfg.SerialEnabled ? (cfg.SerialPort.Length > 0 ? cfg.SerialPort : "auto-detect") : "disabled")} @ {cfg.SerialBaud}\n" +
               $"Log       : {SimpleLog.LogPath}";
    }

    /// <summary>
    /// Rebuilds both combo boxes. With resetSelection the port and baud come from config; without
    /// it, the current picks are kept. The empty "Auto-detect" entry is always first. A remembered
    /// port that the scan does not find is appended as "(not detected)" so it is not lost. For
    /// example, config COM7 with COM3 detected gives Auto, COM3 and "COM7 (not detected)", with
    /// COM7 selected.
    /// </summary>
    private void PopulateSerialControls(bool resetSelection, bool forceRefresh = true)
    {
        var cfg = ClientConfig.Instance;
        var selectedPort = resetSelection
            ? (cfg.SerialPort ?? "").Trim()
            : ((CmbPort.SelectedItem as PortChoice)?.Port ?? "");

        CmbPort.Items.Clear();
        CmbPort.Items.Add(new PortChoice("", "Auto-detect (recommended)"));

        // An empty port counts as present because the Auto-detect entry already matches it.
        var selectedStillPresent = selectedPort.Length == 0;
        var detected = SerialRfidReader.GetAvailablePorts(forceRefresh);
        foreach (var port in detected)
        {
            CmbPort.Items.Add(new PortChoice(port.PortName, port.Label));
            if (port.PortName.Equals(selectedPort, StringComparison.OrdinalIgnoreCase)) selectedStillPresent = true;
        }
        if (!selectedStillPresent)
            CmbPort.Items.Add(new PortChoice(selectedPort, selectedPort + " (not detected)"));

        // Index 0 (Auto-detect) is the default. The loop then picks the first entry whose port
        // matches, ignoring case.
        CmbPort.SelectedIndex = 0;
        foreach (var item in CmbPort.Items)
            if (item is PortChoice choice && choice.Port.Equals(selectedPort, StringComparison.OrdinalIgnoreCase))
            {
                CmbPort.SelectedItem = item;
                break;
            }

        // Uses the current pick when not resetting, otherwise the config value when it is
        // positive, otherwise 115200. For example, a config value of 250000 gives the seven listed
        // rates plus 250000, with 250000 selected.
        var selectedBaud = !resetSelection && CmbBaud.SelectedItem is int pickedBaud ? pickedBaud
            : cfg.SerialBaud > 0 ? cfg.SerialBaud : 115200;
        CmbBaud.Items.Clear();
        foreach (var baud in BaudRates) CmbBaud.Items.Add(baud);
        if (!BaudRates.Contains(selectedBaud)) CmbBaud.Items.Add(selectedBaud);
        // The selection works on boxed ints because object equality compares them by value.
        CmbBaud.SelectedItem = selectedBaud;
    }

    /// <summary>
    /// Keeps the user's current picks and forces a fresh scan, because forceRefresh defaults to
    /// true.
    /// </summary>
    private void BtnRefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        PopulateSerialControls(resetSelection: false);
        SetStatus("Port list refreshed.");
    }

    private bool TryReadBaseUrl(out string baseUrl)
    {
        baseUrl = TxtLaravelUrl.Text.Trim().TrimEnd('/');
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ShowFeedback("Check server URL", "Server URL must be a valid http(s) address, e.g. http://192.168.1.50:8000");
            return false;
        }
        SetError("");
        return true;
    }

    /// <summary>
    /// Checks fields in a fixed order: URL, baud, PC/reader ID from 1 to 9999, HTTP port from 1024
    /// to 65535, then the PIN. It stops at the first failure and shows only that message. On
    /// failure, values is left as default and callers must not use it.
    /// </summary>
    private bool TryReadForm(out FormValues values)
    {
        values = default!;
        if (!TryReadBaseUrl(out var baseUrl)) return false;

        // The pattern match also rejects an empty selection, where SelectedItem is null.
        if (CmbBaud.SelectedItem is not int baud || baud <= 0)
        {
            ShowFeedback("Check USB reader settings", "Choose a valid baud rate (115200 is the ESP default).");
            return false;
        }
        if (!TryReadInt(TxtPcPort, 1, 9999, "PC / reader ID", out var pcPort)) return false;
        if (!TryReadInt(TxtListenPort, 1024, 65535, "HTTP port", out var listenPort)) return false;

        string? adminPin = null;
        // Optional - leave both blank to keep the current PIN. The access agent stores
        // only a secure hash, never the raw PIN.
        var pin = PwdAdminPin.Password;
        var pinConfirm = PwdAdminPinConfirm.Password;
        // A PIN change starts when either box has text. Both boxes must then match exactly, case
        // included, and hold at least 4 characters. A null adminPin means the current PIN is kept.
        if (pin.Length > 0 || pinConfirm.Length > 0)
        {
            if (pin.Length < 4) { ShowFeedback("Check admin PIN", "Admin PIN must be at least 4 characters."); return false; }
            if (!string.Equals(pin, pinConfirm, StringComparison.Ordinal)) { ShowFeedback("Check admin PIN", "The two admin PIN fields do not match."); return false; }
            adminPin = pin;
        }

        // Maps the combo index back to the stored mode string; index 0 gives "".
        var mode = CmbMode.SelectedIndex switch { 1 => "Debug", 2 => "Production", _ => "" };
        // An empty port means auto-detect, matching the first PortChoice entry.
        var serialPort = (CmbPort.SelectedItem as PortChoice)?.Port ?? "";

        values = new FormValues(baseUrl, serialPort, baud, pcPort, listenPort, mode, adminPin);
        SetError("");
        return true;
    }

    /// <summary>
    /// Trims the text before parsing, and both bounds are inclusive. For example, "80" for the HTTP
    /// port fails because it is below 1024.
    /// </summary>
    private bool TryReadInt(System.Windows.Controls.TextBox box, int min, int max, string label, out int value)
    {
        if (!int.TryParse(box.Text.Trim(), out value) || value < min || value > max)
        {
            ShowFeedback("Check your input", $"{label} must be a whole number between {min} and {max}.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes the non-PIN values into config first, then sends any PIN change to the agent, then
    /// saves config in every case. A PIN failure therefore still saves the other settings. It also
    /// returns false and suppresses the "Settings saved." status.
    /// </summary>
    private async Task<bool> ApplyValuesAsync(FormValues values, bool showSavedStatus = true)
    {
        var cfg = ClientConfig.Instance;
        cfg.LaravelBaseUrl = values.BaseUrl;
        cfg.SerialPort = values.SerialPort;
        cfg.SerialBaud = values.SerialBaud;
        cfg.PcPort = values.PcPort;
        cfg.ListenPort = values.ListenPort;
        cfg.Mode = values.Mode;
        // The serial-enabled flag is read straight from the checkbox because FormValues does not
        // carry it.
        cfg.SerialEnabled = ChkSerialEnabled.IsChecked == true;

        // The admin PIN is the one setting that cannot live in client config: it has to
        // be stored and checked by the access agent, hashed.
        var pinError = false;
        if (values.AdminPin != null)
        {
            // The cached agent flag is tried first. Only when it is false does the code make a
            // live availability call with the argument 500.
            var ok = ClientConfig.AgentAvailable || await AgentClient.IsAvailableAsync(500);
            if (!ok)
            {
                pinError = true;
                var pinMsg = "The admin PIN can only be changed while the access agent is running. Start or restore the agent, then try again. (You can still use the PIN to exit/unlock while the agent is down.)";
                SetError(pinMsg);
                try { MessageDialogWindow.Show(IsLoaded ? this : null, "Access agent required", pinMsg, true); } catch { }
            }
            else
            {
                var reply = await AgentClient.SetPinAsync(values.AdminPin);
                // A null reply is treated as a failure, the same as a reply with Ok false.
                if (reply == null || !reply.Ok)
                {
                    pinError = true;
                    var pinMsg = reply?.Message ?? "Could not save the admin PIN. Make sure the access agent is running and try again.";
                    SetError(pinMsg);
                    try { MessageDialogWindow.Show(IsLoaded ? this : null, "Could not save PIN", pinMsg, true); } catch { }
                }
            }
        }

        // Config is saved before SaveAndRefresh so that AppMode.Refresh and the refreshed labels
        // read the values just written.
        cfg.Save();
        SaveAndRefresh(showSavedStatus: showSavedStatus && !pinError);
        return !pinError;
    }

    /// <summary>
    /// Marks the window as Saved, re-evaluates AppMode so a mode change shows at once, and clears
    /// the PIN boxes so a PIN is not sent again on the next save.
    /// </summary>
    private void SaveAndRefresh(bool showSavedStatus = true)
    {
        Saved = true;
        AppMode.Refresh();
        PwdAdminPin.Clear();
        PwdAdminPinConfirm.Clear();
        TxtAdminPinHint.Text = "Leave both fields blank to keep the current PIN.";
        RefreshDynamicText();
        if (showSavedStatus)
            TxtStatus.Text = "Settings saved.";
    }

    /// <summary>
    /// Validation runs before the admin check, so a form that fails validation never opens a PIN
    /// prompt. A PIN change requires the agent. The button is disabled during the await to block a
    /// second click, and the finally block re-enables it even if the apply throws.
    /// </summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadForm(out var values)) return;
        if (!EnsureAdminAuthorized(requireAgent: values.AdminPin != null)) return;

        BtnSave.IsEnabled = false;
        try
        {
            await ApplyValuesAsync(values);
        }
        finally
        {
            BtnSave.IsEnabled = true;
        }
    }

    /// <summary>Editing this window (changing settings, replacing the PIN) requires admin auth;
    /// already being inside the window doesn't grant it.</summary>
    private bool EnsureAdminAuthorized(bool requireAgent = false)
    {
        // First-run pairing is the bootstrap exception, but only until this PC is paired.
        // Once the PC is paired with the agent, later edits and agent-backed changes use
        // the verification path below.
        if (_firstRun && !requireAgent && !ClientConfig.Instance.AgentPaired.GetValueOrDefault()) return true;
        // With requireAgent, the agent must answer a live availability check, and an authorized
        // agent session passes without a prompt. Without requireAgent, the check passes when the
        // agent is not available or the session is authorized. Every other case falls through to
        // the PIN prompt.
        if (requireAgent)
        {
            if (!AgentClient.IsAvailable())
            {
                var agentMsg = "The access agent must be running to change this setting.";
                SetError(agentMsg);
                try { MessageDialogWindow.Show(IsLoaded ? this : null, "Access agent required", agentMsg, true); } catch { }
                return false;
            }

            if (AgentClient.IsAuthorized) return true;
        }
        else if (!ClientConfig.AgentAvailable || AgentClient.IsAuthorized)
        {
            return true; // already authorized this session, or nothing to enforce with
        }

        // Blocks until the PIN dialog closes. Only a DialogResult of true grants access;
        // cancelling or closing the dialog denies it.
        return new AdminPinWindow("Enter the admin PIN to change this setting").ShowDialog() == true;
    }

    /// <summary>
    /// Resolves a sound file under the LocalApplicationData cache. The first call in the process
    /// extracts all six sounds: the three loop tracks are always rewritten, the rest only when
    /// missing or empty. If the cached copy is not usable, it falls back to Assets/Sounds next to
    /// the executable. It returns null when neither source exists or when anything throws.
    /// </summary>
    private string? ResolveSoundPath(string fileName)
    {
        try
        {
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WorkstationAccessClient", "cache", "sounds");
            var cachedPath = Path.Combine(cacheDir, fileName);

            lock (SoundExtractLock)
            {
                if (!_soundsExtracted)
                {
                    try { Directory.CreateDirectory(cacheDir); } catch { }
                    // Force fresh extraction - stale bytes will break MediaPlayer.
                    ExtractEmbeddedSound("connection-loop.mp3", cacheDir, force: true);
                    ExtractEmbeddedSound("connection-loop-normal.mp3", cacheDir, force: true);
                    ExtractEmbeddedSound("connection-loop-deep.mp3", cacheDir, force: true);
                    ExtractEmbeddedSound("success.mp3", cacheDir);
                    ExtractEmbeddedSound("error.mp3", cacheDir);
                    ExtractEmbeddedSound("announcement.mp3", cacheDir);
                    _soundsExtracted = true;
                }
            }

            // The per-file check covers a cached file that was deleted or emptied after the bulk
            // extraction, and any name that is not in the bulk list.
            if (!File.Exists(cachedPath) || new FileInfo(cachedPath).Length == 0)
                ExtractEmbeddedSound(fileName, cacheDir, force: true);
            if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length > 0)
                return cachedPath;

            var localFile = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName);
            return File.Exists(localFile) ? localFile : null;
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Sound] resolve failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Finds the first manifest resource whose name ends with ".Assets.Sounds." plus the file name,
    /// or equals the full namespaced name, ignoring case. Without force, an existing non-empty file
    /// is left alone. A missing resource returns quietly. Every exception is logged and none is
    /// thrown to the caller.
    /// </summary>
    private static void ExtractEmbeddedSound(string fileName, string cacheDir, bool force = false)
    {
        try
        {
            Directory.CreateDirectory(cacheDir);
            var destPath = Path.Combine(cacheDir, fileName);
            if (!force && File.Exists(destPath) && new FileInfo(destPath).Length > 0) return;

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(".Assets.Sounds." + fileName, StringComparison.OrdinalIgnoreCase)
                    || n.Equals("WorkstationAccessClient.Assets.Sounds." + fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null) return;

            using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null) return;
                // Write to a temp file then move it over the destination. FileMode.Create
                // truncates and rewrites in place, which leaves the file momentarily empty/partial.
                var tempPath = destPath + ".tmp";
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    resourceStream.CopyTo(fileStream);

                // Move with overwrite replaces the destination in one step. If that throws, the
                // fallback deletes the destination and moves again, and any exception from that
                // retry goes to the outer catch and is logged.
                try { File.Move(tempPath, destPath, overwrite: true); }
                catch
                {
                    // The destination may be locked; delete it and move instead.
                    try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }
                    File.Move(tempPath, destPath);
                }
            }
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Sound] extract failed: " + fileName + " - " + ex.Message);
        }
    }

    /// <summary>
    /// Always stops any previous loop first, so only one loop plays at a time. With sound disabled
    /// or no file found, it returns with _connLoopActive still false, so the next SetConnModalStage
    /// call tries to start the loop again. connection-loop.mp3 is preferred, and
    /// connection-loop-normal.mp3 is the fallback.
    /// </summary>
    private void StartConnectionLoopSound()
    {
        try
        {
            StopConnectionLoopSound();
            var config = ClientConfig.Instance;
            if (!config.SoundEnabled) return;
            var soundPath = ResolveSoundPath("connection-loop.mp3") ?? ResolveSoundPath("connection-loop-normal.mp3");
            if (soundPath == null) { SimpleLog.Log("[Sound] connection-loop not found"); return; }

            // The active flag is set before playback starts because the MediaPlayer MediaOpened
            // handler checks it before calling Play.
            _connLoopActive = true;
            _connLoopUsingMci = false;

            // Prefer the built-in MCI player for the looping track; fall back to MediaPlayer.
            if (MciPlay("wa_connloop", soundPath, "repeat"))
            {
                // On the MCI path no MediaPlayer is created, so _connLoopPlayer stays null and the
                // restart and stop code use the alias instead.
                _connLoopUsingMci = true;
                // In-process volume control for MCI (0-1000 scale).
                try { mciSendString("setaudio wa_connloop volume to 320", null, 0, IntPtr.Zero); } catch { }
                SimpleLog.Log("[Sound] loop started (mci, alternating)");
                return;
            }

            // MediaPlayer.Open loads the file asynchronously, so playback starts in MediaOpened,
            // and MediaEnded rewinds to zero to loop. Both handlers check the active flag and
            // compare against _connLoopPlayer. A player that has been replaced or stopped
            // therefore ignores its own late events.
            var player = new MediaPlayer();
            _connLoopPlayer = player;
            player.MediaFailed += (_, e) => SimpleLog.Log("[Sound] loop failed: " + e.ErrorException?.Message);
            player.MediaOpened += (_, _) =>
            {
                try { if (_connLoopActive && ReferenceEquals(_connLoopPlayer, player)) player.Play(); }
                catch { }
            };
            player.MediaEnded += (_, _) =>
            {
                try { if (!_connLoopActive || !ReferenceEquals(_connLoopPlayer, player)) return; player.Position = TimeSpan.Zero; player.Play(); }
                catch { }
            };
            // Background loop sits well under the result tones so they stand out.
            player.Volume = 0.35;
            player.Open(new Uri(soundPath, UriKind.Absolute));
            SimpleLog.Log("[Sound] loop started (mediaplayer, alternating)");
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Sound] start loop failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears both flags before stopping so that pending MediaPlayer events do nothing. MciStop is
    /// called even when MediaPlayer was in use; with no open alias the commands have no visible
    /// effect.
    /// </summary>
    private void StopConnectionLoopSound()
    {
        try
        {
            _connLoopActive = false;
            _connLoopUsingMci = false;
            MciStop("wa_connloop");
            if (_connLoopPlayer != null)
            {
                try { _connLoopPlayer.Stop(); } catch { }
                try { _connLoopPlayer.Close(); } catch { }
                _connLoopPlayer = null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Replays the loop from the start when the stage changes. If no loop is active or sound is
    /// off, it hands off to StartConnectionLoopSound, which returns early when sound is disabled.
    /// MCI seeks to the start and plays again with repeat; MediaPlayer is rewound. Any failure
    /// falls back to a full restart.
    /// </summary>
    private void RestartConnectionLoopSound()
    {
        try
        {
            if (!_connLoopActive || !ClientConfig.Instance.SoundEnabled)
            {
                StartConnectionLoopSound();
                return;
            }

            if (_connLoopUsingMci)
            {
                try { mciSendString("seek wa_connloop to start", null, 0, IntPtr.Zero); } catch { }
                try { mciSendString("play wa_connloop repeat", null, 0, IntPtr.Zero); } catch { }
                return;
            }

            if (_connLoopPlayer != null)
            {
                try
                {
                    _connLoopPlayer.Position = TimeSpan.Zero;
                    _connLoopPlayer.Play();
                    return;
                }
                catch { }
            }

            StartConnectionLoopSound();
        }
        catch
        {
            try { StartConnectionLoopSound(); } catch { }
        }
    }

    /// <summary>
    /// Plays success.mp3 or error.mp3 once, and only when sound is enabled. Each cue gets its own
    /// MCI alias, a GUID in "N" format, so overlapping cues never close each other's device. The
    /// MCI device is stopped and closed 5000 ms later on a thread-pool task, whatever the clip
    /// length.
    /// </summary>
    private void PlayConnectionResultSound(bool success)
    {
        try
        {
            if (!ClientConfig.Instance.SoundEnabled) return;
            var file = success ? "success.mp3" : "error.mp3";
            var path = ResolveSoundPath(file);
            if (path == null) { SimpleLog.Log("[Sound] result sound not found: " + file); return; }

            // Prefer the built-in MCI player for result cues, with a unique alias per cue.
            var alias = "wa_res_" + Guid.NewGuid().ToString("N");
            if (MciPlay(alias, path))
            {
                SimpleLog.Log("[Sound] result started (mci): " + file);
                Task.Run(async () =>
                {
                    try { await Task.Delay(5000); } catch { }
                    MciStop(alias);
                });
                return;
            }

            // Fallback for when MCI fails. The handler variables start as null and are filled in
            // afterwards, so CleanupPlayer can unsubscribe the exact delegates it was given. The
            // player stays in _activeOneShotPlayers until it ends, fails or cannot play. Its
            // volume of 0.85 is well above the 0.35 used for the loop.
            var player = new MediaPlayer();
            EventHandler? onOpened = null;
            EventHandler? onEnded = null;
            EventHandler<ExceptionEventArgs>? onFailed = null;
            void CleanupPlayer(MediaPlayer p)
            {
                try { p.MediaEnded -= onEnded; } catch { }
                try { p.MediaFailed -= onFailed; } catch { }
                try { p.MediaOpened -= onOpened; } catch { }
                try { p.Close(); } catch { }
                try { _activeOneShotPlayers.Remove(p); } catch { }
            }
            onOpened = (_, _) =>
            {
                try { player.Play(); }
                catch (Exception ex) { SimpleLog.Log("[Sound] play failed: " + ex.Message); CleanupPlayer(player); }
            };
            onEnded = (_, _) => CleanupPlayer(player);
            onFailed = (_, e) => { SimpleLog.Log("[Sound] result failed (" + file + "): " + e.ErrorException?.Message); CleanupPlayer(player); };
            player.MediaOpened += onOpened;
            player.MediaEnded += onEnded;
            player.MediaFailed += onFailed;
            _activeOneShotPlayers.Add(player);
            player.Volume = 0.85;
            player.Open(new Uri(path, UriKind.Absolute));
            SimpleLog.Log("[Sound] result started (mediaplayer): " + file);
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Sound] play result failed: " + ex.Message);
        }
    }

    // ── Animated connection modal ────
    private void ShowConnectionModal(ConnModalMode mode)
    {
        // Resets all overlay state for a new flow. Busy blocks closing, the Close X is disabled
        // and dimmed, and the last stage is reset to 0. Because of that reset, a later stage 2
        // counts as a change and restarts the loop and pulse. All nodes go back to Pending and
        // both pulses stop.
        _connModalMode = mode;
        _connModalBusy = true;
        _connModalSuccess = false;
        _isModalHiding = false;
        _connLastStage = 0;
        ConnModalTitle.Text = mode == ConnModalMode.Test ? "Connection Test" : "Pairing";
        ConnModalSubtitle.Text = mode == ConnModalMode.Test ? "Checking the connection from this PC to the server." : "Pairing this PC with the server.";
        ConnLabel1.Text = "PC"; ConnLabel2.Text = "Network"; ConnLabel3.Text = "Server";
        ConnModalPrimaryBtn.Visibility = Visibility.Collapsed;
        ConnModalSecondaryBtn.Visibility = Visibility.Collapsed;
        ConnModalDetail.Text = "";
        ConnModalStatus.Text = "Preparing...";
        ConnModalCloseX.IsEnabled = false;
        ConnModalCloseX.Opacity = 0.4;
        SetConnNodeState(1, ConnNodeVisual.Pending);
        SetConnNodeState(2, ConnNodeVisual.Pending);
        SetConnNodeState(3, ConnNodeVisual.Pending);
        StopConnPulse(1);
        StopConnPulse(2);
        // Passing null removes any fade still running, such as a hide in progress. The Opacity set
        // on the next line only takes effect once the animation is gone, so the fade-in then
        // starts from 0.
        ConnectionModalOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        ConnectionModalOverlay.Opacity = 0;
        ConnectionModalOverlay.Visibility = Visibility.Visible;
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        ConnectionModalOverlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }

    private int _connLastStage;
    /// <summary>
    /// Updates the text, the loop sound and the node visuals. Sound is handled only while the flow
    /// is busy and the overlay is visible. The first call starts the loop, and moving to a new
    /// stage above 1 restarts the track and the matching pulse. For example, stage 1 starts the
    /// loop; stage 2 after that restarts both the sound and pulse 2. Stages outside 1 to 3 change
    /// only the text and the sound.
    /// </summary>
    private void SetConnModalStage(int stage, string status, string detail = "", bool ensureSound = true)
    {
        ConnModalStatus.Text = status;
        ConnModalDetail.Text = detail ?? "";

        var stageChanged = false;
        if (ensureSound && _connModalBusy && ConnectionModalOverlay.Visibility == Visibility.Visible)
        {
            if (!_connLoopActive) StartConnectionLoopSound();
            else if (stage > 1 && stage != _connLastStage) { RestartConnectionLoopSound(); stageChanged = true; }
        }
        _connLastStage = stage;

        // In each stage, earlier nodes get a check badge, the current node becomes Active, and
        // later nodes stay Pending. Stage 3 pulses nothing.
        switch (stage)
        {
            case 1:
                SetConnNodeState(1, ConnNodeVisual.Active); SetConnNodeState(2, ConnNodeVisual.Pending); SetConnNodeState(3, ConnNodeVisual.Pending);
                StartConnPulse(1, stageChanged); StopConnPulse(2);
                return;
            case 2:
                SetConnNodeState(1, ConnNodeVisual.Success, "✓"); SetConnNodeState(2, ConnNodeVisual.Active); SetConnNodeState(3, ConnNodeVisual.Pending);
                StopConnPulse(1); StartConnPulse(2, stageChanged);
                return;
            case 3:
                SetConnNodeState(1, ConnNodeVisual.Success, "✓"); SetConnNodeState(2, ConnNodeVisual.Success, "✓"); SetConnNodeState(3, ConnNodeVisual.Active);
                StopConnPulse(1); StopConnPulse(2);
                return;
        }
    }

    /// <summary>
    /// Busy is cleared first so the Done and close handlers respond. The loop is stopped before the
    /// success tone so the two do not overlap.
    /// </summary>
    private void CompleteConnectionModal(string status, string detail)
    {
        _connModalBusy = false; _connModalSuccess = true;
        StopConnPulse(1); StopConnPulse(2);
        StopConnectionLoopSound();

        SetConnNodeState(1, ConnNodeVisual.Success, "✓"); SetConnNodeState(2, ConnNodeVisual.Success, "✓"); SetConnNodeState(3, ConnNodeVisual.Success, "✓");
        ConnModalStatus.Text = status;
        ConnModalDetail.Text = detail ?? "";
        ConnModalPrimaryBtn.Content = "Done";
        ConnModalPrimaryBtn.Visibility = Visibility.Visible;
        ConnModalSecondaryBtn.Visibility = Visibility.Collapsed;
        ConnModalCloseX.IsEnabled = true;
        ConnModalCloseX.Opacity = 1;
        PlayConnectionResultSound(true);
    }

    /// <summary>
    /// failedStage selects the node that shows the error. Stages 1 and 2 (and anything lower) mark
    /// the Network node, and stage 3 or higher marks the Server node. The primary button becomes
    /// Retry, which runs the flow in _connModalMode again.
    /// </summary>
    private void FailConnectionModal(int failedStage, string status, string detail)
    {
        _connModalBusy = false; _connModalSuccess = false;
        _connModalRetryDetail = detail ?? "";
        StopConnPulse(1); StopConnPulse(2);
        StopConnectionLoopSound();

        if (failedStage <= 1)
        {
            SetConnNodeState(1, ConnNodeVisual.Success, "✓"); SetConnNodeState(2, ConnNodeVisual.Error, "✕"); SetConnNodeState(3, ConnNodeVisual.Pending);
        }
        else if (failedStage == 2)
        {
            SetConnNodeState(1, ConnNodeVisual.Success, "✓"); SetConnNodeState(2, ConnNodeVisual.Error, "✕"); SetConnNodeState(3, ConnNodeVisual.Pending);
        }
        else
        {
            SetConnNodeState(1, ConnNodeVisual.Success, "✓"); SetConnNodeState(2, ConnNodeVisual.Success, "✓"); SetConnNodeState(3, ConnNodeVisual.Error, "✕");
        }

        ConnModalStatus.Text = status;
        ConnModalDetail.Text = detail ?? "";
        ConnModalPrimaryBtn.Content = "Retry";
        ConnModalPrimaryBtn.Visibility = Visibility.Visible;
        ConnModalSecondaryBtn.Content = "Close";
        ConnModalSecondaryBtn.Visibility = Visibility.Visible;
        ConnModalCloseX.IsEnabled = true;
        ConnModalCloseX.Opacity = 1;
        PlayConnectionResultSound(false);
    }

    /// <summary>
    /// Does nothing while a flow is busy or a hide is already running. The fade starts from the
    /// current opacity, so a hide during the fade-in does not jump. The mode resets to None only
    /// when the fade completes.
    /// </summary>
    private void HideConnectionModal()
    {
        if (_connModalBusy || _isModalHiding) return;
        _isModalHiding = true;

        StopConnPulse(1); StopConnPulse(2);
        StopConnectionLoopSound();
        ConnectionModalOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(ConnectionModalOverlay.Opacity, 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
        fadeOut.Completed += (_, _) =>
        {
            ConnectionModalOverlay.Visibility = Visibility.Collapsed;
            ConnectionModalOverlay.Opacity = 1;
            _isModalHiding = false;
            _connModalMode = ConnModalMode.None;
        };
        ConnectionModalOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Shows the pulse element and begins its storyboard, taken from resources, with this window as
    /// the target. Passing true makes the storyboard controllable so that Stop(this) can end it
    /// later. With restart it is stopped first so it begins again from the start. Indices other
    /// than 1 and 2 are ignored, and a missing resource only changes the opacity.
    /// </summary>
    private void StartConnPulse(int index, bool restart = false)
    {
        try
        {
            if (index == 1)
            {
                ConnPulse1.Opacity = 1;
                if (TryFindResource("ConnPulse1Storyboard") is System.Windows.Media.Animation.Storyboard sb1)
                {
                    if (restart) try { sb1.Stop(this); } catch { }
                    sb1.Begin(this, true);
                }
            }
            else if (index == 2)
            {
                ConnPulse2.Opacity = 1;
                if (TryFindResource("ConnPulse2Storyboard") is System.Windows.Media.Animation.Storyboard sb2)
                {
                    if (restart) try { sb2.Stop(this); } catch { }
                    sb2.Begin(this, true);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Hides the pulse and sets its Canvas left position back to 0 so the next start begins at the
    /// left edge.
    /// </summary>
    private void StopConnPulse(int index)
    {
        try
        {
            if (index == 1)
            {
                if (TryFindResource("ConnPulse1Storyboard") is System.Windows.Media.Animation.Storyboard sb1) sb1.Stop(this);
                ConnPulse1.Opacity = 0;
                System.Windows.Controls.Canvas.SetLeft(ConnPulse1, 0);
            }
            else if (index == 2)
            {
                if (TryFindResource("ConnPulse2Storyboard") is System.Windows.Media.Animation.Storyboard sb2) sb2.Stop(this);
                ConnPulse2.Opacity = 0;
                System.Windows.Controls.Canvas.SetLeft(ConnPulse2, 0);
            }
        }
        catch { }
    }

    /// <summary>
    /// Index 1 or 2 selects that node, and any other value selects node 3. Brushes come from theme
    /// resources, with fixed fallbacks. The Network icon is built from arcs and a dot, so it is
    /// colored through Stroke and Fill; the other two icons use Foreground. The badge is shown only
    /// for non-empty text, in the glyph color.
    /// </summary>
    private void SetConnNodeState(int index, ConnNodeVisual visual, string? badge = null)
    {
        var border = index == 1 ? ConnNode1 : index == 2 ? ConnNode2 : ConnNode3;
        var badgeBlock = index == 1 ? ConnBadge1 : index == 2 ? ConnBadge2 : ConnBadge3;
        var label = index == 1 ? ConnLabel1 : index == 2 ? ConnLabel2 : ConnLabel3;
        if (border == null || badgeBlock == null || label == null) return;

        System.Windows.Media.Brush borderBrush, backgroundBrush, glyphBrush, labelBrush;
        switch (visual)
        {
            case ConnNodeVisual.Active:
                borderBrush = BrushFromResource("AccentBrush", "#38BDF8"); backgroundBrush = BrushFromResource("AccentTintBrush", "#2638BDF8");
                glyphBrush = BrushFromResource("TextBrush", "#F1F5FF"); labelBrush = BrushFromResource("TextBrush", "#F1F5FF");
                break;
            case ConnNodeVisual.Success:
                borderBrush = BrushFromResource("SuccessBrush", "#34D399"); backgroundBrush = BrushFromResource("SuccessTintBrush", "#2634D399");
                glyphBrush = BrushFromResource("SuccessBrush", "#34D399"); labelBrush = BrushFromResource("SuccessBrush", "#34D399");
                break;
            case ConnNodeVisual.Error:
                borderBrush = BrushFromResource("DangerBrush", "#FB7185"); backgroundBrush = BrushFromResource("DangerTintBrush", "#26FB7185");
                glyphBrush = BrushFromResource("DangerBrush", "#FB7185"); labelBrush = BrushFromResource("DangerBrush", "#FB7185");
                break;
            default:
                borderBrush = BrushFromResource("SurfaceBorderBrush", "#263A58"); backgroundBrush = BrushFromResource("InsetBrush", "#0D1829");
                glyphBrush = BrushFromResource("MutedBrush", "#91A4C2"); labelBrush = BrushFromResource("MutedBrush", "#91A4C2");
                break;
        }

        border.BorderBrush = borderBrush;
        border.Background = backgroundBrush;
        label.Foreground = labelBrush;

        if (index == 2)
        {
            if (ConnIcon2Arc1 != null) ConnIcon2Arc1.Stroke = glyphBrush;
            if (ConnIcon2Arc2 != null) ConnIcon2Arc2.Stroke = glyphBrush;
            if (ConnIcon2Arc3 != null) ConnIcon2Arc3.Stroke = glyphBrush;
            if (ConnIcon2Dot != null) ConnIcon2Dot.Fill = glyphBrush;
        }
        else
        {
            var icon = index == 1 ? ConnIcon1 : ConnIcon3;
            if (icon != null) icon.Foreground = glyphBrush;
        }

        if (!string.IsNullOrEmpty(badge))
        {
            badgeBlock.Text = badge;
            badgeBlock.Visibility = Visibility.Visible;
            badgeBlock.Foreground = glyphBrush;
        }
        else
        {
            badgeBlock.Text = "";
            badgeBlock.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns the resource when it resolves to a Brush. Otherwise it parses the fallback text with
    /// BrushConverter, which throws on text it cannot parse.
    /// </summary>
    private System.Windows.Media.Brush BrushFromResource(string key, string fallbackHex)
    {
        try
        {
            if (TryFindResource(key) is System.Windows.Media.Brush b) return b;
        }
        catch { }
        return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fallbackHex);
    }

    /// <summary>
    /// Walks the exception and its inner chain, and the first SocketException, or
    /// HttpRequestException carrying a status code, decides the result. Refused, reset and HTTP
    /// status mean the server was reached, so they return stage 3. Other socket errors return stage
    /// 1. For example, an HttpRequestException without a status code wrapping a ConnectionRefused
    /// SocketException gives stage 3, "Server refused the connection".
    /// </summary>
    private static (int stage, string status, string detail) ClassifyConnectionException(Exception ex)
    {
        for (var inner = ex; inner != null; inner = inner.InnerException!)
        {
            if (inner is System.Net.Sockets.SocketException socketEx)
            {
                return socketEx.SocketErrorCode switch
                {
                    System.Net.Sockets.SocketError.ConnectionRefused => (3, "Server refused the connection", "The network path was reached, but the server at this address actively refused the connection (service may be offline, wrong port, or not listening)."),
                    System.Net.Sockets.SocketError.ConnectionReset => (3, "Connection reset by server", "A connection was established, but the server/service at this address reset it."),
                    System.Net.Sockets.SocketError.NetworkDown or System.Net.Sockets.SocketError.NetworkUnreachable or System.Net.Sockets.SocketError.NetworkReset => (1, "Network error", "No usable network connection was detected. Check this PC's network connection and try again."),
                    System.Net.Sockets.SocketError.HostUnreachable or System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData => (1, "Cannot reach server", "The server could not be reached. Check the server address, DNS, and network connection."),
                    System.Net.Sockets.SocketError.TimedOut => (1, "Connection timed out", "The connection timed out before a response was received. Check the network path and server availability."),
                    _ => (1, "Could not connect", $"Could not connect ({socketEx.SocketErrorCode}). Check the network connection and server address.")
                };
            }
            if (inner is HttpRequestException httpEx && httpEx.StatusCode.HasValue)
            {
                return (3, "Server responded with an error", $"The address was reached but returned HTTP {(int)httpEx.StatusCode.Value}.");
            }
        }

        // Only the outer exception is checked here. An HttpClient timeout surfaces as a
        // TaskCanceledException.
        if (ex is TaskCanceledException || ex is TimeoutException)
            return (1, "Connection timed out", "The connection timed out before a response was received. Check the network path and server availability.");

        return (1, "Could not connect", "Could not connect to the address. Check the network connection and server URL.");
    }

    /// <summary>
    /// Ignored while busy. After a success it acts as Done and hides the overlay. After a failure
    /// it reruns the current mode's flow; pairing passes retry: true so the admin check is skipped.
    /// </summary>
    private async void ConnModalPrimaryBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_connModalBusy) return;
        if (_connModalSuccess) { HideConnectionModal(); return; }

        if (_connModalMode == ConnModalMode.Test) await RunServerTestFlowAsync();
        else if (_connModalMode == ConnModalMode.Pair) await RunPairFlowAsync(retry: true);
        else HideConnectionModal();
    }

    /// <summary>
    /// The Close button and the Close X both refuse to close the overlay while a flow is busy.
    /// </summary>
    private void ConnModalSecondaryBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_connModalBusy) return;
        HideConnectionModal();
    }

    private void ConnModalCloseX_Click(object sender, RoutedEventArgs e)
    {
        if (_connModalBusy) return;
        HideConnectionModal();
    }

    /// <summary>
    /// The URL is checked here before the overlay opens, and RunServerTestFlowAsync reads it again
    /// because the Retry button calls it directly.
    /// </summary>
    private async void BtnTest_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadBaseUrl(out _)) return;
        await RunServerTestFlowAsync();
    }

    /// <summary>
    /// The 320 ms and 500 ms pauses pace stages 1 and 2 so that each reads clearly. Any 2xx
    /// response completes the overlay with all nodes green. Any other status fails at the Server
    /// node, and exceptions are sorted by ClassifyConnectionException. The Test button stays
    /// disabled for the whole flow.
    /// </summary>
    private async Task RunServerTestFlowAsync()
    {
        if (!TryReadBaseUrl(out var baseUrl)) return;
        BtnTest.IsEnabled = false;
        SetError("");
        ShowConnectionModal(ConnModalMode.Test);

        try
        {
            // Stage 1: PC -> Network
            await Task.Delay(320);
            SetConnModalStage(1, "Connecting to server...", baseUrl);
            await Task.Delay(500);
            SetConnModalStage(2, "Contacting server...", "Testing connection to the Laravel server.");

            // Test with a full HTTP GET to the login page, not just a TCP connect.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // The HttpClient timeout of 60 seconds covers this request. If it expires, a
            // TaskCanceledException reaches the catch below.
            using var response = await client.GetAsync(baseUrl + "/login");

            // Stage 2 -> 3: Network -> Server. Hold the middle state briefly so the
            // intermediate check reads clearly.
            await Task.Delay(500);
            if (response.IsSuccessStatusCode)
            {
                var ok = $"Server reachable at {baseUrl} (HTTP {(int)response.StatusCode}).";
                SetStatus(ok);
                CompleteConnectionModal("Connection successful", ok);
            }
            else
            {
                var fail = $"Server at {baseUrl} responded with HTTP {(int)response.StatusCode}.";
                SetStatus(fail);
                FailConnectionModal(3, "Server responded with an error", fail + " The address was reached, but the server responded with an error or unexpected response.");
            }
        }
        catch (Exception ex)
        {
            // The same 500 ms pause as the success path, so failures do not appear instantly.
            await Task.Delay(500);
            var (failedStage, shortReason, modalDetail) = ClassifyConnectionException(ex);
            var status = shortReason + ": " + ex.Message;
            SetStatus(status);
            FailConnectionModal(failedStage, shortReason, modalDetail + "\n\n" + ex.Message);
        }
        finally
        {
            BtnTest.IsEnabled = true;
        }
    }

    private async void BtnPair_Click(object sender, RoutedEventArgs e)
    {
        await RunPairFlowAsync(retry: false);
    }

    /// <summary>
    /// Needs a valid form plus a device UID and a pairing code. The admin check is skipped on retry
    /// and for a first-run PC that the agent does not report as paired. The form is saved first
    /// without the "Settings saved." status, and its result is ignored. Pairing goes through the
    /// agent when it is available, otherwise through LaravelApiClient.ActivateAsync. Any refusal
    /// fails at the Server node.
    /// </summary>
    private async Task RunPairFlowAsync(bool retry)
    {
        if (!TryReadForm(out var values)) return;
        var deviceUid = TxtDeviceUid.Text.Trim();
        var pairingCode = TxtPairingCode.Text.Trim();
        if (deviceUid.Length == 0 || pairingCode.Length == 0)
        {
            ShowFeedback("Pairing information required", "Device name and pairing code are required to pair.");
            return;
        }

        // First-run setup (not yet paired) must be able to pair without an
        // authorized session. Re-pairing an already-paired PC still requires admin auth.
        var firstRunPair = _firstRun && !ClientConfig.Instance.AgentPaired.GetValueOrDefault();
        if (!retry && !firstRunPair && !EnsureAdminAuthorized()) return;

        // Saving first means the agent and the API client see the URL just entered.
        await ApplyValuesAsync(values, showSavedStatus: false);

        BtnPair.IsEnabled = false;
        BtnTest.IsEnabled = false;
        SetError("");
        ShowConnectionModal(ConnModalMode.Pair);

        try
        {
            await Task.Delay(320);
            SetConnModalStage(1, "Connecting to server...", values.BaseUrl);
            await Task.Delay(500);
            SetConnModalStage(2, "Verifying pairing code...", "Pairing " + deviceUid + " with the server.");

            string? agentMessage = null;
            bool ok;
            if (ClientConfig.AgentAvailable)
            {
                var reply = await AgentClient.PairAsync(deviceUid, pairingCode, values.BaseUrl, firstRunPair);
                // A null reply counts as not accepted. The agent's message, when present, replaces
                // the default failure text shown below.
                ok = reply?.Ok == true;
                agentMessage = reply?.Message;
                // On success, config is refreshed from the agent so that HasToken and the other
                // managed settings reflect the new pairing.
                if (ok) await ClientConfig.Instance.RefreshFromAgentAsync();
            }
            else
            {
                ok = await LaravelApiClient.ActivateAsync(deviceUid, pairingCode);
            }

            if (ok)
            {
                // FirstRunSetupDone is set only on success, so a failed first-run pairing can be
                // tried again in the same state.
                ClientConfig.Instance.FirstRunSetupDone = true;
                ClientConfig.Instance.Save();
            }

            if (!ok)
            {
                await Task.Delay(500);
                var fail = agentMessage ?? "The server at this address was reached but did not accept pairing. Check the workstation name, pairing code, and that the URL points to your Workstation Access server.";
                SetError(fail);
                SetStatus("Pairing failed.");
                FailConnectionModal(3, "Pairing not accepted", fail);
                return;
            }

            SetConnModalStage(3, "Finalizing with server...", "Saving pairing and refreshing device settings.");

            await Task.Delay(350);
            // The pairing code box is cleared once pairing succeeds.
            TxtPairingCode.Text = "";
            UpdatePairState();
            var successMessage = "This PC is now paired as " + deviceUid + " and can verify cards.";
            SetStatus(successMessage);
            await Task.Delay(500);
            CompleteConnectionModal("Paired successfully", successMessage);
        }
        catch (Exception ex)
        {
            // Errors are logged with the full exception before being classified for the overlay.
            await Task.Delay(500);
            SimpleLog.Log("[Setup] pairing error: " + ex);
            var (failedStage, shortReason, modalDetail) = ClassifyConnectionException(ex);
            var status = shortReason + ": " + ex.Message;
            SetError(status);
            SetStatus("Pairing failed.");
            FailConnectionModal(failedStage, shortReason, modalDetail + "\n\n" + ex.Message);
        }
        finally
        {
            BtnPair.IsEnabled = true;
            BtnTest.IsEnabled = true;
        }
    }

    /// <summary>
    /// Requires a token, a Yes answer and then admin authorization, in that order. The agent path
    /// revokes through ForgetPairingAsync. Without the agent, LaravelApiClient.UnpairAsync is used
    /// and the agent config is fetched afterwards. The local token and pairing code are cleared
    /// only after the server side succeeds, so any failure leaves the PC paired. A new pairing code
    /// is shown only when the agent's reply contains one.
    /// </summary>
    private async void BtnForgetPairing_Click(object sender, RoutedEventArgs e)
    {
        if (!ClientConfig.Instance.HasToken) return;
        var confirm = System.Windows.MessageBox.Show(this,
            "Unpair this PC? It won't be able to verify cards until it's paired again.",
            "Unpair device", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        if (!EnsureAdminAuthorized()) return;

        BtnForgetPairing.IsEnabled = false;
        try
        {
            // Revoke server-side first while a token is still available, so the server
            // device row is marked unpaired and a fresh pairing code is generated.
            var reply = ClientConfig.AgentAvailable ? await AgentClient.ForgetPairingAsync() : null;
            if (reply != null && !reply.Ok)
            {
                ShowFeedback("Could not unpair device", reply.Message ?? "Could not unpair this PC. It is still paired.");
                return;
            }
            if (reply == null)
            {
                if (!await LaravelApiClient.UnpairAsync())
                {
                    ShowFeedback("Could not unpair device", "Could not reach the server to unpair. This PC is still paired. Check the connection and try again.");
                    return;
                }
                await AgentClient.GetConfigAsync();
            }

            ClientConfig.Instance.DeviceToken = "";
            ClientConfig.Instance.PairingCode = "";
            ClientConfig.Instance.Save();

            await ClientConfig.Instance.RefreshFromAgentAsync();
            ClientConfig.NotifySettingsChanged();
            UpdatePairState();
            var newCode = reply?.PairingCode;
            SetStatus(!string.IsNullOrEmpty(newCode) ? "Unpaired. New pairing code: " + newCode : "Unpaired. This PC can no longer verify cards.");
        }
        finally
        {
            // UpdatePairState also re-enables the Forget button when HasToken is still true, which
            // covers the early returns above.
            UpdatePairState();
        }
    }

    /// <summary>
    /// When the config file exists, Explorer opens with that file selected. Otherwise the parent
    /// directory is opened through the shell, and a path with no directory part returns silently.
    /// Errors appear in the error line.
    /// </summary>
    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = ClientConfig.ConfigPath;
            if (File.Exists(path))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true
                });
            else
            {
                var dir = Path.GetDirectoryName(path);
                if (dir == null) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            SetError("Could not open the config folder: " + ex.Message);
        }
    }

    /// <summary>
    /// In Production, the PIN dialog is shown on every open, even if the agent session is already
    /// authorized. In other modes the viewer opens directly.
    /// </summary>
    private void BtnOpenLog_Click(object sender, RoutedEventArgs e)
    {
        // The log can show card/device identifiers and internals, so in Production
        // it needs the same admin-PIN check as any other admin-only action.
        if (AppMode.IsProduction)
        {
            var pin = new AdminPinWindow("Enter the admin PIN to view the log")
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = true
            };
            pin.ShowDialog();
            if (pin.DialogResult != true) return;
        }
        try
        {
            var logViewer = new LogViewerWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = true
            };
            logViewer.ShowDialog();
        }
        catch (Exception ex)
        {
            SetError("Could not open the log: " + ex.Message);
        }
    }

    /// <summary>
    /// RefreshFromAgentAsync reports whether fresh settings were fetched. Other windows are
    /// notified, and then the whole form is reloaded from config. This overwrites any unsaved edits
    /// and clears the PIN boxes. The status color marks a fresh fetch, cached settings or an error.
    /// </summary>
    private async void BtnRefreshSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnRefreshSettings.IsEnabled = false;
            TxtStatus.Text = "Refreshing settings from server...";
            TxtStatus.Foreground = UiColor.Brush("muted");
            var fresh = await ClientConfig.Instance.RefreshFromAgentAsync();
            ClientConfig.NotifySettingsChanged(); // let any open window re-read the settings
            LoadFromConfig();
            RefreshDynamicText();
            var cfg = ClientConfig.Instance;
            if (fresh)
            {
                var ts = string.IsNullOrWhiteSpace(cfg.ConfigFetchedAt) ? "" : $" ({cfg.ConfigFetchedAt})";
                TxtStatus.Text = "Settings refreshed from server" + ts + ".";
                TxtStatus.Foreground = UiColor.Brush("success");
            }
            else
            {
                TxtStatus.Text = "Couldn't reach server — using cached settings.";
                TxtStatus.Foreground = UiColor.Brush("warning");
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Refresh failed: " + ex.Message;
            TxtStatus.Foreground = UiColor.Brush("danger");
        }
        finally
        {
            BtnRefreshSettings.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A blank message hides the error line, so SetError("") clears any earlier error.
    /// </summary>
    private void SetError(string message)
    {
        TxtError.Text = message;
        TxtError.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// By default the message goes to the error line and also to a dialog. With error false, the
    /// error line is cleared and the message goes to the status line instead. The dialog has no
    /// owner while this window is not yet loaded.
    /// </summary>
    private void ShowFeedback(string title, string message, bool error = true)
    {
        SetError(error ? message : "");
        if (!error) SetStatus(message);
        try { MessageDialogWindow.Show(IsLoaded ? this : null, title, message, error); } catch { }
    }

    private void SetStatus(string message) => TxtStatus.Text = message;

    /// <summary>
    /// Holds the validated form values. A null AdminPin means the stored PIN is kept.
    /// </summary>
    private sealed record FormValues(string BaseUrl, string SerialPort, int SerialBaud, int PcPort, int ListenPort, string Mode, string? AdminPin);
    /// <summary>
    /// A combo entry pairing a port name with its display text. ToString returns the label, which
    /// the ComboBox shows. An empty Port stands for auto-detect.
    /// </summary>
    private sealed class PortChoice
    {
        public PortChoice(string port, string label) { Port = port; Label = label; }
        public string Port { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }
}
