namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// The Windows counterpart of PlaytestingDesktopPackage.EnsureLinuxShortcut: a Start menu entry
/// that opens the managed host. Like the Linux one it never replaces an existing shortcut, and it
/// does nothing on other platforms.
/// </summary>
public static class PlaytestingStartMenuShortcut
{
    public static void EnsureInstalled(PlaytestingUpdaterConfiguration configuration)
    {
        if (!OperatingSystem.IsWindows()) return;
        var directory = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (string.IsNullOrWhiteSpace(directory)) return;
        var target = Path.Combine(directory, "Playtesting Updater.lnk");
        if (File.Exists(target)) return;
        var host = Path.GetFullPath(configuration.ManagedHostExecutablePath);
        // Windows writes .lnk files only through the shell's COM object; WScript.Shell is the one
        // every Windows installation registers.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ??
            throw new PlaytestingLauncherException("start_menu_shortcut_failed", "Die Startmenü-Verknüpfung konnte nicht angelegt werden.");
        try
        {
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(target);
            shortcut.TargetPath = host;
            shortcut.WorkingDirectory = Path.GetDirectoryName(host);
            shortcut.Save();
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
            throw new PlaytestingLauncherException("start_menu_shortcut_failed",
                "Die Startmenü-Verknüpfung konnte nicht angelegt werden.", 0, "", exception, 0);
        }
    }
}
