using System.Runtime.InteropServices;

namespace WorkstationAccessClient;

/// <summary>
/// Detects real user input (keyboard/mouse/touch) at the OS level via
/// <c>GetLastInputInfo</c>, and reports how long the machine has been idle.
/// </summary>
public static class SystemActivity
{
    public static TimeSpan GetIdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };

        // If the call fails this counts as "just active", never as idle.
        if (!GetLastInputInfo(ref info))
        {
            return TimeSpan.Zero;
        }

        uint lastTick = info.dwTime;
        uint nowTick = unchecked((uint)Environment.TickCount);
        // Unsigned subtraction wraps correctly when TickCount passes 2^32, about every 49.7 days.
        // Example: last 0xFFFFFF00, now 0x100 gives 512 ms.
        long idleMs = unchecked(nowTick - lastTick);
        // The result is already unsigned and so never negative. This branch can never run.
        if (idleMs < 0)
        {
            idleMs = 0;
        }

        return TimeSpan.FromMilliseconds(idleMs);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
}
