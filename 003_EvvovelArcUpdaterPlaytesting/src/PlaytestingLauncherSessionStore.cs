/*
 * Keeps one launcher session in a single file, or only in memory once protection reports it is
 * unavailable. Loading rejects oversized files, envelopes whose header differs from the current
 * protection's header, and content whose schema, origin authority or platform differ from this
 * store's. Expected read, decrypt or parse failures all yield null. A plaintext file that passes
 * these checks is rewritten in encrypted form. Saving writes to a random temp file in the same
 * folder, flushes it to disk, then moves it over the target, and zeroes buffers that held
 * plaintext. The memoryOnly flag is never cleared, so once it is set both loading and saving
 * bypass the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater.Playtesting;

public sealed class PlaytestingLauncherSessionStore
{
    /// <summary>
    /// Files larger than 64 KiB are treated as absent rather than parsed.
    /// </summary>
    private const int MaxFileBytes = 65536;

    /// <summary>
    /// Owner-only rwx (0700) for the session folder; execute is needed to enter it.
    /// </summary>
    private const UnixFileMode PrivateDirectoryPermissions =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// Owner read/write (0600) for the session file and its temp files.
    /// </summary>
    private const UnixFileMode PrivateFilePermissions =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private readonly string path;
    private readonly Uri expectedOrigin;
    private readonly string expectedPlatform;
    private readonly PlaytestingSessionProtection? protection;
    /// <summary>
    /// Set when protection throws unavailable, in either load or save; from then on this instance
    /// only uses memorySession.
    /// </summary>
    private bool memoryOnly;
    private PlaytestingStoredSession? memorySession;

    public PlaytestingLauncherSessionStore(string path, Uri expectedOrigin, string expectedPlatform)
        : this(path, expectedOrigin, expectedPlatform, PlaytestingSessionProtection.ForCurrentUser()) { }

    internal PlaytestingLauncherSessionStore(string path, Uri expectedOrigin, string expectedPlatform,
        PlaytestingSessionProtection protection) {
        // Making the path absolute matters because it becomes part of SessionScope, so the same
        // relative path resolved from another working directory gives a different scope.
        this.path = Path.GetFullPath(path);
        this.expectedOrigin = expectedOrigin;
        this.expectedPlatform = expectedPlatform;
        this.protection = protection;
    }

    /// <summary>
    /// Drops the ARC product and channel and keeps only the session.
    /// </summary>
    public async Task<PlaytestingLauncherSession?> LoadAsync(CancellationToken cancellationToken = default)
        => (await LoadStoredAsync(cancellationToken))?.Session;

    public async Task<PlaytestingStoredSession?> LoadStoredAsync(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        if (memoryOnly) return memorySession;
        if (!File.Exists(path)) return null;
        try {
            byte[] stored = await File.ReadAllBytesAsync(path, cancellationToken);
            if (stored.Length > MaxFileBytes) return null;
            // Two envelope versions are recognised by their ASCII prefix; any other content is
            // parsed as plain JSON.
            bool encryptedV2 = stored.AsSpan().StartsWith("PTSESSION2\n"u8);
            bool encryptedV3 = stored.AsSpan().StartsWith("PTSESSION3\n"u8);
            if (encryptedV2 || encryptedV3) {
                string expectedHeader = encryptedV3 ? "PTSESSION3\n" : "PTSESSION2\n";
                // A version mismatch returns null without decrypting; for example, a file starting
                // "PTSESSION2\n" read while protection.Header is "PTSESSION3\n".
                if (protection is null || protection.Header != expectedHeader) return null;
                // Keeps a reference to the file bytes so they can be wiped after stored is
                // replaced by the decrypted plaintext.
                byte[] ciphertext = stored;
                try {
                    stored = protection.Unprotect(
                        stored[expectedHeader.Length..],
                        SessionScope);
                }
                finally { CryptographicOperations.ZeroMemory(ciphertext); }
            }
            var storedSession = JsonSerializer.Deserialize<StoredSession>(stored, JsonOptions);
            CryptographicOperations.ZeroMemory(stored);
            if (storedSession is null || storedSession.Schema != StoredSession.SchemaName ||
                !string.Equals(storedSession.BaseUrl, expectedOrigin.GetLeftPart(UriPartial.Authority),
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(storedSession.Platform, expectedPlatform, StringComparison.Ordinal)) return null;
            storedSession.Session.Validate();
            // Re-tightens the permissions of the existing file on each accepted load.
            SetPrivatePermissions(path, directory: false);
            // An arc session without a product or channel is refused, the same rule SaveAsync
            // enforces.
            if (storedSession.Session.AuthType == "arc" &&
                (string.IsNullOrWhiteSpace(storedSession.ArcProduct) ||
                 string.IsNullOrWhiteSpace(storedSession.ArcChannel))) return null;
            var result = new PlaytestingStoredSession(
                storedSession.Session, storedSession.ArcProduct, storedSession.ArcChannel);
            // Migrates a plaintext file to the encrypted format. IO, access and crypto errors are
            // swallowed so the load still returns the session.
            if (protection is not null && !encryptedV2 && !encryptedV3) {
                try { await SaveAsync(result, cancellationToken); }
                catch (Exception migrate) when (migrate is IOException or UnauthorizedAccessException
                    or CryptographicException) { }
            }
            return result;
        }
        catch (PlaytestingSessionProtectionUnavailableException) {
            memoryOnly = true;
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or JsonException or PlaytestingLauncherException or CryptographicException) {
            return null;
        }
    }

    /// <summary>
    /// Product and channel are empty here, so an arc-type session passed through this overload
    /// throws session_arc_scope_missing.
    /// </summary>
    public Task SaveAsync(PlaytestingLauncherSession session, CancellationToken cancellationToken = default)
        => SaveAsync(new PlaytestingStoredSession(session, "", ""), cancellationToken);

    public async Task SaveAsync(PlaytestingStoredSession storedSession, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        PlaytestingLauncherSession session = storedSession.Session;
        session.Validate();
        if (session.AuthType == "arc" &&
            (string.IsNullOrWhiteSpace(storedSession.ArcProduct) || string.IsNullOrWhiteSpace(storedSession.ArcChannel)))
            throw new PlaytestingLauncherException(
                "session_arc_scope_missing", "Der lokale ARC-Sitzungsbezug fehlt.");
        // In memory-only mode the session replaces the in-memory copy and nothing is written to
        // disk.
        if (memoryOnly) { memorySession = storedSession; return; }
        var stored = new StoredSession {
            BaseUrl = expectedOrigin.GetLeftPart(UriPartial.Authority),
            Platform = expectedPlatform,
            SavedAt = DateTimeOffset.UtcNow,
            Session = session,
            ArcProduct = storedSession.ArcProduct,
            ArcChannel = storedSession.ArcChannel,
        };
        // UTF-8 without a BOM, followed by a trailing newline.
        byte[] data = new UTF8Encoding(false)
            .GetBytes(JsonSerializer.Serialize(stored, JsonOptions) + Environment.NewLine);
        try {
            if (protection is not null) {
                // Holds the plaintext buffer so it is zeroed even after data is replaced by the
                // envelope.
                byte[] plain = data;
                try {
                    byte[] header = Encoding.ASCII.GetBytes(protection.Header);
                    byte[] ciphertext = protection.Protect(plain, SessionScope);
                    int offset = 0;
                    // Envelope layout is the ASCII header followed by the ciphertext;
                    // LoadStoredAsync undoes it by slicing off the header length.
                    byte[] envelope = new byte[header.Length + ciphertext.Length];
                    header.CopyTo(envelope.AsSpan(offset, header.Length));
                    offset += header.Length;
                    ciphertext.CopyTo(envelope.AsSpan(offset, ciphertext.Length));
                    offset += ciphertext.Length;
                    data = envelope;
                }
                catch (PlaytestingSessionProtectionUnavailableException) {
                    memoryOnly = true;
                    cancellationToken.ThrowIfCancellationRequested();
                    memorySession = storedSession;
                    return;
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            cancellationToken.ThrowIfCancellationRequested();
            string? folder = Path.GetDirectoryName(path);
            if (folder is null) throw new PlaytestingLauncherException("session_path_invalid", "Der Sitzungsspeicher ist ungültig.");
            Directory.CreateDirectory(folder);
            SetPrivatePermissions(folder, directory: true);
            // The temp name is a leading dot, the target file name, a 32-hex GUID and ".tmp", in
            // the same folder as the target.
            string temporaryPath = Path.Combine(folder,
                "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew fails rather than reusing an existing name. WriteThrough plus
            // Flush(flushToDisk: true) push the bytes to storage before the move.
            var options = new FileStreamOptions {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                BufferSize = 4096, Options = FileOptions.WriteThrough | FileOptions.Asynchronous
            };
            // On Unix the file is created as 0600, so it is never briefly readable by others.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode =
                PrivateFilePermissions;
            try {
                await using (var output = new FileStream(temporaryPath, options)) {
                    await output.WriteAsync(data, cancellationToken);
                    await output.FlushAsync(cancellationToken);
                    output.Flush(flushToDisk: true);
                }
                SetPrivatePermissions(temporaryPath, directory: false);
                // The target is only ever replaced by a fully written and flushed file.
                File.Move(temporaryPath, path, overwrite: true);
                SetPrivatePermissions(path, directory: false);
            }
            finally {
                // After a successful move the temp file no longer exists, so this deletes it only
                // when writing or moving failed.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    /// <summary>
    /// Clears memorySession but leaves memoryOnly unchanged; deletes the file if one exists.
    /// </summary>
    public void ClearLocal() {
        memorySession = null;
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Joins authority, platform and full path with newlines. Protect and Unprotect receive the
    /// same string, so it must be built identically on save and load.
    /// </summary>
    private string SessionScope => expectedOrigin.GetLeftPart(UriPartial.Authority) + "\n" +
        expectedPlatform + "\n" + path;

    /// <summary>
    /// Does nothing on Windows. Failures to change the mode are ignored, so permission tightening
    /// never blocks a load or save.
    /// </summary>
    private static void SetPrivatePermissions(string target, bool directory) {
        if (OperatingSystem.IsWindows()) return;
        try { File.SetUnixFileMode(target, directory ? PrivateDirectoryPermissions : PrivateFilePermissions); }
        catch (Exception exception) when (exception is PlatformNotSupportedException or UnauthorizedAccessException
            or IOException) { }
    }

    /// <summary>
    /// Property names are matched case-insensitively on read, and output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// On-disk JSON shape, with snake_case names fixed by the attributes.
    /// </summary>
    private sealed class StoredSession
    {
        [JsonPropertyName("schema")]
        public string Schema { get; init; } = SchemaName;

        [JsonPropertyName("base_url")]
        public string BaseUrl { get; init; } = "";

        [JsonPropertyName("platform")]
        public string Platform { get; init; } = "";

        [JsonPropertyName("session")]
        public PlaytestingLauncherSession Session { get; init; } = new();

        [JsonPropertyName("saved_at")]
        public DateTimeOffset SavedAt { get; init; }

        [JsonPropertyName("arc_product")]
        public string ArcProduct { get; init; } = "";

        [JsonPropertyName("arc_channel")]
        public string ArcChannel { get; init; } = "";

        /// <summary>
        /// LoadStoredAsync rejects any file whose schema field holds a different value.
        /// </summary>
        public const string SchemaName = "evvovel.playtesting.launcher-session/1";
    }
}
