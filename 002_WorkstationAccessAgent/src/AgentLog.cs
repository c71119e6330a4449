namespace WorkstationAccessAgent;

/// <summary>
/// Appends timestamped lines to agent.log. Never throws: a failed write loses the line.
/// </summary>
internal static class AgentLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch
            {
                // ignored
            }
        }
    }
}
