/*
 * Entry point. It allows one agent per machine through a global mutex, moves data from the older
 * folder, loads settings, and reapplies the cached Task Manager policy. Then it runs the watchdog
 * and the pipe server until Ctrl+C or process exit cancels their shared token. With
 * --seed-local-pin it only loads SecureStore and exits with 0, before the mutex is taken.
 */
namespace WorkstationAccessAgent;

internal static class Program
{
    /// <summary>
    /// The Global\ prefix makes the name visible across sessions, so an agent in another session is
    /// still detected.
    /// </summary>
    private const string MutexName = @"Global\WorkstationAccessAgent";

    /// <summary>
    /// The shared cancellation source for other code to use. It is null before startup and after a
    /// clean stop.
    /// </summary>
    internal static CancellationTokenSource? ShutdownSource { get; private set; }

    private static async Task<int> Main(string[] args)
    {
        // Checked before the mutex, so this mode also runs while an agent is running.
        if (args.Any(a => a.Equals("--seed-local-pin", StringComparison.OrdinalIgnoreCase)))
        {
            SecureStore.Load();
            AgentLog.Write("[setup] local PIN verifier seeded by installer");
            return 0;
        }

        AgentLog.Write($"agent starting (pid {Environment.ProcessId})");
        // Created already owned. When singleton comes back false, another process holds the name
        // and this one exits.
        using var mutex = new Mutex(initiallyOwned: true, MutexName, out bool singleton);
        if (!singleton)
        {
            AgentLog.Write("another agent instance is already running; this one exits");
            return 0;
        }

        Paths.MigrateLegacyDataFolder();
        Directory.CreateDirectory(Paths.DataFolder);
        AgentLog.Write("agent starting");
        var agent = new ClientAgent(SecureStore.Load());
        agent.ApplyCachedPolicy(); // restore DisableTaskMgr immediately, before the pipe is even up

        // Not disposed: ProcessExit still cancels it after Main has returned.
        var cancellation = new CancellationTokenSource();
        ShutdownSource = cancellation;
        Console.CancelKeyPress += (_, e) =>
        {
            // Stops Ctrl+C from killing the process, so the cancellation path below runs instead.
            e.Cancel = true;
            cancellation.Cancel();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cancellation.Cancel();

        // Started now and awaited only after the pipe server stops.
        Task watchdog = ClientWatchdog.RunAsync(cancellation.Token);
        var pipeServer = new PipeServer(agent);
        try
        {
            await pipeServer.RunAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Logs the full exception, cancels the watchdog, waits for it, and returns exit code
            // 1.
            AgentLog.Write("agent crashed: " + ex);
            cancellation.Cancel();
            await watchdog;
            return 1;
        }

        // The normal stop path: cancel, then wait for the watchdog, ignoring its cancellation
        // exception.
        cancellation.Cancel();
        try { await watchdog; } catch (OperationCanceledException) { }
        ShutdownSource = null;
        AgentLog.Write("agent stopped");
        return 0;
    }
}
