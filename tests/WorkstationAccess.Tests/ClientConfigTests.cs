/*
 * Client settings must come through an in-process agent, fall back to an on-disk cache, and stay
 * on the shared ClientConfig.Instance after the agent stops. They must also survive a save and a
 * fresh Load, and mode strings must normalise to two known names.
 */
using WorkstationAccessClient;
using Xunit;

namespace WorkstationAccess.Tests;

/// <summary>
/// Joining the MachineState collection keeps xUnit from running these tests in parallel with other
/// classes in that collection, which share the same files and static instance.
/// </summary>
[Collection(MachineState.Name)]
public sealed class ClientConfigTests : AgentTestBase
{
    [Fact]
    public async Task ConfigComesFromTheAgentAndIsKeptWithoutIt()
    {
        await using (var agent = await InProcessAgent.StartAsync())
        {
            AgentReply? defaults = await AgentClient.GetConfigAsync();
            Assert.Equal("defaults", defaults!.Source);
            Assert.False(defaults.Paired);

            // The cache claims Source server, yet after the refresh ConfigSource reads cache and
            // the refresh reports false, even though the agent answered and is not paired.
            WriteCache("{\"NoPresenceTimeoutSeconds\":600,\"InactivityWarningSeconds\":20,\"ShutdownGraceSeconds\":120,\"Version\":\"7\",\"Source\":\"server\"}");
            Assert.False(await ClientConfig.Instance.RefreshFromAgentAsync());
            Assert.True(ClientConfig.AgentAvailable);
            Assert.Equal("cache", ClientConfig.Instance.ConfigSource);
            Assert.Equal(600, ClientConfig.Instance.NoPresenceTimeoutSeconds);
            Assert.Equal(20, ClientConfig.Instance.InactivityWarningSeconds);
            Assert.False(ClientConfig.Instance.AgentPaired);
            Assert.False(ClientConfig.Instance.HasToken);
        }

        // Once the agent is disposed, the refresh fails and AgentAvailable turns false, but the
        // 600 already taken from the cache stays on the instance.
        Assert.False(await ClientConfig.Instance.RefreshFromAgentAsync());
        Assert.False(ClientConfig.AgentAvailable);
        Assert.Equal(600, ClientConfig.Instance.NoPresenceTimeoutSeconds);
        Assert.Equal(120, ClientConfig.Load().ShutdownGraceSeconds);
    }

    [Fact]
    public void SettingsSurviveSaveAndAFreshLoad()
    {
        new ClientConfig { ListenPort = 9001, SerialPort = "COM7", Mode = "debug", InactivityWarningSeconds = 1 }.Save();
        ClientConfig fresh = ClientConfig.Load();
        Assert.Equal(9001, fresh.ListenPort);
        Assert.Equal("COM7", fresh.SerialPort);
        Assert.Equal("debug", fresh.Mode);
        // A saved warning of 1 second reads back as an effective 3, so EffectiveWarningSeconds is
        // not a plain copy of the stored value.
        Assert.Equal(3, fresh.EffectiveWarningSeconds);
        Assert.DoesNotContain("HasToken", File.ReadAllText(ClientConfig.ConfigPath));

        // A corrupt file must make Load return default settings rather than throw.
        File.WriteAllText(ClientConfig.ConfigPath, "{ not json");
        Assert.Equal(8765, ClientConfig.Load().ListenPort);
    }

    [Theory]
    [InlineData("debug", "Debug")]
    [InlineData(" PROD ", "Production")]
    [InlineData("Production", "Production")]
    [InlineData("dev", "")]
    [InlineData(null, "")]
    public void NormalizeModeKnowsTwoModes(string? mode, string expected)
        => Assert.Equal(expected, ClientConfig.NormalizeMode(mode));
}
