/*
 * Loads 32-byte content keys from JSON key files in one directory into an in-memory store, and
 * writes key bundles back to disk. Directory loading reads every .arckeys bundle, and also
 * .arcpackkey single-key files in development mode, and passes each key to Add, which replaces any
 * earlier key with the same package, content and key id. A bundle entry can hold its key directly,
 * in a plain wrapped form, or AES-GCM wrapped under a key derived by PBKDF2 from an offline code;
 * that last form is unwrapped only when a non-blank code is given. Saving serializes a bundle and
 * writes it to a temporary file that is then renamed over the target, with owner-only permissions
 * on non-Windows systems.
 */
using System.Net.Http.Json;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using NSec.Cryptography;

namespace Evvovel.Arc;

public sealed record ArcPublicContentKey(
    string Product,
    string Channel,
    string PackageId,
    string ContentId,
    string KeyId,
    string Alg,
    byte[] Key,
    string AccessMode = "public_offline")
{
    /// <summary>
    /// Product, Channel and AccessMode are dropped; only the fields the store matches on and
    /// decrypts with are carried over.
    /// </summary>
    internal ArcContentKey ToContentKey() => new(PackageId, ContentId, KeyId, Alg, Key);
}

/// <summary>
/// Holds content keys in memory. A key is looked up and replaced by package, content and key id
/// together.
/// </summary>
public sealed class ArcContentKeyStore
{
    /// <summary>
    /// Searched linearly; Add keeps at most one entry per package, content and key id triple.
    /// </summary>
    private readonly List<ArcContentKey> keys = [];
    /// <summary>
    /// Returns the list itself behind a read-only interface, so keys added later also show up
    /// through a reference taken earlier.
    /// </summary>
    public IReadOnlyList<ArcContentKey> Keys => keys;

    public void Add(ArcContentKey key)
    {
        // Only the length is checked here; Alg is stored as given. When this throws during
        // directory loading, keys already added from the same bundle stay, and the rest of that
        // bundle is skipped.
        if (key.Key.Length != 32) throw new InvalidOperationException("ARC content keys must be 32 bytes.");
        // The last key added for a package, content and key id wins. Across files, the winner
        // depends on the order the directory lists them in.
        keys.RemoveAll(existing => string.Equals(existing.PackageId, key.PackageId, StringComparison.Ordinal) &&
                                   string.Equals(existing.ContentId, key.ContentId, StringComparison.Ordinal) &&
                                   string.Equals(existing.KeyId, key.KeyId, StringComparison.Ordinal));
        keys.Add(key);
    }

    /// <summary>
    /// Case-sensitive ordinal match on all three ids; returns null when nothing matches. Because
    /// Add removes duplicates, at most one key can match.
    /// </summary>
    public ArcContentKey? Find(string packageId, string contentId, string keyId)
        => keys.FirstOrDefault(key => string.Equals(key.PackageId, packageId, StringComparison.Ordinal) &&
                                      string.Equals(key.ContentId, contentId, StringComparison.Ordinal) &&
                                      string.Equals(key.KeyId, keyId, StringComparison.Ordinal));

    /// <summary>
    /// These overloads read only .arckeys bundles; any .arcpackkey files in the directory are
    /// ignored.
    /// </summary>
    public static async Task<ArcContentKeyStore> LoadDirectoryAsync(string directory, CancellationToken cancellationToken = default)
        => await LoadDirectoryAsync(directory, offlineCode: null, includePackageKeys: false, cancellationToken);

    public static async Task<ArcContentKeyStore> LoadDirectoryAsync(string directory, string? offlineCode, CancellationToken cancellationToken = default)
        => await LoadDirectoryAsync(directory, offlineCode, includePackageKeys: false, cancellationToken);

    /// <summary>
    /// Development loading also reads .arcpackkey files, each holding one key given directly.
    /// </summary>
    public static async Task<ArcContentKeyStore> LoadDevelopmentDirectoryAsync(string directory, CancellationToken cancellationToken = default)
        => await LoadDirectoryAsync(directory, offlineCode: null, includePackageKeys: true, cancellationToken);

    public static async Task<ArcContentKeyStore> LoadDevelopmentDirectoryAsync(string directory, string? offlineCode, CancellationToken cancellationToken = default)
        => await LoadDirectoryAsync(directory, offlineCode, includePackageKeys: true, cancellationToken);

    private static async Task<ArcContentKeyStore> LoadDirectoryAsync(string directory, string? offlineCode, bool includePackageKeys, CancellationToken cancellationToken)
    {
        var store = new ArcContentKeyStore();
        // A missing directory yields an empty store rather than an error.
        if (!Directory.Exists(directory)) return store;
        // Only the top level is searched, and files are taken in whatever order the file system
        // returns them.
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            var extension = Path.GetExtension(file);
            try
            {
                // The extension match ignores case, so ".ARCKEYS" is read too; files with any
                // other extension are skipped.
                if (includePackageKeys && string.Equals(extension, ".arcpackkey", StringComparison.OrdinalIgnoreCase))
                    store.Add(await LoadPackageKeyAsync(file, cancellationToken));
                else if (string.Equals(extension, ".arckeys", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var key in await LoadBundleAsync(file, offlineCode, cancellationToken))
                        store.Add(key);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException or CryptographicException or KeyNotFoundException)
            {
                // Key files are discovered opportunistically; one malformed or unreadable file should not
                // prevent other licenses or local development keys from being considered.
            }
        }
        return store;
    }

    public static async Task SaveBundleAsync(string path, ArcContentKeyBundle bundle, CancellationToken cancellationToken = default)
    {
        // Resolving to a full path makes GetDirectoryName return the containing folder even when
        // the caller passes a bare file name.
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full) ?? ".");
        var json = JsonSerializer.Serialize(bundle, ArcJsonStore.Indented);
        // Written as UTF-8 without a byte order mark, followed by one newline.
        await WritePrivateFileAtomicAsync(full, new UTF8Encoding(false).GetBytes(json + Environment.NewLine), cancellationToken);
    }

    public static async Task<IReadOnlyList<string>> SaveBundlesToDirectoryAsync(string directory, IEnumerable<ArcContentKeyBundle> bundles, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var paths = new List<string>();
        var index = 0;
        foreach (var bundle in bundles)
        {
            // Example: LicenseId "lic/1", an empty ActivationId and the first bundle give
            // "lic-1_content_00.arckeys". The index keeps names distinct when bundles share both
            // ids; from the 101st bundle on it has three digits.
            var path = Path.Combine(directory, $"{SafeFileSegment(bundle.LicenseId)}_{SafeFileSegment(bundle.ActivationId)}_{index:00}.arckeys");
            await SaveBundleAsync(path, bundle, cancellationToken);
            paths.Add(path);
            index++;
        }
        return paths;
    }

    private static async Task WritePrivateFileAtomicAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path) ?? ".";
        // The temporary file sits in the target's own directory, so the later move is a rename
        // within one volume; the GUID keeps concurrent writers from colliding.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails rather than reuse an existing file, and FileShare.None keeps other
            // openers out while writing.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(content, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) also asks the operating system to write its buffers to the disk,
                // beyond the stream's own flush.
                stream.Flush(true);
            }
            // The mode is set before the move so the file never appears at the final path with
            // wider permissions, and set again afterwards on the final path.
            SetPrivateFilePermissions(temporary);
            File.Move(temporary, path, overwrite: true);
            SetPrivateFilePermissions(path);
        }
        finally
        {
            // The temporary file only remains if the move did not happen; errors here are
            // swallowed so they cannot replace the exception that caused the failure.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    private static void SetPrivateFilePermissions(string path)
    {
        // Windows permissions are left as the file system assigns them.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or IOException)
        {
            // Filesystem may not support POSIX modes (for example FAT mounts). The write already flushed.
        }
    }

    /// <summary>
    /// The schema must match exactly. Neither the key length nor Alg is checked here; Add checks
    /// the length when the key enters a store.
    /// </summary>
    public static async Task<ArcContentKey> LoadPackageKeyAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        var value = await JsonSerializer.DeserializeAsync<PackageKeyFile>(stream, ArcJsonStore.Options, cancellationToken)
                    ?? throw new InvalidOperationException("Invalid ARC package key file.");
        if (!string.Equals(value.Schema, "evvovel.arc.package-key/1", StringComparison.Ordinal)) throw new InvalidOperationException("Unsupported ARC package key schema.");
        return new ArcContentKey(value.PackageId, value.ContentId, value.KeyId, value.Alg, Base64Url.Decode(value.KeyB64));
    }

    public static async Task<IReadOnlyList<ArcContentKey>> LoadBundleAsync(string path, CancellationToken cancellationToken = default)
        => await LoadBundleAsync(path, offlineCode: null, cancellationToken);

    public static async Task<IReadOnlyList<ArcContentKey>> LoadBundleAsync(string path, string? offlineCode, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        // The schema must be present and exact; a bundle has either a base64url "payload" string
        // holding inner JSON, or an inline "keys" property.
        if (!root.TryGetProperty("schema", out var schema) || schema.GetString() != "evvovel.arc.content-keys/1") throw new InvalidOperationException("Unsupported ARC content key bundle schema.");
        JsonElement keysRoot;
        if (root.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.String)
        {
            using var payloadDocument = JsonDocument.Parse(Base64Url.Decode(payload.GetString() ?? ""));
            // Cloning lets the element outlive payloadDocument, which is disposed when this block
            // ends.
            keysRoot = payloadDocument.RootElement.Clone();
        }
        else if (root.TryGetProperty("keys", out _)) keysRoot = root.Clone();
        else throw new InvalidOperationException("Invalid ARC content key bundle.");

        var result = new List<ArcContentKey>();
        // A missing or non-array "keys" gives an empty list rather than an error.
        if (!keysRoot.TryGetProperty("keys", out var keys) || keys.ValueKind != JsonValueKind.Array) return result;
        foreach (var key in keys.EnumerateArray())
        {
            // Missing ids become empty strings, and a missing or null alg becomes "aes-256-gcm".
            var packageId = key.TryGetProperty("package_id", out var p) ? p.GetString() ?? "" : "";
            var contentId = key.TryGetProperty("content_id", out var c) ? c.GetString() ?? "" : "";
            var keyId = key.TryGetProperty("key_id", out var k) ? k.GetString() ?? "" : "";
            var alg = key.TryGetProperty("alg", out var a) ? a.GetString() ?? "aes-256-gcm" : "aes-256-gcm";
            // The forms are tried in order: a direct key_b64, then a plain or dev_plain wrapped
            // key, then an offline-code wrapped key. An entry matching none, such as an offline
            // entry with no code given, is skipped without error.
            if (key.TryGetProperty("key_b64", out var raw) && raw.ValueKind == JsonValueKind.String)
            {
                result.Add(new ArcContentKey(packageId, contentId, keyId, alg, Base64Url.Decode(raw.GetString() ?? "")));
                continue;
            }

            if (key.TryGetProperty("wrapped_key", out var wrapped)
                && wrapped.ValueKind == JsonValueKind.Object
                && wrapped.TryGetProperty("mode", out var mode)
                && mode.GetString() is "plain" or "dev_plain"
                && wrapped.TryGetProperty("key_b64", out var legacy)
                && legacy.ValueKind == JsonValueKind.String)
            {
                result.Add(new ArcContentKey(packageId, contentId, keyId, alg, Base64Url.Decode(legacy.GetString() ?? "")));
                continue;
            }

            if (key.TryGetProperty("wrapped_key", out var wrappedKey)
                && wrappedKey.ValueKind == JsonValueKind.Object
                && wrappedKey.TryGetProperty("mode", out var wrappedMode)
                && wrappedMode.GetString() == "offline_code_pbkdf2"
                && !string.IsNullOrWhiteSpace(offlineCode))
            {
                // A wrong offline code makes the AES-GCM tag check throw, which aborts the whole
                // bundle, so a directory load adds no keys from that file.
                var contentKey = DecryptOfflineCodeWrappedKey(wrappedKey, offlineCode, packageId, contentId, keyId);
                result.Add(new ArcContentKey(packageId, contentId, keyId, alg, contentKey));
            }
        }
        return result;
    }

    private static byte[] DecryptOfflineCodeWrappedKey(JsonElement wrapped, string offlineCode, string packageId, string contentId, string keyId)
    {
        // Only "pbkdf2-sha256" is accepted; a missing kdf becomes an empty string and is rejected.
        var kdf = wrapped.TryGetProperty("kdf", out var kdfEl) ? kdfEl.GetString() ?? "" : "";
        if (!string.Equals(kdf, "pbkdf2-sha256", StringComparison.Ordinal))
            throw new InvalidOperationException("Unsupported offline ARC content key KDF.");
        // A missing or non-integer count becomes 0, so it fails the range check below, which
        // accepts 100,000 to 2,000,000 inclusive.
        var iterations = wrapped.TryGetProperty("iterations", out var itEl) && itEl.TryGetInt32(out var parsed) ? parsed : 0;
        if (iterations is < 100_000 or > 2_000_000)
            throw new InvalidOperationException("Invalid offline ARC content key KDF iteration count.");
        // GetProperty throws KeyNotFoundException when salt_b64, nonce_b64 or cipher_b64 is
        // absent; directory loading catches that type.
        var salt = Base64Url.Decode(wrapped.GetProperty("salt_b64").GetString() ?? "");
        var nonce = Base64Url.Decode(wrapped.GetProperty("nonce_b64").GetString() ?? "");
        var cipher = Base64Url.Decode(wrapped.GetProperty("cipher_b64").GetString() ?? "");
        // Surrounding whitespace in the code is trimmed before its UTF-8 bytes are stretched into
        // a 32-byte wrapping key.
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(offlineCode.Trim()), salt, iterations, HashAlgorithmName.SHA256, 32);
        // The ids go in as associated data, so a wrapped key copied under different ids fails
        // authentication.
        return DecryptRaw(key, nonce, OfflineCodeAad(packageId, contentId, keyId), cipher);
    }

    private static byte[] DecryptRaw(byte[] key, byte[] nonce, byte[] aad, byte[] cipherWithTag)
    {
        // The last 16 bytes are the GCM tag. Example: a 48-byte value gives 32 bytes of ciphertext
        // and a 32-byte key; 15 bytes or fewer are rejected here.
        if (cipherWithTag.Length < 16) throw new InvalidOperationException("ARC wrapped content key is too short.");
        var plain = new byte[cipherWithTag.Length - 16];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(nonce, cipherWithTag.AsSpan(0, cipherWithTag.Length - 16), cipherWithTag.AsSpan(cipherWithTag.Length - 16, 16), plain, aad);
        return plain;
    }
    private static byte[] OfflineCodeAad(string packageId, string contentId, string keyId)
        => Encoding.UTF8.GetBytes($"evvovel.arc.offline-content-key/1|{packageId}|{contentId}|{keyId}");

    private static string SafeFileSegment(string value)
    {
        // Letters and digits, including non-ASCII ones, and '-', '.', '_' are kept; any other
        // character becomes '-', so "a b/c" turns into "a-b-c".
        var chars = value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray();
        // Only an empty input gives an empty result, and that falls back to "content".
        return new string(chars) is { Length: > 0 } safe ? safe : "content";
    }

    /// <summary>A single package key file (schema evvovel.arc.package-key/1).</summary>
    private sealed record PackageKeyFile(
        [property: System.Text.Json.Serialization.JsonPropertyName("schema")] string Schema,
        [property: System.Text.Json.Serialization.JsonPropertyName("package_id")] string PackageId,
        [property: System.Text.Json.Serialization.JsonPropertyName("content_id")] string ContentId,
        [property: System.Text.Json.Serialization.JsonPropertyName("key_id")] string KeyId,
        [property: System.Text.Json.Serialization.JsonPropertyName("alg")] string Alg,
        [property: System.Text.Json.Serialization.JsonPropertyName("key_b64")] string KeyB64);
}
