/*
 * Represents maintenance mode only by whether a file exists. The reason and UTC time written into
 * the file are informational and never read here. Set writes through a temp file and a move, and
 * Clear deletes the file. Both share a lock, and errors are logged, not thrown.
 */
using System.Text.Json;

namespace WorkstationAccessAgent;

/// <summary>
/// Local maintenance flag file.
/// Present → maintenance mode is active.
/// </summary>
internal static class MaintenanceFlag
{
    private static readonly object Gate = new();

    public static bool IsActive
    {
        get
        {
            try
            {
                return File.Exists(Paths.MaintenanceFile);
            }
            catch
            {
                return true; // fail closed: if we can't read, assume maintenance
            }
        }
    }

    public static void Set(string reason)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);
                string tmp = Paths.MaintenanceFile + ".tmp";
                // Uses default serializer options, so the keys are exactly "reason" and "at".
                string json = JsonSerializer.Serialize(new { reason, at = DateTime.UtcNow });
                File.WriteAllText(tmp, json);
                File.Move(tmp, Paths.MaintenanceFile, overwrite: true);
                AgentLog.Write("[maintenance] flag set: " + reason);
            }
            catch (Exception ex)
            {
                AgentLog.Write("[maintenance] could not write flag: " + ex.Message);
            }
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try
            {
                // Clearing when no flag exists does nothing and logs nothing.
                if (!File.Exists(Paths.MaintenanceFile)) return;
                File.Delete(Paths.MaintenanceFile);
                AgentLog.Write("[maintenance] flag cleared");
            }
            catch (Exception ex)
            {
                AgentLog.Write("[maintenance] could not clear flag: " + ex.Message);
            }
        }
    }
}
