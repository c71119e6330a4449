/*
 * Tests the agent from the client side over its named pipe. Some tests run the built agent as a
 * separate process, to check single-instance startup, PIN seeding from the installer hash and
 * shutdown. Others host it in-process to check that PIN matching issues the token the guarded
 * commands need, that maintenance exit shows in the runtime reply, and that the watchdog waits
 * until it has seen the client. Each test joins the machine-state collection and starts from an
 * empty agent data folder.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using WorkstationAccessAgent;
using WorkstationAccessClient;
using Xunit;

namespace WorkstationAccess.Tests;

[Collection(MachineState.Name)]
public sealed class AgentTests : AgentTestBase
{
    [Fact]
    public async Task AgentStartsOnceAndAnswersPing()
    {
        // A pipe that takes the request and never answers counts as no agent.
        using (var silent = new NamedPipeServerStream("WorkstationAccessAgent", PipeDirection.InOut, 1,
                   PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        {
            // A pipe under the agent's name that accepts the connection but never replies. The
            // check must report no agent within 10 s rather than hang.
            Task accept = silent.WaitForConnectionAsync();
            Assert.False(await AgentClient.IsAvailableAsync().WaitAsync(TimeSpan.FromSeconds(10)));
            await accept;
        }

        using Process agent = AgentProcess.Start();
        try
        {
            await WaitUntilAsync(() => AgentClient.IsAvailableAsync());
            // Requests in quick succession each get their answer.
            for (int i = 0; i < 100; i++) Assert.True(await AgentClient.IsAvailableAsync());

            using Process second = AgentProcess.Start();
            Assert.True(second.WaitForExit(10000));
            Assert.Equal(0, second.ExitCode);
            Assert.True(await AgentClient.IsAvailableAsync());
        }
        finally
        {
            agent.Kill();
            agent.WaitForExit();
        }
    }

    [Fact]
    public void InstallerSeedVerifiesTheSeededPinOnly()
    {
        // Builds secure.json in the installer's format: PBKDF2-SHA256 with 100000 iterations, a
        // 16-byte salt and a 32-byte hash, both in Base64.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2("2468", salt, 100000, HashAlgorithmName.SHA256, 32);
        WriteSecure($"{{\"AdminPinSalt\":\"{Convert.ToBase64String(salt)}\",\"AdminPinHash\":\"{Convert.ToBase64String(hash)}\"}}");

        using (Process seed = AgentProcess.Start("--seed-local-pin"))
        {
            Assert.True(seed.WaitForExit(15000));
            Assert.Equal(0, seed.ExitCode);
        }

        // Checked before anything in this process loads SecureStore, which would seed it too.
        Assert.True(LocalPinVerifier.Matches(" 2468 "));
        Assert.False(LocalPinVerifier.Matches("1357"));
    }

    [Fact]
    public async Task PinMatchGivesTheGuardTokenThatSetPinNeeds()
    {
        LocalPinVerifier.Write("1234");
        await using (var agent = await InProcessAgent.StartAsync())
        {
            // No PIN has matched yet, so there is no token and the change is refused.
            AgentReply? refused = await AgentClient.SetPinAsync("5678");
            Assert.False(refused!.Ok);
            Assert.Equal("Admin PIN required.", refused.Message);

            Assert.False(await ClientConfig.Instance.PinMatchesAsync("9999"));
            Assert.True(await ClientConfig.Instance.PinMatchesAsync("1234"));
            // A match leaves the client holding the token.
            Assert.True(AgentClient.IsAuthorized);

            // A blank PIN is refused even with a valid token.
            Assert.False((await AgentClient.SetPinAsync("  "))!.Ok);
            Assert.True((await AgentClient.SetPinAsync("5678"))!.Ok);
            Assert.True(await ClientConfig.Instance.PinMatchesAsync("5678"));
            Assert.False(await ClientConfig.Instance.PinMatchesAsync("1234"));
        }

        // With the agent gone, the test expects a PIN check to report no match.
        Assert.False(await ClientConfig.Instance.PinMatchesAsync("5678"));
    }

    [Fact]
    public async Task MaintenanceExitNeedsTheGuardTokenAndShowsInTheRuntime()
    {
        LocalPinVerifier.Write("1234");
        await using var agent = await InProcessAgent.StartAsync();

        // Without a token, maintenance exit is refused and the flag stays clear.
        Assert.False(await AgentClient.SetWatchdogAsync(false));
        Assert.False(MaintenanceFlag.IsActive);

        Assert.True(await AgentClient.VerifyPinAsync("1234"));
        Assert.True(await AgentClient.SetWatchdogAsync(false));
        Assert.True(MaintenanceFlag.IsActive);
        Assert.True((await AgentClient.GetRuntimeAsync())!.MaintenanceExit);

        // Turning the watchdog on needs no token and clears the flag.
        Assert.True(await AgentClient.SetWatchdogAsync(true));
        Assert.False(MaintenanceFlag.IsActive);
        Assert.False((await AgentClient.GetRuntimeAsync())!.MaintenanceExit);
    }

    [Fact]
    public async Task WatchdogActsOnlyAfterTheClientWasSeenAndStayedGone()
    {
        // Elsewhere, starting shutdown.exe fails and is only logged.
        if (OperatingSystem.IsWindows()) return; // it would really shut the PC down
        // A grace time of 1 s keeps the wait after the client exits short.
        WriteCache("{\"ShutdownGraceSeconds\":1}");
        await using var agent = await InProcessAgent.StartAsync();
        Assert.True(await AgentClient.SetWatchdogAsync(true));
        using var stop = new CancellationTokenSource();
        Task watchdog = ClientWatchdog.RunAsync(stop.Token);

        // Two polls (3 s each) plus the grace: without the "seen" rule it would have acted by now.
        await Task.Delay(8000);
        Assert.DoesNotContain("[watchdog] client gone", File.ReadAllText(Paths.LogFile));

        // A stand-in client: a copy of sleep under the client's process name.
        string fake = Path.Combine(Path.GetTempPath(), "WorkstationAccessClient");
        File.Copy("/bin/sleep", fake, overwrite: true);
        try
        {
            using Process client = Process.Start(fake, "60");
            // 4 s spans at least one 3-second poll while the process runs, so the watchdog marks
            // the client as seen.
            await Task.Delay(4000);
            Assert.DoesNotContain("[watchdog] client gone", File.ReadAllText(Paths.LogFile));
            client.Kill();
            client.WaitForExit();
        }
        finally
        {
            File.Delete(fake);
        }

        await WaitUntilAsync(() => Task.FromResult(File.ReadAllText(Paths.LogFile).Contains("[watchdog] client gone for 1s")));
        stop.Cancel();
        // Cancelling ends the Task.Delay inside RunAsync, so the task fails with a cancellation
        // exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => watchdog);
    }

    [Fact]
    public async Task ShutdownNeedsTheGuardTokenAndStopsTheAgent()
    {
        LocalPinVerifier.Write("1234");
        using Process agent = AgentProcess.Start();
        try
        {
            await WaitUntilAsync(() => AgentClient.IsAvailableAsync());
            // Refused before a PIN match. After one, the agent cancels itself after 250 ms and
            // exits with code 0.
            Assert.False(await AgentClient.ShutdownAgentAsync());
            Assert.True(await AgentClient.VerifyPinAsync("1234"));
            Assert.True(await AgentClient.ShutdownAgentAsync());
            Assert.True(agent.WaitForExit(10000));
            Assert.Equal(0, agent.ExitCode);
        }
        finally
        {
            if (!agent.HasExited) agent.Kill();
        }
    }
}
