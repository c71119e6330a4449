using System.Diagnostics;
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
    public const string Name = "machine state";
}

/// <summary>
/// Clears the agent's state folder before and after each test of the collection.
/// </summary>
public abstract class AgentTestBase : IDisposable
{
    protected AgentTestBase() => ClearAgentState();

    public virtual void Dispose() => ClearAgentState();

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
    private Task _run = Task.CompletedTask;

    public static async Task<InProcessAgent> StartAsync()
    {
        var host = new InProcessAgent();
        var agent = new ClientAgent(SecureStore.Load());
        agent.ApplyCachedPolicy();
        host._run = new PipeServer(agent).RunAsync(host._stop.Token);
        await AgentTestBase.WaitUntilAsync(() => AgentClient.IsAvailableAsync());
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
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
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WorkstationAccessAgent.dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
}
