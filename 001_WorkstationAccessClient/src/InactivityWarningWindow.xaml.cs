/*
 * Runs a countdown and reports the outcome through two flags. Acknowledge sets UserAcknowledged,
 * while Shutdown now or reaching zero sets ShutdownNow, and each of these closes with DialogResult
 * true.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WorkstationAccessClient;

public partial class InactivityWarningWindow : Window
{
    private readonly DispatcherTimer _countdownTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    private int _secondsRemaining;

    public bool UserAcknowledged { get; private set; }
    public bool ShutdownNow { get; private set; }

    public InactivityWarningWindow(int countdownSeconds = 10)
    {
        InitializeComponent();
        // Clamped to 3 to 120 seconds: 0 becomes 3, 300 becomes 120, and the default 10 is kept.
        _secondsRemaining = Math.Clamp(countdownSeconds, 3, 120);
        CountdownText.Text = _secondsRemaining.ToString();
        _countdownTimer.Tick += CountdownTimer_Tick;
        // Closing from the title bar or with Alt+F4 stops the countdown too.
        Closed += (_, _) => _countdownTimer.Stop();
        _countdownTimer.Start();
    }

    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        // Starting at 10, the ticks show 9 down to 1, and the tenth tick closes with ShutdownNow
        // set.
        _secondsRemaining--;
        if (_secondsRemaining > 0)
        {
            CountdownText.Text = _secondsRemaining.ToString();
            return;
        }

        CloseWindow(shutdownNow: true);
    }

    private void BtnAcknowledge_Click(object sender, RoutedEventArgs e)
    {
        CloseWindow(shutdownNow: false, acknowledged: true);
    }

    private void BtnShutdownNow_Click(object sender, RoutedEventArgs e)
    {
        CloseWindow(shutdownNow: true);
    }

    /// <summary>
    /// A close from the title bar skips this method, leaving both flags false and DialogResult
    /// unset.
    /// </summary>
    private void CloseWindow(bool shutdownNow, bool acknowledged = false)
    {
        _countdownTimer.Stop();
        ShutdownNow = shutdownNow;
        UserAcknowledged = acknowledged;
        DialogResult = true;
        Close();
    }
}
