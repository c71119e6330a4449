/*
 * Sets or removes the machine-wide DisableTaskMgr policy value by running reg.exe. It reports the
 * result as a bool and logs any exception.
 */
namespace WorkstationAccessAgent;

internal static class PolicyManager
{
    private const string PolicyKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    public static bool SetTaskManagerDisabled(bool disabled)
    {
        try
        {
            // "add ... /f" overwrites an existing value without prompting, and "delete ... /f"
            // skips the confirmation.
            string args = disabled
                ? $"add \"{PolicyKey}\" /v DisableTaskMgr /t REG_DWORD /d 1 /f"
                : $"delete \"{PolicyKey}\" /v DisableTaskMgr /f";
            var info = new System.Diagnostics.ProcessStartInfo("reg.exe", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(info);
            if (process is null) return false;
            // Waits at most 5 seconds. If reg.exe is still running, reading ExitCode throws, and
            // the catch returns false.
            process.WaitForExit(5000);
            // deleting a value that is not there exits non-zero; treat "disabled=false" as success regardless.
            return disabled ? process.ExitCode == 0 : true;
        }
        catch (Exception ex)
        {
            AgentLog.Write("[policy] registry update failed: " + ex.Message);
            return false;
        }
    }
}
