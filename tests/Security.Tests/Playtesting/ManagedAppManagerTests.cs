/*
 * Tests PlaytestingManagedAppManager.UninstallAsync over a temp game folder. InstalledAsync writes
 * the listed files, saves an .arc-state.json naming them in the baseline and registers slot alpha;
 * each test then uninstalls and checks what is left on disk and in the registry. In these tests
 * the result's number equals the count of listed files, and its flag is set when an unlisted user
 * file keeps the folder. A listed path that leaves the folder makes the uninstall throw before
 * anything is removed.
 */
using Evvovel.Arc.Updater;
using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

public sealed class ManagedAppManagerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own state and install
    /// folders, deleted in Dispose.
    /// </summary>
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("managed-app-");
    private string State => Path.Combine(root.FullName, "state");
    private string Install => Path.Combine(root.FullName, "game");

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose() => root.Delete(true);

    // Installs the given files and records them in .arc-state.json as the engine does, then
    // registers the slot as the online coordinator does after an install.
    private async Task<PlaytestingManagedAppManager> InstalledAsync(params string[] managed)
    {
        foreach (var file in managed)
            Write(Path.Combine(Install, file));
        // Only the baseline's keys matter to these tests: they name the files the uninstall treats
        // as managed.
        ArcUpdateStateStore.SaveAtomic(Path.Combine(Install, ".arc-state.json"), new ArcUpdateState
        {
            Build = 3, Status = "ready",
            BaselineSha256 = managed.ToDictionary(file => file, _ => new string('0', 64)),
        });
        var manager = PlaytestingManagedAppManager.CreatePlatformDefault(State);
        await manager.RegisterAsync(new PlaytestingManagedAppRecord("alpha", "Alpha Test", Install), Ct);
        return manager;
    }

    private static void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
    }

    [Fact]
    public async Task UninstallRemovesManagedFilesFolderAndRecord()
    {
        var manager = await InstalledAsync("Game.exe", "data/levels/one.pak");

        var result = await manager.UninstallAsync("alpha", Ct);

        Assert.Equal(new PlaytestingManagedAppUninstallResult(2, false), result);
        Assert.False(Directory.Exists(Install));
        Assert.Null(await manager.FindAsync("alpha", Ct));
    }

    [Fact]
    public async Task UsersOwnFileIsKeptAndKeepsTheFolder()
    {
        var manager = await InstalledAsync("Game.exe", "data/one.pak");
        // The save file is not in the baseline, so it counts as the user's and keeps data/saves
        // and the install folder in place.
        Write(Path.Combine(Install, "data", "saves", "slot1.sav"));

        var result = await manager.UninstallAsync("alpha", Ct);

        Assert.Equal(new PlaytestingManagedAppUninstallResult(2, true), result);
        Assert.True(File.Exists(Path.Combine(Install, "data", "saves", "slot1.sav")));
        Assert.False(File.Exists(Path.Combine(Install, "Game.exe")));
        Assert.False(File.Exists(Path.Combine(Install, ".arc-state.json")));
    }

    [Theory]
    [InlineData("../outside/victim.txt")]
    [InlineData("link/victim.txt")]
    public async Task PathOutsideTheInstallFolderIsNeverRemoved(string escaping)
    {
        var victim = Path.Combine(root.FullName, "outside", "victim.txt");
        Write(victim);
        Directory.CreateDirectory(Install);
        Directory.CreateSymbolicLink(Path.Combine(Install, "link"), Path.GetDirectoryName(victim)!);
        // InstalledAsync writes every listed path, so here it rewrites the victim through the
        // escaping path; the file exists before the uninstall in both rows.
        var manager = await InstalledAsync("Game.exe", escaping);

        await Assert.ThrowsAsync<ArcUpdateException>(() => manager.UninstallAsync("alpha", Ct));

        // Nothing at all is removed once the state names a path that leaves the folder.
        Assert.True(File.Exists(victim));
        Assert.True(File.Exists(Path.Combine(Install, "Game.exe")));
        Assert.NotNull(await manager.FindAsync("alpha", Ct));
    }
}
