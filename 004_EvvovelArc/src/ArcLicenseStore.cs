/*
 * Saves signed license containers as JSON files and reads them back. A save serializes the
 * container, writes the bytes to a uniquely named temporary file in the target directory, forces
 * them to disk, narrows Unix permissions, then renames the file over the target. A load rejects
 * files outside the size bound before parsing them. Directory loading reads only `current.arclic`
 * when it exists. Otherwise it reads every `*.arclic` file, newest first, and silently skips any
 * that fail.
 */
using System.Text;
using System.Text.Json;

namespace Evvovel.Arc;

/// <summary>Atomic private storage for ARC signed-license containers.</summary>
public static class ArcLicenseStore
{
    /// <summary>Maximum accepted license container size.</summary>
    public const int MaxContainerBytes = 512 * 1024;

    /// <summary>Stores one license container at a specific path, overwriting only valid replacement data.</summary>
    public static async Task SaveAsync(string path, ArcLicenseContainer license, CancellationToken cancellationToken = default)
    {
        // `Path.GetDirectoryName` returns null only for a root path, so the `"."` fallback covers
        // that case.
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? ".");
        var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
        // The bytes are UTF-8 without a byte-order mark, with a trailing newline. They reach
        // `fullPath` only through the temporary-file rename, so an existing file is replaced only
        // after the new content is completely written.
        await WritePrivateFileAtomicAsync(
            fullPath,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(json + Environment.NewLine),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>SDK-managed storage: one canonical current license per product directory.</summary>
    public static async Task<string> SaveToDirectoryAsync(string directory, ArcLicenseContainer license, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        // Each directory save overwrites this one fixed name. `LoadDirectoryAsync` reads only this
        // file when it exists.
        var path = Path.Combine(directory, "current.arclic");
        await SaveAsync(path, license, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>Loads one container after enforcing the public size bound.</summary>
    public static async Task<ArcLicenseContainer> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        // A missing, empty or larger-than-524288-byte file throws `InvalidDataException` before
        // any text is read. `LoadDirectoryAsync` catches this and skips the file.
        if (!info.Exists || info.Length <= 0 || info.Length > MaxContainerBytes)
            throw new InvalidDataException("ARC_ERR_LICENSE_FILE_SIZE_INVALID");
        var json = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        // Property names match case-insensitively. A JSON literal `null` deserializes to null,
        // which becomes `InvalidOperationException`.
        return JsonSerializer.Deserialize<ArcLicenseContainer>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Invalid ARC license file.");
    }

    /// <summary>Loads licenses from an SDK-managed directory. Invalid files are ignored.</summary>
    public static async Task<IReadOnlyList<ArcLicenseContainer>> LoadDirectoryAsync(string directory, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directory)) return [];
        var current = Path.Combine(directory, "current.arclic");
        // If `current.arclic` exists, every other `.arclic` file is ignored. Otherwise files are
        // ordered by last write time, newest first, with ties broken by ordinal path: two files
        // with equal times load as `a.arclic`, then `b.arclic`.
        var ordered = File.Exists(current)
            ? new[] { current }
            : Directory.EnumerateFiles(directory, "*.arclic")
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .ThenBy(path => path, StringComparer.Ordinal)
                .ToArray();
        var licenses = new List<ArcLicenseContainer>();
        foreach (var path in ordered)
        {
            // Only the listed exception types are swallowed. Cancellation and any other exception
            // still propagate to the caller.
            try { licenses.Add(await LoadAsync(path, cancellationToken).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // Corrupt or oversized local files are hidden from status paths; explicit load APIs diagnose them.
            }
        }
        return licenses;
    }

    private static string SafeFileSegment(string value)
    {
        var builder = new StringBuilder();
        foreach (var character in value)
            builder.Append(char.IsLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '-');
        return builder.Length == 0 ? "license" : builder.ToString();
    }

    private static async Task WritePrivateFileAtomicAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path) ?? ".";
        // The temporary file sits in the same directory, so the later move is a rename on one
        // volume. The GUID avoids collisions between concurrent saves. The `.tmp` ending keeps it
        // out of the `*.arclic` enumeration.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // `CreateNew` throws if the temporary name already exists, and `FileShare.None` blocks
            // other handles while the bytes are written.
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // `Flush(true)` asks the OS to push the data to storage before the rename makes
                // the file visible under its real name.
                stream.Flush(flushToDisk: true);
            }
            // Permissions are narrowed on the temporary file before the move, and again on the
            // final path after it.
            SetPrivateFilePermissions(temporary);
            File.Move(temporary, path, overwrite: true);
            SetPrivateFilePermissions(path);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only deletes
            // leftovers from a failed write. Errors during that delete are ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { /* best-effort cleanup only */ }
        }
    }

    private static void SetPrivateFilePermissions(string path)
    {
        // On Windows the file's permissions are left unchanged. Elsewhere, a failure to set
        // owner-only read/write is swallowed so the save still completes.
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or IOException)
        {
            // Hardened hosts may restrict native permission changes.
        }
    }
}
