using WorkstationAccessAgent;
using WorkstationAccessClient;
using Xunit;

namespace WorkstationAccess.Tests;

[Collection(MachineState.Name)]
public sealed class ServerTests : AgentTestBase
{
    [Fact]
    public async Task AgentPairsLoadsTheServerConfigAndForgetsThePairing()
    {
        using var server = await StandInServer.StartAsync();
        await using var agent = await InProcessAgent.StartAsync();

        // A wrong code is refused with a message before any PIN question arises.
        AgentReply? wrong = await AgentClient.PairAsync("PC-A", "000000", server.BaseUrl, firstRun: true);
        Assert.False(wrong!.Ok);
        Assert.Equal("The device name or pairing code is not valid.", wrong.Message);
        // The right code without firstRun still needs the admin PIN.
        Assert.Equal("Admin PIN required.", (await AgentClient.PairAsync("PC-A", "111111", server.BaseUrl))!.Message);

        Assert.True((await AgentClient.PairAsync("PC-A", "111111", server.BaseUrl, firstRun: true))!.Ok);
        Assert.NotEqual("", SecureStore.Load().Settings.DeviceToken);
        // Once a token is stored, firstRun no longer skips the PIN check.
        Assert.Equal("Admin PIN required.", (await AgentClient.PairAsync("PC-B", "222222", server.BaseUrl, firstRun: true))!.Message);

        Assert.True(await ClientConfig.Instance.RefreshFromAgentAsync());
        Assert.True(ClientConfig.Instance.HasToken);
        Assert.Equal("PC-A", ClientConfig.Instance.DeviceUid);
        Assert.Equal(30, ClientConfig.Instance.NoPresenceTimeoutSeconds);
        Assert.Equal(120, ClientConfig.Instance.InactivityWarningSeconds);

        // Forgetting is refused until VerifyPinAsync accepts the PIN. After that, it yields a new
        // six-digit pairing code and clears the stored token.
        Assert.False((await AgentClient.ForgetPairingAsync())!.Ok);
        Assert.True(await AgentClient.VerifyPinAsync("8642"));
        AgentReply? forgotten = await AgentClient.ForgetPairingAsync();
        Assert.True(forgotten!.Ok);
        Assert.Matches("^[0-9]{6}$", forgotten.PairingCode);
        Assert.Equal("", SecureStore.Load().Settings.DeviceToken);
        Assert.False((await AgentClient.GetConfigAsync())!.Paired);
    }

    [Fact]
    public async Task DownServerServesTheCacheAndARevokedTokenIsCleared()
    {
        await using var agent = await InProcessAgent.StartAsync();
        int port;
        // The server is disposed at the end of this block, so the next GetConfigAsync hits a dead
        // port and must serve the cached 30.
        using (var server = await StandInServer.StartAsync())
        {
            port = server.Port;
            Assert.True((await AgentClient.PairAsync("PC-A", "111111", server.BaseUrl, firstRun: true))!.Ok);
        }

        AgentReply? cached = await AgentClient.GetConfigAsync();
        Assert.Equal("cache", cached!.Source);
        Assert.Equal(30, cached.NoPresenceTimeoutSeconds);
        Assert.True(cached.Paired);

        // A fresh stand-in knows no token, so it answers 401 device_not_paired.
        using (await StandInServer.StartAsync(port))
        {
            // The 401 clears pairing, but the reply still carries the cached values.
            AgentReply? revoked = await AgentClient.GetConfigAsync();
            Assert.False(revoked!.Paired);
            Assert.Equal("cache", revoked.Source);
        }
    }

    [Fact]
    public async Task ClientPairsAndUnpairsWithoutTheAgent()
    {
        using var server = await StandInServer.StartAsync();
        ClientConfig.Instance.LaravelBaseUrl = server.BaseUrl;

        // A wrong code fails, while the right one persists DeviceUid to disk, as the fresh Load
        // shows.
        Assert.False(await LaravelApiClient.ActivateAsync("PC-B", "000000"));
        Assert.True(await LaravelApiClient.ActivateAsync("PC-B", "222222"));
        Assert.Equal("PC-B", ClientConfig.Load().DeviceUid);
        Assert.True(await LaravelApiClient.UnpairAsync());
        // A second unpair fails because the first already dropped the token.
        Assert.False(await LaravelApiClient.UnpairAsync());
    }

    [Fact]
    public async Task CheckInFollowsTheServersAnswer()
    {
        using var server = await StandInServer.StartAsync();
        ClientConfig.Instance.LaravelBaseUrl = server.BaseUrl;
        ClientConfig.Instance.DeviceUid = "PC-A";
        // Before activation the failure surfaces as ErrorCode on the call, whereas refusals from a
        // paired device come back inside Result.Code.
        Assert.Equal(ScanErrorCodes.DeviceNotPaired, (await LaravelApiClient.CheckInAsync("04A1B2C3")).ErrorCode);
        Assert.True(await LaravelApiClient.ActivateAsync("PC-A", "111111"));

        ScanResult unknown = (await LaravelApiClient.CheckInAsync("DEADBEEF")).Result!;
        Assert.False(unknown.Allowed);
        Assert.Equal(ScanErrorCodes.CardNotRegistered, unknown.Code);

        ScanResult allowed = (await LaravelApiClient.CheckInAsync("04A1B2C3")).Result!;
        Assert.True(allowed.Allowed);
        Assert.Equal("Cruz, Ana L. - BSIT", allowed.Student!.DisplayName);
        Assert.Equal("20231234", allowed.Student.StudentNumber);
        // A second check-in with the same card while its session is open is refused with
        // SessionLimitReached.
        Assert.Equal(ScanErrorCodes.SessionLimitReached, (await LaravelApiClient.CheckInAsync("04A1B2C3")).Result!.Code);

        // A session can be ended once only, and after it ends the card is allowed in again.
        Assert.True(await LaravelApiClient.EndSessionAsync(allowed.SessionId!));
        Assert.False(await LaravelApiClient.EndSessionAsync(allowed.SessionId!));
        Assert.True((await LaravelApiClient.CheckInAsync("04A1B2C3")).Result!.Allowed);

        // The server is disposed early so that the next check-in maps the failed connection to
        // LibraryServerUnavailable.
        server.Dispose();
        Assert.Equal(ScanErrorCodes.LibraryServerUnavailable, (await LaravelApiClient.CheckInAsync("04A1B2C3")).ErrorCode);
    }

    [Fact]
    public async Task CommandsAreHandedOutOnce()
    {
        using var server = await StandInServer.StartAsync();
        ClientConfig.Instance.LaravelBaseUrl = server.BaseUrl;
        Assert.True(await LaravelApiClient.ActivateAsync("PC-A", "111111"));

        // The queued announcement is returned on the first fetch and the next fetch is empty, so
        // each command is handed out once.
        RemoteCommand command = Assert.Single(await LaravelApiClient.FetchCommandsAsync());
        Assert.Equal("announcement", command.Type);
        Assert.Equal("Lab closes at 8.", command.Message);
        Assert.Empty(await LaravelApiClient.FetchCommandsAsync());
    }
}
