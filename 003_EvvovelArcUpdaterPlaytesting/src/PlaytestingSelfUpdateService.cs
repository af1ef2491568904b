using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// Finds, downloads and unpacks a newer version of the updater itself, and remembers which one
/// has been activated. Everything lives in a "self-update" folder beside the handshake folder:
/// downloads/ holds the verified archives, versions/ the unpacked payloads, activated.json the
/// release that the next plain start hands off to.
/// </summary>
public sealed class PlaytestingSelfUpdateService : IDisposable
{
    private const string ActivationSchema = "evvovel.playtesting.self-update-activation/1";
    private const int MaxActivationBytes = 64 * 1024;
    private readonly PlaytestingUpdaterConfiguration configuration;
    private readonly TimeProvider clock;
    private readonly bool disposeClient;
    private PlaytestingLauncherClient? client;

    /// <summary>
    /// A null client is opened on the configured server when first needed and is always disposed
    /// with the service; disposeClient says whether a client handed in is disposed too. A null
    /// clock is the system clock (it only stamps the activation record).
    /// </summary>
    public PlaytestingSelfUpdateService(
        PlaytestingUpdaterConfiguration configuration,
        PlaytestingLauncherClient? client,
        TimeProvider? clock,
        bool disposeClient)
    {
        this.configuration = configuration;
        this.client = client;
        this.clock = clock ?? TimeProvider.System;
        this.disposeClient = disposeClient || client is null;
    }

    /// <summary>
    /// The folder that holds the handshake folder, taken from the configuration that names both, so
    /// the two cannot drift apart. The handshake folder is a full path below the state folder.
    /// </summary>
    private string Root => Path.GetDirectoryName(configuration.SelfUpdateHandshakeDirectory)!;

    private string ActivationPath => Path.Combine(Root, "activated.json");

    public async Task<PlaytestingSelfUpdateCandidate?> PrepareAsync(
        string currentVersion,
        IProgress<PlaytestingSelfUpdateProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new(PlaytestingSelfUpdateProgressKind.Checking));
        // Only archive platforms unpack a payload that this service can start; the Windows
        // installer build is not handled here, so Windows keeps its installed version.
        if (!PlaytestingDesktopPlatform.IsArchive(configuration.Platform)) return null;
        client ??= new PlaytestingLauncherClient(configuration.BaseUrl);
        var release = await client.SelfUpdateReleaseAsync(configuration.Platform, cancellationToken);
        // No release, or none newer than this build: nothing to install.
        if (release is null || !IsNewer(release.Version, currentVersion)) return null;
        var candidate = Locate(release);
        EnsurePrivateDirectory(Path.GetDirectoryName(candidate.ArchivePath)!);
        EnsurePrivateDirectory(Path.GetDirectoryName(candidate.PayloadRoot)!);
        // An archive kept from an earlier run is used again only if it still matches the release.
        if (!await MatchesAsync(release, candidate.ArchivePath, cancellationToken))
        {
            await DownloadAsync(release, candidate.ArchivePath, progress, cancellationToken);
        }
        progress?.Report(new(PlaytestingSelfUpdateProgressKind.Verifying, release.SizeBytes, release.SizeBytes));
        await PlaytestingDesktopPackage.ExtractAsync(release, candidate.ArchivePath, candidate.PayloadRoot, cancellationToken);
        return candidate;
    }

    /// <summary>
    /// Called only after the candidate has acknowledged its window, so a build that cannot start
    /// is never recorded. The tree is verified once more right before it is recorded.
    /// </summary>
    public async Task ActivateAsync(PlaytestingSelfUpdateCandidate candidate, CancellationToken cancellationToken = default)
    {
        var expected = Locate(candidate.Release);
        await PlaytestingDesktopPackage.VerifyTreeAsync(expected.Release, expected.ArchivePath, expected.PayloadRoot, cancellationToken);
        EnsurePrivateDirectory(Root);
        var stored = new StoredActivation
        {
            Release = candidate.Release,
            ActivatedAt = clock.GetUtcNow(),
        };
        // Written beside the target and moved over it, so a reader never sees half a record.
        var temporary = Path.Combine(Root, ".activated." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(stored, JsonOptions) + "\n",
                new UTF8Encoding(false), cancellationToken);
            SetPrivate(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temporary, ActivationPath, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// The activated candidate, if it is newer than the running build, belongs to this platform
    /// and its unpacked tree still matches its archive. A record that no longer verifies is
    /// rejected here, so the next start does not try it again.
    /// </summary>
    public async Task<PlaytestingSelfUpdateCandidate?> LoadActivatedCandidateAsync(
        string executingVersion,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(ActivationPath)) return null;
        StoredActivation? stored;
        try
        {
            var bytes = await File.ReadAllBytesAsync(ActivationPath, cancellationToken);
            stored = bytes.Length > MaxActivationBytes ? null : JsonSerializer.Deserialize<StoredActivation>(bytes, JsonOptions);
        }
        catch (JsonException)
        {
            stored = null;
        }
        if (stored?.Schema != ActivationSchema || stored.Release is null)
        {
            File.Delete(ActivationPath);
            return null;
        }
        var release = stored.Release;
        if (release.Platform != configuration.Platform || !IsNewer(release.Version, executingVersion)) return null;
        PlaytestingSelfUpdateCandidate candidate;
        try
        {
            candidate = Locate(release);
            await PlaytestingDesktopPackage.VerifyTreeAsync(release, candidate.ArchivePath, candidate.PayloadRoot, cancellationToken);
        }
        catch (Exception exception) when (exception is PlaytestingLauncherException or ArcUpdateException
            or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            PlaytestingDiagnostics.Record(configuration, "self-update-load",
                exception is PlaytestingLauncherException launcher ? launcher.Code : exception.GetType().Name);
            File.Delete(ActivationPath);
            return null;
        }
        return candidate;
    }

    /// <summary>
    /// Drops the activation record if it names this candidate, and removes the candidate's
    /// payload and archive so they are fetched fresh if the release is offered again.
    /// </summary>
    public async Task RejectActivatedCandidateAsync(
        PlaytestingSelfUpdateCandidate candidate,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(ActivationPath))
        {
            StoredActivation? stored = null;
            try
            {
                stored = JsonSerializer.Deserialize<StoredActivation>(
                    await File.ReadAllBytesAsync(ActivationPath, cancellationToken), JsonOptions);
            }
            catch (JsonException)
            {
            }
            if (stored?.Release is null || stored.Release.Version == candidate.Release.Version)
            {
                File.Delete(ActivationPath);
            }
        }
        var located = Locate(candidate.Release);
        if (Directory.Exists(located.PayloadRoot)) Directory.Delete(located.PayloadRoot, true);
        if (File.Exists(located.ArchivePath)) File.Delete(located.ArchivePath);
    }

    public void Dispose()
    {
        if (disposeClient) client?.Dispose();
    }

    /// <summary>
    /// Versions compare as System.Version (two to four numbers); anything else never counts as
    /// newer, so an odd version string cannot win a comparison.
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var offered) &&
        Version.TryParse(current, out var running) &&
        offered > running;

    /// <summary>Two to four numbers of at most nine digits each, as a release names its version.</summary>
    internal static bool IsReleaseVersion(string version) =>
        Regex.IsMatch(version, @"^[0-9]{1,9}(\.[0-9]{1,9}){1,3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Paths come from the release's own version and platform, so the release must name this
    /// platform and its package entry point before any of them is built.
    /// </summary>
    private PlaytestingSelfUpdateCandidate Locate(PlaytestingSelfUpdateRelease release)
    {
        if (release.Platform != configuration.Platform ||
            !IsReleaseVersion(release.Version ?? "") ||
            !PlaytestingDesktopPlatform.IsArchive(release.Platform) ||
            release.EntryPoint != PlaytestingDesktopPlatform.PackageEntryPoint(release.Platform))
        {
            throw Invalid("self_update_release_invalid");
        }
        var name = release.Version + "-" + release.Platform;
        var payloadRoot = Path.Combine(Root, "versions", name);
        return new PlaytestingSelfUpdateCandidate(
            release,
            Path.Combine(Root, "downloads", name + ".zip"),
            payloadRoot,
            Path.Combine(payloadRoot, release.EntryPoint.Replace('/', Path.DirectorySeparatorChar)));
    }

    private async Task DownloadAsync(
        PlaytestingSelfUpdateRelease release,
        string archivePath,
        IProgress<PlaytestingSelfUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new(PlaytestingSelfUpdateProgressKind.Downloading, 0, release.SizeBytes));
        var partial = archivePath + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, true))
            {
                SetPrivate(partial, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                await client!.DownloadAsync(new Uri(release.DownloadUrl, UriKind.RelativeOrAbsolute), output,
                    new InlineProgress(completed =>
                    {
                        // A download that runs past the announced size is cut off at once rather
                        // than written to the end and refused afterwards.
                        if (completed > release.SizeBytes) throw Invalid("self_update_package_invalid");
                        progress?.Report(new(PlaytestingSelfUpdateProgressKind.Downloading, completed, release.SizeBytes));
                    }),
                    cancellationToken);
            }
            // Size first, then SHA-256: a wrong archive never takes the archive's place.
            await PlaytestingDesktopPackage.VerifyArchiveAsync(release, partial, cancellationToken);
            File.Move(partial, archivePath, true);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    private static async Task<bool> MatchesAsync(
        PlaytestingSelfUpdateRelease release, string archivePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(archivePath)) return false;
        try
        {
            await PlaytestingDesktopPackage.VerifyArchiveAsync(release, archivePath, cancellationToken);
            return true;
        }
        catch (PlaytestingLauncherException)
        {
            File.Delete(archivePath);
            return false;
        }
    }

    private static void EnsurePrivateDirectory(string directory)
    {
        ArcUpdatePaths.EnsureNoReparsePointAncestors(directory);
        Directory.CreateDirectory(directory);
        SetPrivate(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void SetPrivate(string path, UnixFileMode mode)
    {
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, mode);
    }

    private static PlaytestingLauncherException Invalid(string code) =>
        new(code, "Das Programmupdate konnte nicht sicher geprüft werden.");

    /// <summary>
    /// Reports on the downloading thread itself; Progress&lt;T&gt; would post every chunk to the
    /// caller's context and the bytes could arrive out of order.
    /// </summary>
    private sealed class InlineProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }

    private sealed class StoredActivation
    {
        [JsonPropertyName("schema")]
        public string Schema { get; init; } = ActivationSchema;
        [JsonPropertyName("release")]
        public PlaytestingSelfUpdateRelease? Release { get; init; }
        [JsonPropertyName("activated_at")]
        public DateTimeOffset ActivatedAt { get; init; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
