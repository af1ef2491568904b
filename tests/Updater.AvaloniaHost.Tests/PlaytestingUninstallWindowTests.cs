/*
 * Drives the uninstall window end to end over a real managed-app manager. It lays out an install
 * folder with a game file, a save and a state file, registers the folder, opens the window and
 * clicks Confirm. It then checks the window's wording before and after the click, that the game
 * file is gone while the save survives, and that the registration was removed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Evvovel.Arc.Updater;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

/// <summary>Uninstall mode's window over PlaytestingManagedAppManager.</summary>
public sealed class PlaytestingUninstallWindowTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which holds both the install and the manager's
    /// state folder, so Dispose removes all of it in one call.
    /// </summary>
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("uninstall-window-");

    public void Dispose() => root.Delete(true);

    [AvaloniaFact]
    public async Task Uninstall_removes_the_game_and_says_the_folder_keeps_the_users_files()
    {
        var install = Path.Combine(root.FullName, "game");
        var save = Path.Combine(install, "saves", "slot1.sav");
        Directory.CreateDirectory(Path.GetDirectoryName(save)!);
        File.WriteAllText(Path.Combine(install, "Game.exe"), "x");
        File.WriteAllText(save, "mine");
        // The baseline names Game.exe but not the save. The assertions below expect exactly that
        // split: the listed file is removed and the unlisted one is kept.
        ArcUpdateStateStore.SaveAtomic(Path.Combine(install, ".arc-state.json"), new ArcUpdateState
        {
            Build = 3, Status = "ready",
            BaselineSha256 = new() { ["Game.exe"] = new string('0', 64) },
        });
        var manager = PlaytestingManagedAppManager.CreatePlatformDefault(Path.Combine(root.FullName, "state"));
        await manager.RegisterAsync(new PlaytestingManagedAppRecord("alpha", "Alpha Test", install));
        var window = new PlaytestingUninstallWindow(manager, (await manager.FindAsync("alpha"))!, new UpdaterTextCatalog("en"));
        window.Show();
        Assert.Equal("Uninstall Alpha Test?", window.HeadingBlock.Text);
        Assert.Equal("Installation folder: " + install, window.LocationBlock.Text);

        window.ConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Confirm's work finishes off the UI thread, and the button hiding marks its end; 300
        // rounds at 10 ms apart allow roughly three seconds.
        await UiJobs.RunUntil(() => !window.ConfirmButton.IsVisible, 300);

        Assert.Equal("Alpha Test was uninstalled", window.HeadingBlock.Text);
        Assert.Equal("The game was uninstalled. Your own files remain in this folder: " + install, window.BodyBlock.Text);
        Assert.False(File.Exists(Path.Combine(install, "Game.exe")));
        Assert.True(File.Exists(save));
        Assert.Null(await manager.FindAsync("alpha"));
    }
}
