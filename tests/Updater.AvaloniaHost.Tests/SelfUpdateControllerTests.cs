using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;
using PlaytestingLauncherServer;

namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// The launcher stand-in in-process on port 0, serving self-update releases from its data folder,
/// and a config file pointing at it whose state folder the test picks.
/// </summary>
internal sealed class SelfUpdateSetup : IAsyncDisposable
{
    private SelfUpdateSetup(string root, StartedLauncherServer server, PlaytestingUpdaterConfiguration configuration)
    {
        Root = root;
        Server = server;
        Configuration = configuration;
    }

    public string Root { get; }
    public StartedLauncherServer Server { get; }
    public PlaytestingUpdaterConfiguration Configuration { get; }
    public static string EntryPoint => PlaytestingDesktopPlatform.PackageEntryPoint(PlaytestingDesktopPlatform.Current);

    public static async Task<SelfUpdateSetup> StartAsync(string? stateDirectory = null)
    {
        var root = Directory.CreateTempSubdirectory("self-update-").FullName;
        var server = await LauncherServer.StartAsync([
            "--urls", "http://127.0.0.1:0", "--account", "tester", "--password", "secret",
            "--data", Path.Combine(root, "data"), "--Logging:LogLevel:Default", "Warning"]);
        var configPath = Path.Combine(root, "playtesting_updater_runtime.json");
        await File.WriteAllTextAsync(configPath, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema"] = "evvovel.playtesting.updater-runtime/1",
            ["base_url"] = server.Address.AbsoluteUri,
            ["state_directory"] = stateDirectory ?? Path.Combine(root, "state"),
        }));
        return new SelfUpdateSetup(root, server, await PlaytestingUpdaterConfiguration.LoadAsync(configPath));
    }

    /// <summary>Packs files (archive path, source file) as the stand-in's release of version.</summary>
    public async Task PublishAsync(string version, IEnumerable<(string Path, string Source)> files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "data", "self-update", PlaytestingDesktopPlatform.Current)).FullName;
        var archive = Path.Combine(folder, "updater.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            foreach (var (path, source) in files)
            {
                zip.CreateEntryFromFile(source, path, CompressionLevel.Fastest);
            }
        }
        var bytes = await File.ReadAllBytesAsync(archive);
        await File.WriteAllTextAsync(Path.Combine(folder, "release.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["version"] = version,
            ["entry_point"] = EntryPoint,
            ["size_bytes"] = bytes.Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            ["archive"] = "updater.zip",
        }));
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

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
        await using var setup = await SelfUpdateSetup.StartAsync();
        var script = Path.Combine(setup.Root, "updater.sh");
        await File.WriteAllTextAsync(script, "#!/bin/sh\n[ \"$1\" = --self-update-ack ] && echo " + answered +
            " > \"$2.tmp\" && mv \"$2.tmp\" \"$2\"\nexec sleep 3\n", Ct);
        await setup.PublishAsync("0.7.16", [(SelfUpdateSetup.EntryPoint, script)]);
        var shutdowns = 0;
        using var controller = new PlaytestingAppUpdateController(setup.Configuration, () => shutdowns++, true);

        await controller.StartAsync(Ct);

        Assert.Equal(PlaytestingAppUpdateState.Ready, controller.State);
        Assert.Equal("0.7.16", controller.AvailableVersion);
        Assert.NotNull(controller.LastCheckedAt);

        await controller.ApplyAsync(Ct);

        using var service = new PlaytestingSelfUpdateService(setup.Configuration, null, null, true);
        Assert.Equal(handsOver ? 1 : 0, shutdowns);
        Assert.Equal(handsOver ? "0.7.16" : null, (await service.LoadActivatedCandidateAsync("0.7.15", Ct))?.Release.Version);
        Assert.Equal(handsOver ? PlaytestingAppUpdateState.Applying : PlaytestingAppUpdateState.Available, controller.State);
    }
}
