using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WorkstationAccessClient;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the lock to the current session, so each signed-in session can run
    /// its own copy.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\WorkstationAccessClient";
    private const string AgentTaskName = "Workstation Access Agent";
    private const string AutoStartArg = "--auto";

    // Don't let the splash feel like a flash: keep it up at least this long
    // before revealing the app, so the "Starting..." stage is readable even
    // when the sub-second startup gate returns quickly.
    private static readonly TimeSpan MinimumGateVisible = TimeSpan.FromSeconds(1.2);
    /// <summary>
    /// Set and read only from the UI thread via OnMainWindowRendered, so the first-frame log line
    /// is written at most once.
    /// </summary>
    private static bool _gatePaintLogged;

    private static readonly Stopwatch StartupClock = new Stopwatch();

    private Mutex? _singleInstanceMutex;
    private bool _ownsMutex;

    internal static SplashWindow? StartupSplashWindow { get; set; }

    /// Backstop: if nothing above closed the splash within this window
    /// (minimized/hidden window -> no frame is rendered, stuck update...),
    /// close it anyway so the app is never permanently masked.
    private DispatcherTimer? _splashFallback;

    internal static MainWindow? ClientWindow { get; set; }

    internal static void StartClock()
    {
        StartupClock.Start();
    }

    internal static void StartupLog(string message)
    {
        SimpleLog.Log($"[Startup +{StartupClock.ElapsedMilliseconds,5}ms] {message}");
    }

    /// <summary>
    /// Keeps schtasks output on one log line and caps it at 300 characters plus "...".
    /// </summary>
    private static string LogPreview(string? text)
    {
        var value = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return value.Length > 300 ? value.Substring(0, 300) + "..." : value;
    }

    /// <summary>
    /// Safe to call repeatedly: the field is cleared after the first close, and a failed fade is
    /// swallowed so startup never stops on it.
    /// </summary>
    private static void CloseSplash()
    {
        if (StartupSplashWindow == null) return;
        try
        {
            StartupSplashWindow.Dispatcher.Invoke(() => StartupSplashWindow.CloseWithFade());
        }
        catch { }
        StartupSplashWindow = null;
        StartupLog("splash closed");
    }

    /// <summary>
    /// Called by MainWindow once its first frame has rendered: closes the
    /// splash and signals any waiting launcher that the client is ready.
    /// </summary>
    internal static void OnMainWindowRendered()
    {
        if (!_gatePaintLogged)
        {
            _gatePaintLogged = true;
            StartupLog("first window frame rendered");
        }

        CloseSplash();
        SignalReady();
    }

    /// <summary>
    /// Global is tried before Local, and only the first event that exists is set; if a launcher
    /// created neither, this does nothing.
    /// </summary>
    private static void SignalReady()
    {
        foreach (var name in new[]
                 {
                     @"Global\WorkstationAccessClient.Ready",
                     @"Local\WorkstationAccessClient.Ready",
                 })
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(name, out var evt))
                {
                    using (evt)
                    {
                        evt.Set();
                    }

                    break;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The eight seconds run independently of the fifteen-second init cap; the timer fires even if
    /// init is still pending, so the splash can close before the window is revealed.
    /// </summary>
    private void ArmSplashFallback()
    {
        _splashFallback = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromSeconds(8),
        };
        _splashFallback.Tick += (_, _) =>
        {
            _splashFallback.Stop();
            CloseSplash();
        };
        _splashFallback.Start();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupLog("OnStartup begin");

        // Matching is case-insensitive, so "--AUTO" also counts as an auto start.
        var autoStart = e.Args.Any(a => a.Equals(AutoStartArg, StringComparison.OrdinalIgnoreCase));
        var agentRecoveryTask = Task.CompletedTask;
        if (AppMode.IsProduction)
        {
            StartupLog($"agent recovery begin (auto={autoStart})");
            // Started before the single-instance check so the agent recovery overlaps mutex and
            // window creation; a second copy that exits still leaves this running until shutdown.
            agentRecoveryTask = EnsureAgentRunningForRecoveryAsync();
        }

        // Taking initial ownership means the mutex must be released on the same thread in OnExit.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            // Auto starts and production runs exit silently, so a repeated logon launch never
            // shows a dialog.
            if (AppMode.IsDebug && !autoStart)
            {
                MessageBox.Show(
                    "Workstation Access Client is already running.\n\nClose the other copy before starting a second one.",
                    "Already running",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Close the splash explicitly so it cannot keep masking this early
            // return.
            CloseSplash();
            Shutdown();
            return;
        }

        _ownsMutex = true;

        StartupLog("before base.OnStartup (window created)");
        base.OnStartup(e);
        StartupLog($"after base.OnStartup (window created): clientWindow={ClientWindow != null}");
        ArmSplashFallback();

        // Runs off the UI thread; every UI step below is marshalled back through the Dispatcher.
        _ = Task.Run(async () =>
        {
            var skipAutoLaunch = false;
            try
            {
                if (autoStart)
                {
                    await agentRecoveryTask.ConfigureAwait(false);
                    var runtime = await AgentClient.GetRuntimeAsync().ConfigureAwait(false);
                    // An auto start with no agent or with a maintenance exit in force quits
                    // instead of showing the kiosk; the guard is not re-armed on this path.
                    if (runtime?.Ok != true || runtime.MaintenanceExit == true)
                    {
                        skipAutoLaunch = true;
                        var reason = runtime?.Ok != true
                            ? "agent unavailable"
                            : "maintenance exit active";
                        SimpleLog.Log($"[Startup] auto-launch skipped: {reason}");
                        Dispatcher.BeginInvoke(() =>
                        {
                            CloseSplash();
                            Shutdown();
                        });
                        return;
                    }
                }

                var initTask = InitializeAsync(autoStart, agentRecoveryTask);
                // Hard cap so a hung agent call can never keep the loading screen
                // up: watchdog re-arm is each request's own timeout, config refresh
                // falls back to defaults, any failure still reveals the window.
                var capTask = Task.Delay(TimeSpan.FromSeconds(15));
                // Whichever finishes first wins; a slow initTask keeps running after the window is
                // revealed and its exceptions are not observed here.
                await Task.WhenAny(initTask, capTask).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SimpleLog.Log("[Startup] background init failed: " + ex.Message);
            }
            finally
            {
                if (skipAutoLaunch)
                {
                    StartupLog("init skipped; auto-launch shutdown requested");
                }
                else
                {
                    StartupLog("init finished; posting FinishStartup");
                    try
                    {
                        // If posting to the dispatcher throws, FinishStartup runs on this
                        // background thread instead.
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => FinishStartup(autoStart)));
                    }
                    catch
                    {
                        FinishStartup(autoStart);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Reveals the window once the guaranteed minimum visible time has passed,
    /// so the loading screen never *flashes*.
    /// </summary>
    private static void FinishStartup(bool autoStart)
    {
        StartupLog("FinishStartup begin");
        ClientConfig.NotifySettingsChanged();

        var clientWindow = ClientWindow;
        if (clientWindow == null) return;

        // A default GateShownAtUtc counts as zero shown time, so the full 1.2 s hold applies.
        var shownFor = clientWindow.GateShownAtUtc == default
            ? TimeSpan.Zero
            : DateTime.UtcNow - clientWindow.GateShownAtUtc;
        // Example: gate shown 0.5 s ago leaves 0.7 s of hold; shown 2 s ago gives a negative value
        // and no hold.
        var remaining = MinimumGateVisible - shownFor;

        if (remaining > TimeSpan.Zero)
        {
            var hold = new DispatcherTimer(DispatcherPriority.Normal) { Interval = remaining };
            // The handler unsubscribes itself so the timer runs its body only once.
            EventHandler? tick = null;
            tick = (_, _) =>
            {
                hold.Stop();
                hold.Tick -= tick;
                FinishStartupCore(autoStart);
            };
            hold.Tick += tick;
            hold.Start();
            return;
        }

        FinishStartupCore(autoStart);
    }

    private static void FinishStartupCore(bool autoStart)
    {
        var clientWindow = ClientWindow;
        if (clientWindow == null) return;

        clientWindow.CompleteStartup();
        StartupLog("loading gate closed");

        var cfg = ClientConfig.Instance;
        // Either flag marks setup as done.
        var setupDone = cfg.FirstRunSetupDone || cfg.AgentSetupComplete;
        // Unpaired when the agent says so, or when no agent answered and no token is held locally;
        // an unknown paired state with an agent available is not unpaired.
        var unpaired = (cfg.AgentPaired == false)
                       || (!ClientConfig.AgentAvailable && !cfg.HasToken);
        var agentPaired = cfg.AgentPaired?.ToString() ?? "null";

        StartupLog($"first-run check: setupDone={setupDone} " +
                   $"agentAvailable={ClientConfig.AgentAvailable} agentPaired={agentPaired} " +
                   $"hasToken={cfg.HasToken}");

        // First run with NOTHING usable: open the native Setup page (PIN +
        // pairing code) instead of dead-ending on the connection card.
        // Deferred when the agent isn't running.
        if (!autoStart && !setupDone && unpaired && ClientConfig.AgentAvailable)
        {
            StartupLog("opening first-run Setup");
            clientWindow.OpenFirstRunSetup();
        }
        else if (!autoStart && !setupDone && unpaired)
        {
            StartupLog("first-run Setup deferred: access agent unavailable");
        }
    }

    private static async Task InitializeAsync(bool autoStart, Task agentRecoveryTask)
    {
        if (AppMode.IsProduction)
        {
            StartupLog("agent recovery wait");
            await agentRecoveryTask.ConfigureAwait(false);
            StartupLog("agent recovery done");
        }

        // Each call already carries its own (short) pipe timeout; never let a
        // hung agent pin the loading screen -- the caller waits with a cap.
        var refreshTask = ClientConfig.Instance.RefreshFromAgentAsync();
        // Auto starts skip the re-arm here because the auto path has already required a reachable
        // agent without maintenance exit.
        var watchdogTask = autoStart ? Task.CompletedTask : ReArmWatchdogAsync();

        await Task.WhenAll(refreshTask, watchdogTask).ConfigureAwait(false);

        StartupLog("config refresh + watchdog re-arm done");
        // Result is read only after IsCompletedSuccessfully, so a faulted refresh cannot throw
        // here.
        SimpleLog.Log(refreshTask.IsCompletedSuccessfully && refreshTask.Result
            ? "[Startup] agent config applied"
            : "[Startup] running with defaults/cached local config (agent unavailable)");
        ClientConfig.NotifySettingsChanged();
    }

    /// <summary>
    /// Never throws: every failure is logged, so awaiting it cannot break startup.
    /// </summary>
    private static async Task EnsureAgentRunningForRecoveryAsync()
    {
        try
        {
            if (await AgentClient.IsAvailableAsync(500).ConfigureAwait(false))
            {
                StartupLog("agent already available");
                return;
            }

            SimpleLog.Log("[Startup] agent unavailable; attempting to start agent task");
            var startInfo = new ProcessStartInfo("schtasks.exe")
            {
                Arguments = $"/Run /TN \"{AgentTaskName}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    SimpleLog.Log("[Startup] could not start schtasks.exe");
                }
                else
                {
                    // Both pipes are redirected; reading stdout fully before stderr can stall if
                    // schtasks fills the stderr buffer first.
                    var stdout = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                    var stderr = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
                    await process.WaitForExitAsync().ConfigureAwait(false);
                    SimpleLog.Log($"[Startup] schtasks /Run agent exit={process.ExitCode} " +
                                  $"stdout={LogPreview(stdout)} stderr={LogPreview(stderr)}");
                    // A "denied" message counts as failure even with exit code 0.
                    if (process.ExitCode != 0 ||
                        stderr.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        SimpleLog.Log("[Startup] agent task trigger was denied or failed; installer task ACL may need repair");
                    }
                }
            }

            // Polls for up to about twelve rounds of 500 ms delay plus up to 500 ms per ping,
            // roughly 6 to 12 seconds.
            for (var i = 0; i < 12; i++)
            {
                await Task.Delay(500).ConfigureAwait(false);
                if (await AgentClient.IsAvailableAsync(500).ConfigureAwait(false))
                {
                    SimpleLog.Log("[Startup] agent is available after recovery");
                    return;
                }
            }

            SimpleLog.Log("[Startup] agent still unavailable after recovery attempt");
        }
        catch (Exception ex)
        {
            SimpleLog.Log("[Startup] agent recovery failed: " + ex.Message);
        }
    }

    private static async Task ReArmWatchdogAsync()
    {
        // Restore the guard after any prior suspend or an unclean exit. If the
        // pipe is briefly unavailable, retry rather than leaving the machine
        // unguarded.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (await AgentClient.SetWatchdogAsync(true, 600).ConfigureAwait(false))
            {
                SimpleLog.Log("[Startup] agent watchdog re-armed");
                return;
            }

            await Task.Delay(400).ConfigureAwait(false);
        }

        SimpleLog.Log("[Startup] could not re-arm agent watchdog guard");
    }

    /// <summary>
    /// Called before the client process terminates for maintenance. Pauses the
    /// agent's no-presence watchdog but leaves the agent process running.
    /// Returns true when the guard was paused or the agent is not running.
    /// </summary>
    internal static async Task<bool> ShutdownForMaintenanceAsync()
    {
        SimpleLog.Log("[MaintenanceExit] pausing watchdog");
        // Disarming carries the token from the last verified PIN; without one the agent may
        // refuse.
        if (!await AgentClient.SetWatchdogAsync(false).ConfigureAwait(false))
        {
            // A failed pause is only fine when the agent is not answering at all.
            if (!await AgentClient.IsAvailableAsync(500).ConfigureAwait(false))
            {
                SimpleLog.Log("[MaintenanceExit] agent not running; nothing to pause");
                return true;
            }

            SimpleLog.Log("[MaintenanceExit] could not pause agent watchdog");
            return false;
        }

        SimpleLog.Log("[MaintenanceExit] watchdog paused; agent left running");
        return true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsMutex)
        {
            try
            {
                // Only the owning thread may release; a throw here is expected if OnExit runs on
                // another thread.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
                // The process is exiting. A rare mismatched release at host
                // shutdown should not mask the real ExitCode.
            }
        }

        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        _ownsMutex = false;
        base.OnExit(e);
    }
}
