/*
 * Opens an ARCPAK content package and serves its files as decrypted, hash-checked byte arrays.
 * Opening reads an 8-byte magic, a little-endian 32-bit header length and a JSON header. It then
 * resolves a content key from the header's identifiers, and decrypts and checks the index that
 * follows the header. The pack keeps the open FileStream, the key and the parsed index. Every
 * later read seeks that one stream to a chunk's absolute offset, decrypts each chunk with AES-GCM
 * and rebuilds the file. Associated data ties each ciphertext to its package, content, key, path
 * and chunk number, so a chunk moved elsewhere fails authentication.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evvovel.Arc;

public sealed class ArcContentPack : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Eight bytes including the trailing zero byte; ReadHeaderAsync compares the first eight bytes
    /// of the file to it exactly.
    /// </summary>
    private static readonly byte[] Magic = "ARCPAK1\0"u8.ToArray();
    private const int HeaderPrefixLength = 12;
    /// <summary>
    /// Owned by the pack and kept open until disposal; every read repositions this one stream, so
    /// reads on the same pack share its position.
    /// </summary>
    private readonly FileStream stream;
    /// <summary>
    /// Key bytes of the resolved content key, reused for the index and for every chunk in
    /// ReadAllAsync.
    /// </summary>
    private readonly byte[] key;
    private readonly PackageIndex index;

    public string Path { get; }
    public PackageHeader Header { get; }
    /// <summary>
    /// Absolute position where the encrypted index starts: 8 magic bytes plus 4 length bytes plus
    /// the header length, e.g. 12 + 500 = 512 for a 500-byte header.
    /// </summary>
    public long IndexOffset { get; }
    public IReadOnlyList<ArcPakFileEntry> Files => index.Files;

    private ArcContentPack(string path, FileStream stream, PackageHeader header, long indexOffset, byte[] key, PackageIndex index)
    {
        Path = path;
        this.stream = stream;
        Header = header;
        IndexOffset = indexOffset;
        this.key = key;
        this.index = index;
    }

    /// <summary>
    /// Opens with the private key store first and only then applies the license check; a rejected
    /// pack is disposed before the exception so its file handle is released.
    /// </summary>
    public static async Task<ArcContentPack> OpenAsync(
        string path,
        ArcLicenseSet licenses,
        ArcContentKeyStore keyStore,
        CancellationToken cancellationToken = default)
    {
        var pack = await OpenUncheckedAsync(path, keyStore, cancellationToken);
        if (!licenses.RequireContentRight(pack.Header.ContentId) &&
            pack.Files.Any(file => !licenses.RequireContentRight(file.Right)))
        {
            await pack.DisposeAsync();
            throw new InvalidOperationException("ARC_ERR_CONTENT_RIGHT_MISSING: License does not grant this content package.");
        }

        return pack;
    }

    public static async Task<ArcContentPack> OpenUncheckedAsync(
        string path,
        ArcContentKeyStore keyStore,
        CancellationToken cancellationToken = default)
    {
        // Keys are looked up by package, content and key ID from the header; a null from Find
        // becomes the missing-key error in OpenWithKeyResolverAsync.
        return await OpenWithKeyResolverAsync(
            path,
            header => keyStore.Find(header.PackageId, header.ContentId, header.KeyId),
            "ARC_ERR_CONTENT_KEY_MISSING: No matching content key was found.",
            cancellationToken);
    }

    public static async Task<ArcContentPack> OpenPublicAsync(
        string path,
        ArcPublicContentKeyStore publicKeyStore,
        CancellationToken cancellationToken = default)
    {
        // The public store also matches on the header's product and channel, so a key issued for
        // another product or channel is not found; the found key is converted with ToContentKey.
        return await OpenWithKeyResolverAsync(
            path,
            header => publicKeyStore.Find(
                header.Product,
                header.Channel,
                header.PackageId,
                header.ContentId,
                header.KeyId)?.ToContentKey(),
            "ARC_ERR_PUBLIC_CONTENT_KEY_MISSING: No matching signed public content key was found.",
            cancellationToken);
    }

    private static async Task<ArcContentPack> OpenWithKeyResolverAsync(
        string path,
        Func<PackageHeader, ArcContentKey?> resolveContentKey,
        string missingKeyMessage,
        CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file while the pack holds it.
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Until the pack is built, any exception disposes the stream and is rethrown, so a failed
        // open leaves no handle; on success the stream belongs to the pack.
        try
        {
            var header = await ReadHeaderAsync(stream, cancellationToken);
            // Only the exact, case-sensitive name aes-256-gcm is accepted, and this check runs
            // before any key lookup.
            if (!string.Equals(header.Encryption, "aes-256-gcm", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("ARC_ERR_CONTENT_ENCRYPTION_UNSUPPORTED: Unsupported package encryption.");
            }

            var contentKey = resolveContentKey(header)
                ?? throw new InvalidOperationException(missingKeyMessage);

            // ReadHeaderAsync leaves the stream right after the header, so the index ciphertext
            // starts here and spans Index.Size bytes including its 16-byte tag.
            var indexOffset = stream.Position;
            var indexCipher = new byte[header.Index.Size];
            stream.Position = indexOffset;
            await ReadExactlyAsync(stream, indexCipher, cancellationToken);
            // The index uses the literal path index and chunk number 0 in its associated data.
            var indexPlain = Decrypt(
                contentKey.Key,
                ArcBase64.Decode(header.Index.Nonce),
                AssociatedData(header, "index", 0),
                indexCipher);

            // Besides GCM authentication, the decrypted index must match the header's plaintext
            // SHA-256 before it is parsed; hex case does not matter.
            if (!string.Equals(Sha256Hex(indexPlain), header.Index.Sha256Plain, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("ARC_ERR_CONTENT_HASH_MISMATCH: Package index hash mismatch.");
            }

            var index = JsonSerializer.Deserialize<PackageIndex>(indexPlain, ArcJson.Options)
                ?? throw new InvalidOperationException("ARC_ERR_CONTENT_INDEX_INVALID: Invalid package index.");

            return new ArcContentPack(path, stream, header, indexOffset, contentKey.Key, index);
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    public bool Exists(string virtualPath) => Find(virtualPath) is not null;

    public async Task<byte[]> ReadAllAsync(string virtualPath, CancellationToken cancellationToken = default)
    {
        // The path is normalized before lookup, so a\b and /a/b/ both find the entry a/b.
        var entry = Find(virtualPath) ?? throw new FileNotFoundException("ARC content path was not found.", virtualPath);
        using var output = new MemoryStream();
        // Chunks are decrypted in list order and appended, so their order in the index defines the
        // file's byte order.
        for (var i = 0; i < entry.Chunks.Count; i++)
        {
            var chunk = entry.Chunks[i];
            var cipher = new byte[chunk.Size];
            // Chunk offsets are absolute file positions, so the stream is repositioned before each
            // chunk.
            stream.Position = chunk.Offset;
            await ReadExactlyAsync(stream, cipher, cancellationToken);
            // Associated data uses the entry's path and the chunk's position i, so swapping two
            // chunks or reusing a chunk from another file makes authentication fail.
            var plain = Decrypt(key, ArcBase64.Decode(chunk.Nonce), AssociatedData(Header, entry.Path, i), cipher);
            if (plain.Length != chunk.PlainSize)
            {
                throw new InvalidOperationException("ARC_ERR_CONTENT_CHUNK_INVALID: Chunk plain size mismatch.");
            }

            await output.WriteAsync(plain, cancellationToken);
        }

        var bytes = output.ToArray();
        // The rebuilt file must match both the plain size and the SHA-256 from the index; a
        // missing or extra chunk is caught here even when every chunk decrypted.
        if (bytes.Length != entry.SizePlain ||
            !string.Equals(Sha256Hex(bytes), entry.Sha256Plain, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ARC_ERR_CONTENT_HASH_MISMATCH: File hash mismatch.");
        }

        return bytes;
    }

    public async Task<Stream> OpenStreamAsync(string virtualPath, CancellationToken cancellationToken = default)
    {
        var bytes = await ReadAllAsync(virtualPath, cancellationToken);
        // The whole file is already in memory and verified; the returned stream is a read-only
        // view over that array.
        return new MemoryStream(bytes, writable: false);
    }

    public void Dispose()
    {
        stream.Dispose();
    }

    public ValueTask DisposeAsync() => stream.DisposeAsync();

    private ArcPakFileEntry? Find(string virtualPath)
    {
        var normalized = NormalizeVirtualPath(virtualPath);
        // Linear, ordinal, case-sensitive scan; the first entry with the normalized path wins.
        return index.Files.FirstOrDefault(file => string.Equals(file.Path, normalized, StringComparison.Ordinal));
    }

    private static async Task<PackageHeader> ReadHeaderAsync(Stream stream, CancellationToken cancellationToken)
    {
        var magic = new byte[Magic.Length];
        await ReadExactlyAsync(stream, magic, cancellationToken);
        if (!magic.SequenceEqual(Magic))
        {
            throw new InvalidOperationException("ARC_ERR_CONTENT_UNREADABLE: Invalid ARCPAK magic.");
        }

        var lengthBytes = new byte[4];
        await ReadExactlyAsync(stream, lengthBytes, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // Header length must be from 1 to 4,194,304 bytes (4 MiB); zero, negative or larger values
        // stop before any buffer is allocated.
        if (length <= 0 || length > 4 * 1024 * 1024)
        {
            throw new InvalidOperationException("ARC_ERR_CONTENT_UNREADABLE: Invalid ARCPAK header length.");
        }

        var headerBytes = new byte[length];
        await ReadExactlyAsync(stream, headerBytes, cancellationToken);
        var header = JsonSerializer.Deserialize<PackageHeader>(headerBytes, ArcJson.Options)
            ?? throw new InvalidOperationException("ARC_ERR_CONTENT_UNREADABLE: Invalid ARCPAK header.");
        // Both the schema string and FormatVersion 1 must match exactly, or the package is
        // refused.
        if (!string.Equals(header.Schema, "evvovel.arc.content-package/1", StringComparison.Ordinal) ||
            header.FormatVersion != 1)
        {
            throw new InvalidOperationException("ARC_ERR_CONTENT_SCHEMA_UNSUPPORTED: Unsupported ARCPAK schema.");
        }

        return header;
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked; a zero-byte read before the
    /// buffer is full means the file ended early.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var readTotal = 0;
        while (readTotal < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(readTotal, buffer.Length - readTotal), cancellationToken);
            if (read == 0)
            {
                throw new EndOfStreamException("ARC content package is truncated.");
            }

            readTotal += read;
        }
    }

    /// <summary>
    /// Input is ciphertext followed by a 16-byte GCM tag, e.g. 1040 bytes give 1024 plaintext
    /// bytes; fewer than 16 bytes are rejected.
    /// </summary>
    private static byte[] Decrypt(byte[] key, byte[] nonce, byte[] aad, byte[] cipherWithTag)
    {
        if (cipherWithTag.Length < 16)
        {
            throw new InvalidOperationException("ARC ciphertext is too short.");
        }

        var cipher = cipherWithTag.AsSpan(0, cipherWithTag.Length - 16);
        var tag = cipherWithTag.AsSpan(cipherWithTag.Length - 16, 16);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, tag.Length);
        // A wrong key, nonce or associated data, or altered ciphertext, makes AesGcm throw a
        // CryptographicException instead of returning data.
        aes.Decrypt(nonce, cipher, tag, plain, aad);
        return plain;
    }

    /// <summary>
    /// Pipe-joined UTF-8 string, e.g. package P, content C, key K, path a/b.png, chunk 2 gives
    /// evvovel.arc.arcpak/1|P|C|K|a/b.png|2.
    /// </summary>
    private static byte[] AssociatedData(PackageHeader header, string path, int chunkIndex) =>
        Encoding.UTF8.GetBytes($"evvovel.arc.arcpak/1|{header.PackageId}|{header.ContentId}|{header.KeyId}|{path}|{chunkIndex}");

    /// <summary>
    /// Backslashes become slashes, outer slashes and empty segments are dropped, and . or ..
    /// segments or NUL characters throw; e.g. \img\\x.png/ becomes img/x.png, while img/../x.png is
    /// rejected.
    /// </summary>
    private static string NormalizeVirtualPath(string path)
    {
        path = path.Replace('\\', '/').Trim('/');
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                if (part is "." or ".." || part.Contains('\0'))
                {
                    throw new InvalidOperationException("Invalid ARC virtual path.");
                }

                return part;
            })
            .ToArray();
        return string.Join('/', parts);
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 digest; callers compare it while ignoring case.
    /// </summary>
    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
