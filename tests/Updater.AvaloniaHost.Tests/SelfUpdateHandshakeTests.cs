using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>What a started updater writes when it acknowledges: only the launcher's own file.</summary>
public sealed class SelfUpdateHandshakeTests
{
    [Theory]
    [InlineData("ready.0123456789abcdef0123456789abcdef.ack", true)]
    [InlineData("../ready.0123456789abcdef0123456789abcdef.ack", false)]
    public async Task AcknowledgesOnlyAFreshReadyFileDirectlyInTheHandshakeFolder(string name, bool written)
    {
        await using var setup = await LauncherStandIn.StartAsync();
        var path = Path.Combine(setup.Configuration.SelfUpdateHandshakeDirectory, name);

        Assert.Equal(written, PlaytestingSelfUpdateHandshake.TryAcknowledge(setup.Configuration, path, "0.7.15"));

        Assert.Equal(written, File.Exists(path));
        if (!written) return;
        Assert.Equal("0.7.15", (await File.ReadAllTextAsync(path, TestContext.Current.CancellationToken)).Trim());
        // An acknowledgement that exists already is never replaced.
        Assert.False(PlaytestingSelfUpdateHandshake.TryAcknowledge(setup.Configuration, path, "0.7.16"));
    }
}
