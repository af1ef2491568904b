using System.Text;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// On Windows the updater keeps a managed copy of itself at ManagedHostExecutablePath, the
/// program the Start menu opens; a version file beside it names the build it holds, so the
/// recovery dispatch knows which activated candidate is newer than the host. Other platforms
/// have no managed host: HostVersion is empty there and EnsureInstalled does nothing.
/// </summary>
public static class PlaytestingRecoveryHost
{
    public static string HostVersion(PlaytestingUpdaterConfiguration configuration)
    {
        if (!OperatingSystem.IsWindows()) return "";
        var path = VersionPath(configuration);
        try
        {
            if (!File.Exists(configuration.ManagedHostExecutablePath) || !File.Exists(path)) return "";
            var version = File.ReadAllText(path).Trim();
            // An unreadable or odd version file counts as no host, so the dispatch stops with 69.
            return PlaytestingSelfUpdateService.IsReleaseVersion(version) ? version : "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// Copies the running (acknowledged) updater over the managed host unless it already holds
    /// this version. Both files are written beside their targets and moved over them, so a
    /// half-copied host is never started.
    /// </summary>
    public static void EnsureInstalled(string executablePath, PlaytestingUpdaterConfiguration configuration, string version)
    {
        if (!OperatingSystem.IsWindows()) return;
        var source = Path.GetFullPath(executablePath);
        var target = Path.GetFullPath(configuration.ManagedHostExecutablePath);
        if (HostVersion(configuration) == version && File.Exists(target)) return;
        var directory = Path.GetDirectoryName(target) ??
            throw new PlaytestingLauncherException("managed_host_invalid", "Der Programmordner ist ungültig.");
        ArcUpdatePaths.EnsureNoReparsePointAncestors(directory);
        Directory.CreateDirectory(directory);
        var suffix = "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, target + suffix);
                File.Move(target + suffix, target, true);
            }
            File.WriteAllText(VersionPath(configuration) + suffix, version + "\n", new UTF8Encoding(false));
            File.Move(VersionPath(configuration) + suffix, VersionPath(configuration), true);
        }
        finally
        {
            if (File.Exists(target + suffix)) File.Delete(target + suffix);
            if (File.Exists(VersionPath(configuration) + suffix)) File.Delete(VersionPath(configuration) + suffix);
        }
    }

    private static string VersionPath(PlaytestingUpdaterConfiguration configuration) =>
        Path.GetFullPath(configuration.ManagedHostExecutablePath) + ".version";
}
