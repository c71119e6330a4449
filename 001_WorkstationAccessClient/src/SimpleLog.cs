/*
 * Appends time-stamped lines to one per-user log file and reads it back whole, swallowing every
 * file error so logging and reading never throw.
 */
using System.IO;

namespace WorkstationAccessClient;

public static class SimpleLog
{
    public static string LogPath { get; } = ResolveLogPath();

    /// <summary>
    /// Runs once at type initialisation; if the per-user folder cannot be created, the log goes
    /// next to the executable.
    /// </summary>
    private static string ResolveLogPath()
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WorkstationAccessClient");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "presence.log");
        }
        catch
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presence.log");
        }
    }

    public static string ReadAllText()
    {
        try
        {
            // A missing or unreadable file both give an empty string.
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static void Log(string message)
    {
        try
        {
            // Local time with milliseconds; a failed append silently loses the line.
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // ignored
        }
    }
}
