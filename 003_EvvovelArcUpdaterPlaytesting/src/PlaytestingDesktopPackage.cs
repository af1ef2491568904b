/*
 * Checks a downloaded update archive against the release's size and SHA-256 hash. It unpacks the
 * archive into a staging folder beside the payload root, checks the unpacked tree file by file
 * against the archive, and only then moves the folder into place. The same tree check is used for
 * an already unpacked payload and for the installation the current executable runs from, which is
 * found by walking the release's entry point path upward. Releases signed with an Apple Developer
 * ID are also checked with codesign on macOS. On Linux a desktop entry can be added for the
 * verified executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovel.Arc.Updater.Playtesting;

public static partial class PlaytestingDesktopPackage
{
    private const long MaximumUnpackedBytes = 1_073_741_824;
    private const int MaximumFiles = 4096;
    /// <summary>
    /// ReadMode is rw-r--r-- (0644) and ExecuteMode is rwxr-xr-x (0755); the tree check below
    /// requires these exact values.
    /// </summary>
    private const UnixFileMode ReadMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
    private const UnixFileMode ExecuteMode = ReadMode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    public static async Task VerifyArchiveAsync(
        PlaytestingSelfUpdateRelease release,
        string archivePath,
        CancellationToken token)
    {
        ArcUpdatePaths.EnsureNoReparsePointAncestors(archivePath);
        // The cheap size check runs first, so a file with the wrong length fails without being
        // hashed.
        if (!File.Exists(archivePath) || new FileInfo(archivePath).Length != release.SizeBytes)
        {
            throw Invalid();
        }

        await using var input = new FileStream(
            archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
        // The digest is lower-case hex compared ordinally, so release.Sha256 only matches when
        // written in lower-case hex.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token)).ToLowerInvariant();
        if (hash != release.Sha256)
        {
            throw Invalid();
        }
    }

    public static async Task ExtractAsync(
        PlaytestingSelfUpdateRelease release,
        string archivePath,
        string payloadRoot,
        CancellationToken token)
    {
        await VerifyArchiveAsync(release, archivePath, token);
        ArcUpdatePaths.EnsureNoReparsePointAncestors(payloadRoot);
        // An existing payload root is never overwritten: it is checked and reused, and a mismatch
        // throws.
        if (Directory.Exists(payloadRoot))
        {
            await VerifyTreeAsync(release, archivePath, payloadRoot, token);
            return;
        }

        // The GUID in "N" format keeps each attempt's staging name unique, and placing it next to
        // payloadRoot keeps Directory.Move on the same volume.
        var staging = payloadRoot + ".unpack." + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        if (!OperatingSystem.IsWindows())
        {
            // While being filled, the staging folder is limited to its owner (0700).
            File.SetUnixFileMode(staging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            var files = Inventory(release, archive);
            foreach (var item in files)
            {
                token.ThrowIfCancellationRequested();
                var target = ArcUpdatePaths.Resolve(staging, item.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var input = item.Entry.Open();
                await using var output = new FileStream(
                    target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, true);
                await input.CopyToAsync(output, token);
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(target, item.Executable ? ExecuteMode : ReadMode);
                }
            }

            // Checking before the move means a partial or altered unpack never appears under
            // payloadRoot.
            await VerifyTreeAsync(release, archivePath, staging, token);
            Directory.Move(staging, payloadRoot);
        }
        finally
        {
            // After a successful move the staging path is gone, so this only removes the leftovers
            // of a failed or cancelled attempt.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
        }
    }

    public static Task VerifyTreeAsync(
        PlaytestingSelfUpdateRelease release,
        string archivePath,
        string payloadRoot,
        CancellationToken token)
    {
        // The first entry point segment names the package folder, e.g.
        // "Game.app/Contents/MacOS/Game" gives "Game.app", checked under payloadRoot/Game.app.
        var folder = release.EntryPoint.Split('/')[0];
        return VerifyPackageTreeAsync(
            release,
            archivePath,
            ArcUpdatePaths.Resolve(payloadRoot, folder),
            token);
    }

    internal static Task VerifyRunningTreeAsync(
        PlaytestingSelfUpdateRelease release,
        string archivePath,
        string executable,
        CancellationToken token)
    {
        return VerifyPackageTreeAsync(
            release, archivePath, RunningPackageRoot(release, executable), token);
    }

    private static async Task VerifyPackageTreeAsync(
        PlaytestingSelfUpdateRelease release,
        string archivePath,
        string packageRoot,
        CancellationToken token)
    {
        await VerifyArchiveAsync(release, archivePath, token);
        ArcUpdatePaths.EnsureNoReparsePointAncestors(packageRoot);
        using var archive = ZipFile.OpenRead(archivePath);
        var files = Inventory(release, archive);
        // The loop below only visits archive files, so this count comparison is what rejects extra
        // files in the tree.
        if (EnumerateRegularFiles(packageRoot).ToArray().Length != files.Count)
        {
            throw Invalid("self_update_package_contents_mismatch");
        }
        foreach (var item in files)
        {
            token.ThrowIfCancellationRequested();
            // Drops the first segment, e.g. "Game.app/Contents/Info.plist" becomes
            // "Contents/Info.plist"; a path without '/' gives IndexOf -1, so it is kept whole.
            var local = item.Path[(item.Path.IndexOf('/') + 1)..];
            var actualPath = ArcUpdatePaths.Resolve(packageRoot, local);
            if (!File.Exists(actualPath) || new FileInfo(actualPath).Length != item.Entry.Length)
            {
                throw Invalid("self_update_package_file_mismatch");
            }

            await using var expected = item.Entry.Open();
            await using var actual = new FileStream(
                actualPath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, true);
            var expectedHash = await SHA256.HashDataAsync(expected, token);
            var actualHash = await SHA256.HashDataAsync(actual, token);
            if (!CryptographicOperations.FixedTimeEquals(expectedHash, actualHash))
            {
                throw Invalid("self_update_package_file_mismatch");
            }
            // The mode must match exactly, so an extra bit such as group write fails as well.
            if (!OperatingSystem.IsWindows() &&
                File.GetUnixFileMode(actualPath) != (item.Executable ? ExecuteMode : ReadMode))
            {
                throw Invalid("self_update_package_permissions_invalid");
            }
        }

        // Releases of any other signature kind end here after the file checks.
        if (release.SignatureKind != "apple-developer-id") return;
        if (!OperatingSystem.IsMacOS()) throw Invalid("self_update_package_platform_invalid");
        await RunCodeSignAsync(["--verify", "--deep", "--strict", packageRoot], token);
        var display = await RunCodeSignAsync(["--display", "--verbose=4", packageRoot], token);
        // Output lines are trimmed and matched as whole lines, so the identifier lines must equal
        // the expected text exactly.
        var fields = display.Split('\n')
            .Select(line => line.Trim())
            .ToHashSet(StringComparer.Ordinal);
        if (!fields.Contains("TeamIdentifier=" + release.AppleTeamId) ||
            !fields.Contains("Identifier=" + release.BundleId))
        {
            throw Invalid("self_update_codesign_identity_mismatch");
        }
    }

    /// <summary>
    /// Worked walk: entry point "Game.app/Contents/MacOS/Game" and executable
    /// "/opt/p/Game.app/Contents/MacOS/Game" match "Game", "MacOS" and "Contents" upward, leave
    /// current at /opt/p/Game.app (segment 0 is not compared), and return /opt/p.
    /// </summary>
    public static string PayloadRootFromExecutable(
        PlaytestingSelfUpdateRelease release,
        string executable)
    {
        var current = Path.GetFullPath(executable);
        var parts = release.EntryPoint.Split('/');
        for (var i = parts.Length - 1; i > 0; i--)
        {
            if (!string.Equals(Path.GetFileName(current), parts[i], ArcUpdatePaths.PathComparison()))
            {
                throw Invalid("self_update_running_layout_invalid");
            }
            current = Path.GetDirectoryName(current) ??
                throw Invalid("self_update_running_layout_invalid");
        }
        if (release.Platform.StartsWith("macos-", StringComparison.Ordinal) &&
            !current.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("self_update_running_layout_invalid");
        }
        return Path.GetDirectoryName(current) ??
            throw Invalid("self_update_package_invalid");
    }

    /// <summary>
    /// Same upward walk as PayloadRootFromExecutable, but it returns the package folder itself
    /// (/opt/p/Game.app in that example) rather than its parent.
    /// </summary>
    private static string RunningPackageRoot(
        PlaytestingSelfUpdateRelease release,
        string executable)
    {
        var current = Path.GetFullPath(executable);
        var parts = release.EntryPoint.Split('/');
        for (var i = parts.Length - 1; i > 0; i--)
        {
            if (!string.Equals(Path.GetFileName(current), parts[i], ArcUpdatePaths.PathComparison()))
            {
                throw Invalid("self_update_running_layout_invalid");
            }
            current = Path.GetDirectoryName(current) ??
                throw Invalid("self_update_running_layout_invalid");
        }
        if (release.Platform.StartsWith("macos-", StringComparison.Ordinal) &&
            !current.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("self_update_running_layout_invalid");
        }
        return current;
    }

    /// <summary>
    /// Does nothing off Linux, and leaves an existing entry file untouched.
    /// </summary>
    public static void EnsureLinuxShortcut(string verifiedExecutable)
    {
        if (!OperatingSystem.IsLinux()) return;
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A blank or relative XDG_DATA_HOME falls back to ~/.local/share.
        if (string.IsNullOrWhiteSpace(dataHome) || !Path.IsPathFullyQualified(dataHome))
        {
            dataHome = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");
        }
        var directory = Path.Combine(dataHome, "applications");
        ArcUpdatePaths.EnsureNoReparsePointAncestors(directory);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, "com.evvovel.playtesting.updater.desktop");
        if (File.Exists(target)) return;
        // Control characters such as newlines would split the line-based desktop file, so they are
        // rejected outright.
        if (verifiedExecutable.Any(char.IsControl))
        {
            throw Invalid();
        }
        // The path goes into a quoted Exec value. Backslash, double quote, backtick and dollar get
        // a backslash, and '%' is doubled because a single '%' starts a field code.
        var escapedExecutable = verifiedExecutable
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("`", "\\`", StringComparison.Ordinal)
            .Replace("$", "\\$", StringComparison.Ordinal)
            .Replace("%", "%%", StringComparison.Ordinal)
            .Replace("\\", "\\\\", StringComparison.Ordinal);
        var contents =
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            "Name=Playtesting Updater\n" +
            "Exec=\"" + escapedExecutable + "\"\n" +
            "Terminal=false\n" +
            "Categories=Game;\n" +
            "StartupNotify=true\n";
        // Writing to a unique temporary file and then moving it means the target never holds a
        // half-written entry. With overwrite false, a target created in the meantime makes Move
        // throw.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, contents, new System.Text.UTF8Encoding(false));
            File.SetUnixFileMode(
                temporary,
                ReadMode);
            File.Move(temporary, target, false);
        }
        finally
        {
            // Only reached with a leftover temporary file when writing, chmod or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Recurses into subfolders and throws on any reparse point, so links are neither followed nor
    /// counted as files.
    /// </summary>
    private static IEnumerable<string> EnumerateRegularFiles(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw Invalid("self_update_package_invalid");
            if ((attributes & FileAttributes.Directory) != 0)
            {
                foreach (var file in EnumerateRegularFiles(entry)) yield return file;
            }
            else
            {
                yield return entry;
            }
        }
    }

    private static async Task<string> RunCodeSignAsync(
        IReadOnlyList<string> arguments,
        CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The caller's token and a 15-second limit both cancel the codesign run.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var start = new ProcessStartInfo("/usr/bin/codesign")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ??
            throw Invalid("self_update_package_invalid");
        try
        {
            // Both pipes are drained concurrently before waiting, so a full stdout or stderr
            // buffer cannot stall the child.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // stdout and stderr are joined because the display output is searched in both.
            var combined = await output + "\n" + await error;
            if (process.ExitCode != 0)
            {
                throw Invalid("self_update_codesign_failed");
            }
            return combined;
        }
        finally
        {
            // On timeout, cancellation or a thrown read, the codesign process tree is killed so it
            // does not outlive the call.
            if (!process.HasExited) process.Kill(true);
        }
    }

    /// <summary>
    /// Each failure shares one German user message; only the code distinguishes them.
    /// </summary>
    private static PlaytestingLauncherException Invalid(
        string code = "self_update_package_invalid")
    {
        return new PlaytestingLauncherException(
            code,
            "Das Programmupdate konnte nicht sicher geprüft werden.");
    }

    private sealed record PackageFile(
        string Path,
        ZipArchiveEntry Entry,
        bool Executable);
}
