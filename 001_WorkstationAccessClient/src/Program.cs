using System;
using System.Windows;

namespace WorkstationAccessClient;

/// <summary>
/// Process entry point: starts the startup clock and shows the splash window
/// before the application's message loop creates the main window.
/// </summary>
internal static class EntryPoint
{
    /// <summary>
    /// WPF requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        App.StartClock();

        var app = new App();
        app.InitializeComponent();

        // Splash first: it stays up while the main window comes up behind it.
        try
        {
            var splash = new SplashWindow();
            App.StartupSplashWindow = splash;
            splash.Show();
            // Forces layout so the splash has its size before Run starts the message loop.
            splash.UpdateLayout();
            App.StartupLog("splash shown");
        }
        catch
        {
            // A splash failure is not fatal; the app starts without one.
            App.StartupSplashWindow = null;
        }

        app.Run();
    }
}
