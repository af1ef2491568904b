/*
 * Opens a downloaded release ZIP only after checking it against a catalog and a file manifest,
 * then serves reads of its entries. OpenVerifiedAsync first checks the archive file's size and
 * SHA-256, then inspects every entry's path, type, compression ratio and total size. It then maps
 * archive paths onto manifest paths, either directly or by stripping one shared top-level folder,
 * and hashes each file against the manifest. The resulting instance owns the open file and archive
 * until Dispose, and OpenReadAsync looks entries up by manifest path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Evvovel.Arc;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>Quelle aus einem gegen Katalog und signiertes Datei-Manifest geprüften Release-ZIP.</summary>
public sealed class ArcZipUpdateSource : IArcUpdateSource, IDisposable
{
    /// <summary>
    /// Owned by this instance and closed in Dispose after the archive, because the archive is
    /// opened with leaveOpen.
    /// </summary>
    private readonly FileStream file;
    private readonly ZipArchive archive;
    /// <summary>
    /// Keyed by manifest path with case-insensitive lookup, holding only the files that passed
    /// verification and no metadata or directory entries.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ZipArchiveEntry> entries;

    /// <summary>
    /// Private so that an instance can only come out of OpenVerifiedAsync after every check has
    /// passed.
    /// </summary>
    private ArcZipUpdateSource(FileStream file, ZipArchive archive, IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        this.file = file;
        this.archive = archive;
        this.entries = entries;
    }

    public static async Task<ArcZipUpdateSource> OpenVerifiedAsync(
        string archivePath,
        ArcUpdateManifest manifest,
        long expectedArchiveSize,
        string expectedArchiveSha256,
        CancellationToken cancellationToken = default)
    {
        string full = Path.GetFullPath(archivePath);
        // A missing file or a reparse point, such as a symbolic link or junction, is rejected
        // before anything is read.
        if (!File.Exists(full) || File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new ArcUpdateException(
                "ARC_ERR_UPDATE_ARCHIVE_UNSAFE",
                "Das heruntergeladene ZIP ist nicht sicher verfügbar.");
        }

        FileInfo info = new(full);
        // A size of zero or less never matches, and the expected hash must be exactly 64 lowercase
        // hex digits.
        if (expectedArchiveSize <= 0
            || info.Length != expectedArchiveSize
            || !ValidSha256(expectedArchiveSha256))
        {
            throw new ArcUpdateException(
                "ARC_ERR_UPDATE_ARCHIVE_MISMATCH",
                "Größe oder Vertrag des heruntergeladenen ZIPs ist ungültig.");
        }

        // The first pass streams the whole file once for hashing, and a second random-access
        // handle is opened afterwards for the ZIP reader.
        await using (FileStream input = new(
            full, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            byte[] actual = await SHA256.HashDataAsync(input, cancellationToken);
            // The computed digest is lowercased to match the format ValidSha256 demands, and the
            // comparison also ignores case.
            if (!Convert.ToHexString(actual).ToLowerInvariant()
                    .Equals(expectedArchiveSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArcUpdateException(
                    "ARC_ERR_UPDATE_ARCHIVE_MISMATCH",
                    "Das heruntergeladene ZIP stimmt nicht mit dem Katalog überein.");
            }
        }

        FileStream? file = null;
        ZipArchive? archive = null;
        try
        {
            file = new FileStream(
                full, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 81920, FileOptions.RandomAccess);
            // leaveOpen keeps the FileStream alive independently, so the finally block and Dispose
            // close both objects separately.
            archive = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true);
            int rawCount = archive.Entries.Count;
            // Accepts between 1 and 20,000 entries inclusive, counting directory entries as well.
            if (rawCount < 1 || rawCount > 20_000)
            {
                throw new ArcUpdateException(
                    "ARC_ERR_UPDATE_ARCHIVE_ENTRY_LIMIT",
                    "Das ZIP enthält eine ungültige Anzahl Dateien.");
            }
            Dictionary<string, ArcUpdateFile> expected = manifest.Files.ToDictionary(
                item => item.Path, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ZipArchiveEntry> rawEntries = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> rawCollisions = new(ArcUpdatePaths.CollisionComparer);
            HashSet<string> rawPaths = new(ArcUpdatePaths.CollisionComparer);
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every entry, directories included, must pass StrictPath and RegisterPathSpelling
                // before directories are skipped.
                string rawPath = StrictPath(entry.FullName);
                ArcUpdatePaths.RegisterPathSpelling(
                    rawCollisions, rawPath, "ARC_ERR_MANIFEST_CASE_COLLISION");
                if (entry.FullName.EndsWith('/'))
                {
                    continue;
                }
                // A path rejected by the collision comparer set or by the case-insensitive
                // dictionary counts as a collision.
                if (!rawPaths.Add(rawPath) || !rawEntries.TryAdd(rawPath, entry))
                {
                    throw new ArcUpdateException(
                        "ARC_ERR_MANIFEST_CASE_COLLISION",
                        "Das ZIP enthält kollidierende Dateipfade: " + rawPath);
                }
                // The upper 16 bits hold Unix mode bits, and 0xF000 masks the file type. 0 means
                // no type was recorded, and 0x8000 is a regular file, while links, devices and
                // similar types are refused.
                int type = entry.ExternalAttributes >> 16 & 0xF000;
                if (type is not (0 or 0x8000))
                {
                    throw new ArcUpdateException(
                        "ARC_ERR_UPDATE_ARCHIVE_SPECIAL_FILE",
                        "Das ZIP enthält eine nicht reguläre Datei: " + rawPath);
                }
                // Only entries over 1 MiB are ratio-checked. For example, 4 MiB stored in 10 KiB
                // expands about 410 times, exceeds 250 and is rejected.
                if (entry.Length < 0 || entry.CompressedLength < 0
                    || (entry.Length > 1 << 20 && entry.CompressedLength > 0
                        && entry.Length > entry.CompressedLength * 250L))
                {
                    throw new ArcUpdateException(
                        "ARC_ERR_UPDATE_ARCHIVE_COMPRESSION",
                        "Das ZIP enthält eine auffällige Datei: " + rawPath);
                }
                // checked turns an overflow into an exception, and the sum is capped at 8 GiB,
                // which is 8,589,934,592 bytes.
                total = checked(total + entry.Length);
                if (total > 8_589_934_592L)
                {
                    throw new ArcUpdateException(
                        "ARC_ERR_UPDATE_ARCHIVE_SIZE_LIMIT",
                        "Das ZIP überschreitet die zulässige entpackte Größe.");
                }
            }
            // Only these exact root-level names, compared case-sensitively, are excluded from the
            // manifest comparison.
            KeyValuePair<string, ZipArchiveEntry>[] files = rawEntries
                .Where(item => !AllowedMetadata.Contains(item.Key))
                .ToArray();
            // If the archive's file names already match the manifest paths, they are used
            // directly. Otherwise every file must sit under a single top-level folder, which is
            // stripped.
            bool exactFiles = files.Length == expected.Count
                && files.All(item => expected.ContainsKey(item.Key));
            Dictionary<string, ZipArchiveEntry> normalizedEntries =
                new(StringComparer.OrdinalIgnoreCase);
            if (exactFiles)
            {
                foreach (KeyValuePair<string, ZipArchiveEntry> item in files)
                {
                    normalizedEntries.Add(item.Key, item.Value);
                }
            }
            else
            {
                string? releasePrefix = null;
                foreach (KeyValuePair<string, ZipArchiveEntry> item in files)
                {
                    int slash = item.Key.IndexOf('/');
                    // This rejects a file at the root (no slash), and a key whose only slash is
                    // its last character.
                    if (slash <= 0 || slash >= item.Key.Length - 1)
                    {
                        throw new ArcUpdateException(
                            "ARC_ERR_UPDATE_ARCHIVE_INVENTORY",
                            "Das ZIP weicht vom signierten Datei-Manifest ab: " + item.Key);
                    }
                    // For example, "Game-1.2/bin/app.exe" gives the prefix "Game-1.2/" and the
                    // normalized path "bin/app.exe". Every other file must share the exact same
                    // prefix.
                    string prefix = item.Key[..(slash + 1)];
                    releasePrefix ??= prefix;
                    if (!string.Equals(releasePrefix, prefix, StringComparison.Ordinal))
                    {
                        throw new ArcUpdateException(
                            "ARC_ERR_UPDATE_ARCHIVE_INVENTORY",
                            "Das ZIP enthält keine eindeutig normalisierbare Release-Struktur.");
                    }
                    string normalized = StrictPath(item.Key[prefix.Length..]);
                    if (!normalizedEntries.TryAdd(normalized, item.Value))
                    {
                        throw new ArcUpdateException(
                            "ARC_ERR_MANIFEST_CASE_COLLISION",
                            "Das ZIP enthält kollidierende Dateipfade: " + normalized);
                    }
                }
            }
            // The dictionaries ignore case, but this set comparison is ordinal, so the archive
            // paths must match the manifest's exact spelling.
            if (normalizedEntries.Count != expected.Count
                || !normalizedEntries.Keys.ToHashSet(StringComparer.Ordinal)
                    .SetEquals(manifest.Files.Select(item => item.Path)))
            {
                throw new ArcUpdateException(
                    "ARC_ERR_UPDATE_ARCHIVE_INVENTORY",
                    "Das ZIP enthält nicht exakt die signierte Dateiinventur.");
            }
            foreach (ArcUpdateFile target in manifest.Files)
            {
                // The declared uncompressed length must equal the manifest size before any data is
                // decompressed for hashing.
                if (!normalizedEntries.TryGetValue(target.Path, out ZipArchiveEntry? entry)
                    || target.Size != entry.Length)
                {
                    throw new ArcUpdateException(
                        "ARC_ERR_UPDATE_ARCHIVE_INVENTORY",
                        "Im ZIP fehlt eine signierte Datei: " + target.Path);
                }
                // Opening the entry decompresses it, so the hash covers the extracted content
                // rather than the stored bytes.
                await using Stream content = entry.Open();
                byte[] hash = await SHA256.HashDataAsync(content, cancellationToken);
                if (!Convert.ToHexString(hash).ToLowerInvariant()
                        .Equals(target.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArcUpdateException(
                        "ARC_ERR_FILE_HASH_MISMATCH",
                        "Das ZIP weicht vom signierten Datei-Manifest ab: " + target.Path);
                }
            }
            ArcZipUpdateSource source = new(file, archive, normalizedEntries);
            // Clearing the locals hands ownership to the new instance, so the finally block no
            // longer disposes the archive and file.
            file = null;
            archive = null;
            return source;
        }
        catch (InvalidDataException invalid)
        {
            // Only malformed-archive errors are translated. Update errors, cancellation and I/O
            // errors propagate unchanged, and the finally block still closes the handles.
            throw new ArcUpdateException(
                "ARC_ERR_UPDATE_ARCHIVE_INVALID",
                "Das heruntergeladene ZIP ist beschädigt oder nicht unterstützt.", invalid);
        }
        finally
        {
            archive?.Dispose();
            file?.Dispose();
        }
    }

    public ValueTask<Stream> OpenReadAsync(
        ArcUpdateFile file,
        CancellationToken cancellationToken = default)
    {
        // Only the dictionary lookup can fail here, and the entry stream is opened synchronously
        // and wrapped in a completed ValueTask. The caller owns the returned stream.
        cancellationToken.ThrowIfCancellationRequested();
        if (!entries.TryGetValue(file.Path, out ZipArchiveEntry? entry))
        {
            throw new ArcUpdateException(
                "ARC_ERR_UPDATE_SOURCE_MISSING",
                "Datei fehlt im geprüften ZIP: " + file.Path);
        }
        return ValueTask.FromResult(entry.Open());
    }

    public void Dispose()
    {
        // The archive goes first because it reads through the file stream it was given.
        archive.Dispose();
        file.Dispose();
    }

    private static string StrictPath(string value)
    {
        // Rejects empty or whitespace-only paths, backslashes, absolute paths, NUL characters and
        // paths longer than 1024 characters.
        if (string.IsNullOrWhiteSpace(value)
            || value.Contains('\\')
            || value.StartsWith('/')
            || value.Contains('\0')
            || value.Length > 1024)
        {
            throw new ArcUpdateException(
                "ARC_ERR_UPDATE_ARCHIVE_PATH",
                "Das ZIP enthält einen unsicheren Dateipfad.");
        }
        // Trailing slashes of directory entries are removed. Any spelling that NormalizeRelative
        // would rewrite is refused instead of being silently corrected.
        string trimmed = value.TrimEnd('/');
        string normalized = ArcUpdatePaths.NormalizeRelative(trimmed, allowCurrentDirectory: false);
        if (!normalized.Equals(trimmed, StringComparison.Ordinal))
        {
            throw new ArcUpdateException(
                "ARC_ERR_UPDATE_ARCHIVE_PATH",
                "Das ZIP enthält einen nicht exakt übernehmbaren Dateipfad.");
        }
        return normalized;
    }

    private static bool ValidSha256(string value) =>
        Regex.IsMatch(value ?? "", "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

    private static readonly HashSet<string> AllowedMetadata = new(StringComparer.Ordinal)
    {
        "arc-release-proof.json",
        "arc-updater-manifest.arcman",
    };
}
