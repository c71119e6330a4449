/*
 * Asks for the admin PIN and allows unlimited retries. A wrong PIN clears the box and re-enables
 * the controls, Cancel sets DialogResult false, and Escape closes without setting it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace WorkstationAccessClient;

/// <summary>
/// Modal PIN prompt. Validates against <see cref="ClientConfig.PinMatchesAsync"/>
/// and returns DialogResult = true on match.
/// </summary>
public partial class AdminPinWindow : Window
{
    /// <summary>
    /// Set by the Closed event so that TryUnlock, after its await, can see the window is gone and
    /// skip setting DialogResult on it.
    /// </summary>
    private bool _closed;

    public AdminPinWindow(string prompt = "Enter the admin PIN")
    {
        InitializeComponent();
        TxtPrompt.Text = prompt;
        Closed += (_, _) => _closed = true;
        Loaded += (_, _) =>
        {
            try { if (Owner == null && Application.Current?.MainWindow is { } mw && mw != this) Owner = mw; } catch { }
            Topmost = true;
            Activate();
            PwdPin.Focus();
        };
    }

    private void BtnUnlock_Click(object sender, RoutedEventArgs e)
    {
        TryUnlock();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TryUnlock();
        }
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private async void TryUnlock()
    {
        string pin = PwdPin.Password;
        if (string.IsNullOrWhiteSpace(pin))
        {
            TxtError.Text = "Enter the admin PIN.";
            TxtError.Visibility = Visibility.Visible;
            PwdPin.Focus();
            return;
        }

        // All three controls are disabled during the check, so Unlock and Cancel cannot be clicked
        // mid-check; the Escape key still closes the window.
        BtnUnlock.IsEnabled = false;
        BtnCancel.IsEnabled = false;
        PwdPin.IsEnabled = false;
        TxtError.Text = "Checking...";
        TxtError.Visibility = Visibility.Visible;

        bool ok;
        try
        {
            ok = await ClientConfig.Instance.PinMatchesAsync(pin);
        }
        catch
        {
            // Any exception from the check is treated as a wrong PIN.
            ok = false;
        }

        // Escape, Alt+F4 or an earlier check may have closed the dialog while this one was awaited.
        if (_closed) return;

        if (ok)
        {
            DialogResult = true;
            Close();
            return;
        }

        BtnUnlock.IsEnabled = true;
        BtnCancel.IsEnabled = true;
        PwdPin.IsEnabled = true;
        TxtError.Text = "That PIN is not correct.";
        TxtError.Visibility = Visibility.Visible;
        PwdPin.Clear();
        PwdPin.Focus();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
