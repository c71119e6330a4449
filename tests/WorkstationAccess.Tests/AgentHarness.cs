/*
 * Provides the shared test plumbing. A non-parallel collection keeps tests that touch the pipe and
 * the state folders from running at once. The base class empties the agent's data folder around
 * each test and offers helpers to write its files and to poll for a condition. InProcessAgent
 * hosts ClientAgent behind a PipeServer inside the test process. AgentProcess and StandInServer
 * start the built agent and server DLLs under dotnet.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WorkstationAccessAgent;
using WorkstationAccessClient;
using Xunit;

namespace WorkstationAccess.Tests;

/// <summary>
/// Tests that use the pipe, the agent's state folder or kiosk.config.json run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MachineState
{
    /// <summary>
    /// The name that [Collection] attributes use to join this collection.
    /// </summary>
    public const string Name = "machine state";
}

/// <summary>
/// Clears the agent's state folder before and after each test of the collection.
/// </summary>
public abstract class AgentTestBase : IDisposable
{
    /// <summary>
    /// Runs before each test, so every test starts without secure.json, a cache or a log.
    /// </summary>
    protected AgentTestBase() => ClearAgentState();

    public virtual void Dispose()
    {
        ClearAgentState();
        // File.Delete does not throw when the file is absent, so tests that never wrote the client
        // config are fine.
        File.Delete(ClientConfig.ConfigPath);
    }

    internal static void ClearAgentState()
    {
        if (Directory.Exists(Paths.DataFolder)) Directory.Delete(Paths.DataFolder, recursive: true);
    }

    internal static void WriteCache(string json)
    {
        Directory.CreateDirectory(Paths.DataFolder);
        File.WriteAllText(Paths.CacheFile, json);
    }

    internal static void WriteSecure(string json)
    {
        Directory.CreateDirectory(Paths.DataFolder);
        File.WriteAllText(Paths.SecureFile, json);
    }

    /// <summary>
    /// Polls every 200 ms. The deadline is checked only after a failed check, so the default of 15
    /// s allows about 76 checks before TimeoutException.
    /// </summary>
    internal static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            await Task.Delay(200);
        }
    }
}

/// <summary>
/// The agent's pipe service in this process, wired as Program wires it.
/// </summary>
internal sealed class InProcessAgent : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts as a completed task, so DisposeAsync can await it even before a run is set.
    /// </summary>
    private Task _run = Task.CompletedTask;

    public static async Task<InProcessAgent> StartAsync()
    {
        var host = new InProcessAgent();
        // The same order as the agent's own startup: load the store, which may seed the PIN
        // verifier, and apply the cached policy before the pipe opens.
        var agent = new ClientAgent(SecureStore.Load());
        agent.ApplyCachedPolicy();
        host._run = new PipeServer(agent).RunAsync(host._stop.Token);
        // Returns only once the pipe answers, so tests can send commands at once.
        await AgentTestBase.WaitUntilAsync(() => AgentClient.IsAvailableAsync());
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Awaited so the pipe is closed before the next test opens its own. A failure of the run
        // task surfaces here.
        await _run;
        _stop.Dispose();
    }
}

/// <summary>
/// The built agent started as its own process.
/// </summary>
internal static class AgentProcess
{
    public static Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // The agent DLL is expected in the test output folder. Extra arguments such as
        // "--seed-local-pin" are passed on unchanged.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WorkstationAccessAgent.dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
}

/// <summary>
/// The server stand-in started on a free loopback port with the test data below.
/// </summary>
internal sealed class StandInServer : IDisposable
{
    private const string Data = """
        {
          "config_version": "7",
          "config": { "no_presence_timeout_seconds": 5, "inactivity_warning_seconds": 500, "shutdown_grace_seconds": 90, "admin_pin": "8642" },
          "devices": [ { "uid": "PC-A", "pairing_code": "111111" }, { "uid": "PC-B", "pairing_code": "222222" } ],
          "students": [ { "card_id": "04A1B2C3", "student_number": "20231234", "last_name": "Cruz", "first_name": "Ana", "middle_name": "Lopez", "course": "BSIT" } ],
          "commands": { "PC-A": [ { "type": "announcement", "message": "Lab closes at 8." } ] }
        }
        """;

    private static readonly string DataFile = Path.Combine(Path.GetTempPath(), "standin-serverdata.json");
    private readonly Process _process;

    private StandInServer(Process process, int port)
    {
        _process = process;
        Port = port;
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public static async Task<StandInServer> StartAsync(int port = 0)
    {
        if (port == 0) port = FreePort();
        // The data is rewritten on every start, so each server begins with the same devices, codes
        // and commands.
        File.WriteAllText(DataFile, Data);
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // Binds loopback on the chosen port, reads the data file and keeps logging to warnings.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "LaravelServer.dll"), "--urls", $"http://127.0.0.1:{port}", $"--DataFile={DataFile}", "--Logging:LogLevel:Default=Warning" })
            info.ArgumentList.Add(arg);
        var server = new StandInServer(Process.Start(info)!, port);
        using var http = new HttpClient();
        await AgentTestBase.WaitUntilAsync(async () =>
        {
            // /login answers without a device token, so it serves as a readiness check. Refused
            // connections count as not ready.
            try { return (await http.GetAsync(server.BaseUrl + "/login")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        });
        return server;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The port is released again, so it stays free only
        // until something else binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kills the server only if it is still running, then waits for it to exit.
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        File.Delete(DataFile);
    }
}
