using System.Windows;
using System.Windows.Media;

namespace WorkstationAccessClient;

/// <summary>
/// In-app replacement for MessageBox: a modal dialog themed with the app's own
/// brushes, dismissed with one button.
/// </summary>
public partial class MessageDialogWindow : Window
{
    public MessageDialogWindow(string title, string message, bool isError = false)
    {
        InitializeComponent();
        TxtTitle.Text = title ?? "Notice";
        TxtMessage.Text = message ?? "";

        var key = isError ? "DangerBrush" : "AccentBrush";
        // Falls back to the accent bar colour from the markup when the brush key is not found.
        if (TryFindResource(key) is Brush b)
            AccentBar.Background = b;

        Loaded += (_, _) =>
        {
            try
            {
                if (Owner is null)
                {
                    var mw = Application.Current?.MainWindow;
                    if (mw is not null && !ReferenceEquals(mw, this))
                        Owner = mw;   // modal stays pinned above its parent window
                }
            }
            catch { }
            BtnOk.Focus();
        };
    }

    /// <summary>Shows a themed message dialog, modal over the given window.</summary>
    public static void Show(Window? owner, string title, string message, bool isError = false)
    {
        var dlg = new MessageDialogWindow(title, message, isError);
        // Owner is only set on a loaded window; otherwise the Loaded handler picks the main window
        // instead.
        try { if (owner is not null && owner.IsLoaded) dlg.Owner = owner; } catch { }
        dlg.ShowDialog();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a modal window; the explicit Close also covers a non-modal
        // Show.
        DialogResult = true;
        Close();
    }
}
