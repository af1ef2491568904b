/*
 * Checks PlaytestingDesktopPackage.ExtractAsync and VerifyTreeAsync on small archives from
 * SelfUpdateRelease.Archive. WriteAsync stores the bytes as updater.zip and builds a release
 * record whose size and SHA-256 match them, so a refusal here comes from the package layout or
 * modes. A refused archive must leave nothing but updater.zip in the temp root. An extracted tree
 * is checked again against its archive for modes and for extra files.
 */
using System.Security.Cryptography;
using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

/// <summary>The package rules PrepareAsync and every later hand-off rest on.</summary>
public sealed class SelfUpdatePackageTests : IDisposable
{
    private const int Link = 0xA1FF;
    /// <summary>
    /// Folder is the entry point's top directory; the rows show that an entry outside it is
    /// refused.
    /// </summary>
    private static readonly string Folder = LauncherStandIn.EntryPoint.Split('/')[0];
    private readonly string root = Directory.CreateTempSubdirectory("self-update-package-").FullName;
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Rows: an entry outside Folder, a dot-dot escape, an entry whose mode is Link, one differing
    /// from lib/app.dll only in case, and an archive lacking the entry point.
    /// </summary>
    [Theory]
    [InlineData("outside/app.dll", SelfUpdateRelease.Plain)]
    [InlineData("{0}/../escape.dll", SelfUpdateRelease.Plain)]
    [InlineData("{0}/link", Link)]
    [InlineData("{0}/LIB/APP.DLL", SelfUpdateRelease.Plain)]
    [InlineData("", 0)]
    public async Task ArchiveOutsideThePackageRulesIsNeverUnpacked(string extra, int mode)
    {
        // Each row starts from one valid library entry and adds a single offending entry, plus the
        // entry point, so that entry alone causes the refusal.
        var entries = new List<(string, int, string)> { (Folder + "/lib/app.dll", SelfUpdateRelease.Plain, "library") };
        // An empty extra leaves the entry point out of the archive.
        entries.Add(extra.Length == 0 ? (Folder + "/other", SelfUpdateRelease.Plain, "x") : (string.Format(extra, Folder), mode, "x"));
        if (extra.Length > 0) entries.Add((LauncherStandIn.EntryPoint, SelfUpdateRelease.Executable, "#!/bin/sh\n"));
        var (release, archive) = await WriteAsync(SelfUpdateRelease.Archive([.. entries]));

        var refused = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            PlaytestingDesktopPackage.ExtractAsync(release, archive, Path.Combine(root, "payload"), Ct));

        Assert.Equal("self_update_package_invalid", refused.Code);
        // Only updater.zip may remain in root; the payload folder must not exist after a refusal.
        Assert.Single(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public async Task UnpackedFilesGetExactModesAndTheTreeMustKeepThem()
    {
        // The entry point is stored with the Plain mode, yet the assertions below expect it to
        // come out executable.
        var (release, archive) = await WriteAsync(SelfUpdateRelease.Archive(
            (LauncherStandIn.EntryPoint, SelfUpdateRelease.Plain, "#!/bin/sh\n"),
            (Folder + "/tool", 0x81C0, "tool"),
            (Folder + "/app.dll", 0x81FF, "library")));
        var payload = Path.Combine(root, "payload");

        await PlaytestingDesktopPackage.ExtractAsync(release, archive, payload, Ct);

        const UnixFileMode read = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        const UnixFileMode execute = read | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        // The entry point is executable whatever the archive says; any execute bit gives 0755;
        // everything else 0644, never the archive's write bits for others.
        Assert.Equal(execute, File.GetUnixFileMode(Path.Combine(payload, LauncherStandIn.EntryPoint)));
        Assert.Equal(execute, File.GetUnixFileMode(Path.Combine(payload, Folder, "tool")));
        Assert.Equal(execute, File.GetUnixFileMode(Path.Combine(payload, Folder, "app.dll")));
        // Removing tool's execute bits after extraction must make VerifyTreeAsync fail on
        // permissions.
        File.SetUnixFileMode(Path.Combine(payload, Folder, "tool"), read);
        var changed = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            PlaytestingDesktopPackage.VerifyTreeAsync(release, archive, payload, Ct));
        Assert.Equal("self_update_package_permissions_invalid", changed.Code);

        File.SetUnixFileMode(Path.Combine(payload, Folder, "tool"), execute);
        // With the modes restored, a single file that is not in the archive is enough for a
        // contents mismatch.
        await File.WriteAllTextAsync(Path.Combine(payload, Folder, "added.dll"), "extra", Ct);
        var extra = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            PlaytestingDesktopPackage.VerifyTreeAsync(release, archive, payload, Ct));
        Assert.Equal("self_update_package_contents_mismatch", extra.Code);
    }

    private async Task<(PlaytestingSelfUpdateRelease, string)> WriteAsync(byte[] bytes)
    {
        var archive = Path.Combine(root, "updater.zip");
        await File.WriteAllBytesAsync(archive, bytes, Ct);
        // Size and hash come from the same bytes written to disk, so the record matches the
        // archive.
        return (new PlaytestingSelfUpdateRelease
        {
            Version = "0.7.16",
            Platform = PlaytestingDesktopPlatform.Current,
            SizeBytes = bytes.Length,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            EntryPoint = LauncherStandIn.EntryPoint,
        }, archive);
    }
}
