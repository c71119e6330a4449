/*
 * Shows a staff message, or a default line if the given one is blank, centred on the primary
 * screen. It closes with DialogResult true on OK or after 30 seconds.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WorkstationAccessClient;

public partial class AnnouncementWindow : Window
{
    private const int AutoCloseSeconds = 30;

    private readonly DispatcherTimer _autoCloseTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    private int _secondsLeft = AutoCloseSeconds;

    public AnnouncementWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = string.IsNullOrWhiteSpace(message)
            ? "A message from the library staff."
            : message;

        UpdateCountdown();
        _autoCloseTimer.Tick += AutoCloseTimer_Tick;
        _autoCloseTimer.Start();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Centring waits for the first render because ActualWidth and ActualHeight are only
        // measured by then.
        Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
        Top = (SystemParameters.PrimaryScreenHeight - ActualHeight) / 2;
    }

    private void AutoCloseTimer_Tick(object? sender, EventArgs e)
    {
        // The count drops before it is shown: the label reads 30s at open and 29s after the first
        // tick, and the thirtieth tick closes without ever showing 0s.
        _secondsLeft--;
        if (_secondsLeft > 0)
        {
            UpdateCountdown();
            return;
        }

        CloseWindow();
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = $"Closing in {_secondsLeft}s";
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        CloseWindow();
    }


    private void CloseWindow()
    {
        _autoCloseTimer.Stop();
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also stops the timer when the window closes another way, such as Alt+F4.
        _autoCloseTimer.Stop();
        base.OnClosed(e);
    }
}
