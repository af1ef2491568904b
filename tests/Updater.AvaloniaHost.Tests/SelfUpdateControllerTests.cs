/*
 * Checks that the playtesting app update controller finds and prepares a newer published updater,
 * and on apply hands over only when the started version acknowledges with the published version.
 * The published entry point is a shell script that writes the given answer into the
 * acknowledgement file. A shutdown counter passed to the controller records whether it handed
 * over, and a separate self-update service then reads back which candidate stays activated.
 */
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

public sealed class SelfUpdateControllerTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// The new version here is a script that answers the handshake the way the updater's App does:
    /// it writes the version it runs into the file --self-update-ack names, then keeps running.
    /// </summary>
    [Theory]
    [InlineData("0.7.16", true)]
    [InlineData("0.7.99", false)]
    public async Task CheckPreparesTheNewerVersionAndRestartHandsOverOnlyWhenItAcknowledges(string answered, bool handsOver)
    {
        await using var setup = await LauncherStandIn.StartAsync();
        var script = Path.Combine(setup.Root, "updater.sh");
        // The answer goes to a .tmp file and is then moved into place, so the acknowledgement file
        // appears whole. exec sleep 3 keeps the process alive like a running updater.
        await File.WriteAllTextAsync(script, "#!/bin/sh\n[ \"$1\" = --self-update-ack ] && echo " + answered +
            " > \"$2.tmp\" && mv \"$2.tmp\" \"$2\"\nexec sleep 3\n", Ct);
        await setup.PublishAsync("0.7.16", [(LauncherStandIn.EntryPoint, script)]);
        var shutdowns = 0;
        using var controller = new PlaytestingAppUpdateController(setup.Configuration, () => shutdowns++, true);

        await controller.StartAsync(Ct);

        Assert.Equal(PlaytestingAppUpdateState.Ready, controller.State);
        Assert.Equal("0.7.16", controller.AvailableVersion);
        Assert.NotNull(controller.LastCheckedAt);

        await controller.ApplyAsync(Ct);

        using var service = new PlaytestingSelfUpdateService(setup.Configuration, null, null, true);
        Assert.Equal(handsOver ? 1 : 0, shutdowns);
        // 0.7.15 is the running version here. With the wrong answer 0.7.99, no candidate stays
        // activated and the controller falls back to Available.
        Assert.Equal(handsOver ? "0.7.16" : null, (await service.LoadActivatedCandidateAsync("0.7.15", Ct))?.Release.Version);
        Assert.Equal(handsOver ? PlaytestingAppUpdateState.Applying : PlaytestingAppUpdateState.Available, controller.State);
    }
}
