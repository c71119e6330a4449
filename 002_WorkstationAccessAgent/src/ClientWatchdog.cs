using System.Diagnostics;

namespace WorkstationAccessAgent;

/// <summary>
/// Shuts the PC down when the kiosk client, once seen running, stays gone for the shutdown grace
/// time. It pauses while disarmed or while the maintenance flag is set.
/// </summary>
internal static class ClientWatchdog
{
    private const string ClientProcessName = "WorkstationAccessClient";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static volatile bool _armed = true;

    public static void Arm()
    {
        _armed = true;
        AgentLog.Write("[watchdog] armed");
    }

    public static void Disarm()
    {
        _armed = false;
        AgentLog.Write("[watchdog] disarmed");
    }

    public static async Task RunAsync(CancellationToken token)
    {
        bool seen = false;
        DateTime? goneSinceUtc = null;
        while (true)
        {
            await Task.Delay(PollInterval, token);
            // A pause forgets the client, so it must be seen again before its absence counts.
            if (!_armed || MaintenanceFlag.IsActive)
            {
                seen = false;
                goneSinceUtc = null;
                continue;
            }

            if (IsClientRunning())
            {
                seen = true;
                goneSinceUtc = null;
                continue;
            }

            if (!seen) continue;
            goneSinceUtc ??= DateTime.UtcNow;
            int grace = ConfigFetcher.ReadCache().ShutdownGraceSeconds;
            if (DateTime.UtcNow - goneSinceUtc < TimeSpan.FromSeconds(grace)) continue;

            AgentLog.Write($"[watchdog] client gone for {grace}s; shutting down the PC");
            StartShutdown();
            _armed = false;
            seen = false;
            goneSinceUtc = null;
        }
    }

    private static bool IsClientRunning()
    {
        Process[] found = Process.GetProcessesByName(ClientProcessName);
        foreach (Process process in found) process.Dispose();
        return found.Length > 0;
    }

    private static void StartShutdown()
    {
        try
        {
            var info = new ProcessStartInfo("shutdown.exe", "/s /t 0")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            using Process? process = Process.Start(info);
        }
        catch (Exception ex)
        {
            AgentLog.Write("[watchdog] shutdown failed: " + ex.Message);
        }
    }
}
