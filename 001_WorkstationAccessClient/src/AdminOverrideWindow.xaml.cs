/*
 * Gates staff actions for this PC behind the admin PIN. The PIN panel sends input to
 * ClientConfig.PinMatchesAsync, and a match hides that panel and shows the action menu. Five
 * failures in a row disable input for 30 seconds, while a one-second timer rewrites the countdown.
 * Picking an action stores it in SelectedAction and closes with DialogResult true, and Cancel
 * closes with false. Restart and Shut down first need a Yes in a confirmation box whose wording,
 * like the mode line, follows AppMode.IsDebug.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace WorkstationAccessClient;

public partial class AdminOverrideWindow : Window
{
    /// <summary>
    /// Consecutive failures allowed before input locks. BeginCooldown resets the count, so each
    /// lock is followed by a fresh set of five tries.
    /// </summary>
    private const int MaxAttempts = 5;
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(30);

    private int _failedAttempts;

    /// <summary>
    /// Runs only during a cooldown, ticking each second to redraw the remaining time until
    /// UpdateCooldown stops it.
    /// </summary>
    private readonly DispatcherTimer _cooldownTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// MinValue means no cooldown is active, since every UtcNow comparison against it finds the
    /// deadline already passed.
    /// </summary>
    private DateTime _cooldownUntilUtc = DateTime.MinValue;

    public AdminAction SelectedAction { get; private set; } = AdminAction.None;
    public bool WasAuthorized { get; private set; }

    public AdminOverrideWindow()
    {
        InitializeComponent();
        _cooldownTimer.Tick += (_, _) => UpdateCooldown();
        Loaded += (_, _) =>
        {
            // Adopts the application's main window as owner when none was set and it is another
            // window; any exception from that assignment is ignored.
            try { if (Owner == null && Application.Current?.MainWindow is { } mw && mw != this) Owner = mw; } catch { }
            Topmost = true;
            Activate();
            PwdPin.Focus();
        };
        UpdateModeLine();
    }

    private void UpdateModeLine()
    {
        ModeDot.Fill = UiColor.Brush(AppMode.IsDebug ? "warning" : "success");
        TxtModeLine.Text = $"Running in {AppMode.Label} ({AppMode.Source})";
        TxtSimulationNote.Text = AppMode.IsDebug
            ? "Debug mode: Restart and Shut down are logged, not performed."
            : "Production mode: Restart and Shut down are real.";
    }

    private void BtnUnlock_Click(object sender, RoutedEventArgs e)
    {
        TryUnlock();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes at any stage without setting DialogResult, so the dialog reports no
        // success and SelectedAction stays None.
        if (e.Key == Key.Escape)
        {
            Close();
            return;
        }

        // Enter only submits while the PIN panel is showing; once the menu is up, it does nothing
        // here.
        if (e.Key == Key.Enter && PinPanel.Visibility == Visibility.Visible)
        {
            TryUnlock();
        }
    }

    private async void TryUnlock()
    {
        // Ignore while the cooldown is running.
        if (DateTime.UtcNow < _cooldownUntilUtc) return;
        // Async handlers can be clicked again before they return.
        if (!BtnUnlock.IsEnabled || !PwdPin.IsEnabled) return;

        string pin = PwdPin.Password;
        if (string.IsNullOrWhiteSpace(pin))
        {
            TxtPinError.Text = "Enter the admin PIN.";
            TxtPinError.Visibility = Visibility.Visible;
            PwdPin.Focus();
            return;
        }

        BtnUnlock.IsEnabled = false;
        PwdPin.IsEnabled = false;
        TxtPinError.Text = "Checking...";
        TxtPinError.Visibility = Visibility.Visible;

        bool ok;
        // An exception from the check counts as a wrong PIN.
        try { ok = await ClientConfig.Instance.PinMatchesAsync(pin); } catch { ok = false; }

        // If a cooldown is running when the check returns, the result is dropped and input stays
        // disabled until UpdateCooldown re-enables it.
        if (DateTime.UtcNow < _cooldownUntilUtc) return;

        if (!ok)
        {
            // Example: after the third failure the message reads 2 attempt(s) left; the fifth
            // failure calls BeginCooldown, which disables the inputs that were just re-enabled.
            _failedAttempts++;
            PwdPin.Clear();
            PwdPin.IsEnabled = true;
            BtnUnlock.IsEnabled = true;
            if (_failedAttempts >= MaxAttempts)
            {
                BeginCooldown();
            }
            else
            {
                TxtPinError.Text = $"Incorrect PIN. {MaxAttempts - _failedAttempts} attempt(s) left.";
                TxtPinError.Visibility = Visibility.Visible;
                PwdPin.Focus();
            }
            return;
        }

        // WasAuthorized stays true even if the user then leaves the menu with Cancel or Escape.
        WasAuthorized = true;
        _failedAttempts = 0;
        ShowMenu();
    }

    private void BeginCooldown()
    {
        _cooldownUntilUtc = DateTime.UtcNow + Cooldown;
        _failedAttempts = 0;

        PwdPin.IsEnabled = false;
        BtnUnlock.IsEnabled = false;
        TxtPinError.Visibility = Visibility.Visible;
        _cooldownTimer.Start();
        UpdateCooldown();
    }

    private void UpdateCooldown()
    {
        // Rounding up keeps the label from showing 0 early: 29.2 s left shows 30s, and only a tick
        // at or after the deadline gives 0 or less and ends the cooldown.
        int secondsLeft = (int)Math.Ceiling((_cooldownUntilUtc - DateTime.UtcNow).TotalSeconds);
        if (secondsLeft <= 0)
        {
            _cooldownTimer.Stop();
            PwdPin.IsEnabled = true;
            BtnUnlock.IsEnabled = true;
            TxtPinError.Text = "You can try again.";
            PwdPin.Focus();
            return;
        }

        TxtPinError.Text = $"Too many attempts. Try again in {secondsLeft}s.";
    }

    private void ShowMenu()
    {
        PinPanel.Visibility = Visibility.Collapsed;
        MenuPanel.Visibility = Visibility.Visible;
        TxtHeader.Text = "Choose an action";
        TxtSubheader.Text = "Staff actions for this PC.";
        UpdateModeLine();
    }

    private void BtnMoreActions_Click(object sender, RoutedEventArgs e)
    {
        bool open = MoreActionsPanel.Visibility != Visibility.Visible;
        MoreActionsPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        BtnMoreActions.Content = open ? "Hide more actions" : "More actions";
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        Select(AdminAction.Exit);
    }

    private void BtnSetup_Click(object sender, RoutedEventArgs e)
    {
        Select(AdminAction.Setup);
    }

    private void BtnViewLog_Click(object sender, RoutedEventArgs e)
    {
        Select(AdminAction.ViewLog);
    }

    private void BtnToggleMode_Click(object sender, RoutedEventArgs e)
    {
        Select(AdminAction.ToggleMode);
    }

    private void BtnLockNow_Click(object sender, RoutedEventArgs e)
    {
        Select(AdminAction.LockNow);
    }

    private void BtnBypassLockscreen_Click(object sender, RoutedEventArgs e)
    {
        Select(AdminAction.BypassLockscreen);
    }

    private void BtnRestart_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmPowerAction("restart"))
        {
            Select(AdminAction.Restart);
        }
    }

    private void BtnShutdown_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmPowerAction("shut down"))
        {
            Select(AdminAction.Shutdown);
        }
    }

    /// <summary>
    /// Shows a Yes/No box owned by this window; anything but Yes keeps the menu open and selects
    /// nothing.
    /// </summary>
    private bool ConfirmPowerAction(string verb)
    {
        string warning = AppMode.IsDebug
            ? "This is DEBUG mode, so the action will only be logged."
            : "This affects the whole PC immediately.";

        MessageBoxResult result = MessageBox.Show(
            this,
            $"Really {verb} this PC?\n\n{warning}",
            "Confirm admin action",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Setting DialogResult requires the window to have been opened with ShowDialog, and it throws
    /// otherwise.
    /// </summary>
    private void Select(AdminAction action)
    {
        SelectedAction = action;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
