/*
 * Shows the app log in a window that, once loaded, adopts the main window as owner if none was
 * given, brings itself to the front and fills the text box from SimpleLog; the refresh, copy,
 * close and Escape handlers all act on that same text box and status line.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace WorkstationAccessClient;

public partial class LogViewerWindow : Window
{
    public LogViewerWindow()
    {
        InitializeComponent();
        // Owner lookup waits for Loaded, so an Owner the caller set after construction is kept;
        // errors from assigning the owner are swallowed so the log still loads.
        Loaded += (_, _) =>
        {
            try
            {
                if (Owner is null)
                {
                    var mw = Application.Current?.MainWindow;
                    if (mw is not null && !ReferenceEquals(mw, this))
                        Owner = mw;
                }
            }
            catch { }

            Topmost = true;
            Activate();
            LoadLog();
        };
    }

    private void LoadLog()
    {
        try
        {
            var text = SimpleLog.ReadAllText();
            // An empty log shows a placeholder and the meta line drops the count; 12345 characters
            // shows as "12,345 characters" under the N0 format.
            TxtLog.Text = text.Length == 0 ? "No log entries yet." : text;
            TxtLog.ScrollToEnd();
            TxtMeta.Text = text.Length == 0
                ? Path.GetFileName(SimpleLog.LogPath)
                : $"{Path.GetFileName(SimpleLog.LogPath)} · {text.Length:N0} characters";
        }
        catch (Exception ex)
        {
            TxtLog.Text = "Could not read the log: " + ex.Message;
            TxtMeta.Text = Path.GetFileName(SimpleLog.LogPath);
        }

        // The mode line is set outside the try, so it appears even when reading the log failed.
        TxtMode.Text = AppMode.IsProduction
            ? "Production mode: sensitive values are shown as [REDACTED]."
            : "Debug mode: full values are shown for troubleshooting.";
        TxtMode.Foreground = UiColor.Brush(AppMode.IsDebug ? "warning" : "success");
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadLog();

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(TxtLog.Text); TxtMeta.Text = "Copied to clipboard."; }
        catch (Exception ex) { TxtMeta.Text = "Copy failed: " + ex.Message; }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
