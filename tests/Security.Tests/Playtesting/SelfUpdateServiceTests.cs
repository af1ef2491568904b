/*
 * SelfUpdateRelease builds zip archives in memory with each entry's Unix mode set, and Updater
 * returns the entry point plus a library beside it. The tests publish these through
 * LauncherStandIn.PublishAsync and run PlaytestingSelfUpdateService through PrepareAsync,
 * ActivateAsync, LoadActivatedCandidateAsync and RejectActivatedCandidateAsync. A candidate is
 * handed off only to an older running version, and only while its tree still matches. A missing or
 * older release gives null, and a size or hash mismatch throws with nothing kept on disk.
 */
using System.IO.Compression;
using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

/// <summary>
/// Self-update releases served by the launcher stand-in from its data folder, built here as small
/// archives laid out as PlaytestingDesktopPlatform.PackageEntryPoint says.
/// </summary>
internal static class SelfUpdateRelease
{
    public const int Executable = 0x81ED; // regular file, 0755
    public const int Plain = 0x81A4;      // regular file, 0644

    public static byte[] Archive(params (string Path, int Mode, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen true keeps buffer usable after the archive is disposed, which writes the
        // central directory before ToArray runs.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var (path, mode, text) in entries)
            {
                var entry = zip.CreateEntry(path);
                // Zip external attributes carry the Unix mode in their upper 16 bits, so the shift
                // sets the type and permission bits that extraction reads.
                entry.ExternalAttributes = mode << 16;
                // In Create mode ZipArchive allows one open entry stream at a time, so each writer
                // is disposed before the next CreateEntry.
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The library path is the entry point's folder plus /lib/app.dll, so both files sit under the
    /// same top folder.
    /// </summary>
    public static byte[] Updater() => Archive(
        (LauncherStandIn.EntryPoint, Executable, "#!/bin/sh\n"),
        (LauncherStandIn.EntryPoint[..LauncherStandIn.EntryPoint.LastIndexOf('/')] + "/lib/app.dll", Plain, "library"));
}

public sealed class SelfUpdateServiceTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task NewerReleaseIsDownloadedVerifiedActivatedAndHandedOff()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        await standIn.PublishAsync("0.7.16", SelfUpdateRelease.Updater());
        using var service = new PlaytestingSelfUpdateService(standIn.Configuration, null, null, true);
        var kinds = new List<PlaytestingSelfUpdateProgressKind>();

        var candidate = await service.PrepareAsync("0.7.15", new InlineProgress(value => kinds.Add(value.Kind)), Ct);

        Assert.NotNull(candidate);
        Assert.Equal("0.7.16", candidate.Release.Version);
        // Distinct collapses repeated reports, so the first appearances must run checking,
        // downloading, verifying.
        Assert.Equal([PlaytestingSelfUpdateProgressKind.Checking, PlaytestingSelfUpdateProgressKind.Downloading,
            PlaytestingSelfUpdateProgressKind.Verifying], kinds.Distinct());
        Assert.True(File.Exists(candidate.ExecutablePath));
        // Prepared is not activated: a plain start keeps the installed version until the new one acknowledged.
        Assert.Null(await service.LoadActivatedCandidateAsync("0.7.15", Ct));

        await service.ActivateAsync(candidate, Ct);
        Assert.Equal(candidate.ExecutablePath, (await service.LoadActivatedCandidateAsync("0.7.15", Ct))?.ExecutablePath);
        // The activated version itself (or a newer build) does not hand off again.
        Assert.Null(await service.LoadActivatedCandidateAsync("0.7.16", Ct));

        await service.RejectActivatedCandidateAsync(candidate, Ct);
        Assert.Null(await service.LoadActivatedCandidateAsync("0.7.15", Ct));
        Assert.False(Directory.Exists(candidate.PayloadRoot));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0.7.9")]
    public async Task NoReleaseOrNoNewerReleaseIsUpToDate(string? version)
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        // The null row publishes nothing; the 0.7.9 row publishes an older build, since 9 is below
        // 15 when the last parts are compared as numbers.
        if (version is not null) await standIn.PublishAsync(version, SelfUpdateRelease.Updater());
        using var service = new PlaytestingSelfUpdateService(standIn.Configuration, null, null, true);

        Assert.Null(await service.PrepareAsync("0.7.15", null, Ct));
    }

    [Theory]
    [InlineData(1, null)]
    [InlineData(-1, null)]
    [InlineData(0, "0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task ArchiveWhoseSizeOrHashDiffersIsRefusedAndNothingKept(long sizeDelta, string? sha256)
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        // A sizeDelta of 1 or -1 makes the declared size disagree with the archive; the third row
        // keeps the size and replaces the hash.
        await standIn.PublishAsync("0.7.16", SelfUpdateRelease.Updater(), sizeDelta, sha256);
        using var service = new PlaytestingSelfUpdateService(standIn.Configuration, null, null, true);

        var refused = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => service.PrepareAsync("0.7.15", null, Ct));

        Assert.Equal("self_update_package_invalid", refused.Code);
        // The whole folder containing the handshake directory is searched, so no file may survive
        // anywhere below it.
        var root = Path.GetDirectoryName(standIn.Configuration.SelfUpdateHandshakeDirectory)!;
        Assert.Empty(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories));
        Assert.Null(await service.LoadActivatedCandidateAsync("0.7.15", Ct));
    }

    [Fact]
    public async Task ActivatedTreeThatNoLongerMatchesItsArchiveIsRejectedAtStart()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        await standIn.PublishAsync("0.7.16", SelfUpdateRelease.Updater());
        using var service = new PlaytestingSelfUpdateService(standIn.Configuration, null, null, true);
        var candidate = (await service.PrepareAsync("0.7.15", null, Ct))!;
        await service.ActivateAsync(candidate, Ct);

        // Appending to the executable makes the activated tree differ from its archive, so the
        // next start gets no candidate.
        await File.AppendAllTextAsync(candidate.ExecutablePath, "changed", Ct);

        Assert.Null(await service.LoadActivatedCandidateAsync("0.7.15", Ct));
        // Writing the original bytes back still gives null: once refused at start, the candidate
        // stays refused.
        await File.WriteAllTextAsync(candidate.ExecutablePath, "#!/bin/sh\n", Ct);
        Assert.Null(await service.LoadActivatedCandidateAsync("0.7.15", Ct));
    }

    private sealed class InlineProgress(Action<PlaytestingSelfUpdateProgress> report) : IProgress<PlaytestingSelfUpdateProgress>
    {
        public void Report(PlaytestingSelfUpdateProgress value) => report(value);
    }
}
