using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evvovel.Arc;

namespace Security.Tests.Arc;

public sealed class ArcContentPackTests : IDisposable
{
    private const string PackageId = "pkg.base", ContentId = "content.base", KeyId = "k1";
    private static readonly byte[] Asset = Encoding.UTF8.GetBytes("level data, encrypted at rest");
    private readonly string directory = Directory.CreateTempSubdirectory("arc-pak-").FullName;
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task OpensAPackWithItsContentKeyAndReadsAnAsset()
    {
        var path = WritePack("levels/one.bin", Asset);
        await using var pack = await ArcContentPack.OpenUncheckedAsync(path, Store(key));
        var assets = new ArcPakAssetProvider(pack);

        Assert.True(assets.Exists(@"\levels\one.bin"));
        Assert.False(assets.Exists("levels/two.bin"));
        Assert.Equal(Asset, await assets.ReadAllAsync("levels/one.bin"));
        await using var stream = await assets.OpenStreamAsync("/levels/one.bin");
        Assert.Equal(Asset.Length, stream.Length);
    }

    [Fact]
    public async Task RefusesAPackWithoutItsKeyOrWithAnotherKey()
    {
        var path = WritePack("a.bin", Asset);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ArcContentPack.OpenUncheckedAsync(path, new ArcContentKeyStore()));
        Assert.StartsWith("ARC_ERR_CONTENT_KEY_MISSING", missing.Message);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => ArcContentPack.OpenUncheckedAsync(path, Store(RandomNumberGenerator.GetBytes(32))));
    }

    [Theory]
    [InlineData("chunk")]
    [InlineData("header")]
    [InlineData("magic")]
    public async Task RefusesATamperedPack(string part)
    {
        var path = WritePack("a.bin", Asset);
        var bytes = File.ReadAllBytes(path);
        switch (part)
        {
            // The last byte belongs to the chunk's authentication tag.
            case "chunk": bytes[^1] ^= 1; break;
            // The header's ids are bound into the associated data of the index.
            case "header": bytes[bytes.AsSpan().IndexOf("\"k1\""u8) + 2] = (byte)'2'; break;
            case "magic": bytes[0] = (byte)'X'; break;
        }
        File.WriteAllBytes(path, bytes);
        var store = Store(key);
        store.Add(new ArcContentKey(PackageId, ContentId, "k2", "aes-256-gcm", key));

        var error = await Record.ExceptionAsync(async () =>
        {
            await using var pack = await ArcContentPack.OpenUncheckedAsync(path, store);
            await pack.ReadAllAsync("a.bin");
        });
        if (part == "magic") Assert.StartsWith("ARC_ERR_CONTENT_UNREADABLE", Assert.IsType<InvalidOperationException>(error).Message);
        else Assert.IsAssignableFrom<CryptographicException>(error);
    }

    private static ArcContentKeyStore Store(byte[] contentKey)
    {
        var store = new ArcContentKeyStore();
        store.Add(new ArcContentKey(PackageId, ContentId, KeyId, "aes-256-gcm", contentKey));
        return store;
    }

    /// <summary>
    /// Writes an ARCPAK as ArcContentPack reads it: magic, header length and header JSON, the
    /// encrypted index, then one chunk. Chunk offsets depend on the header and index lengths, so the
    /// layout is repeated until they settle.
    /// </summary>
    private string WritePack(string assetPath, byte[] content)
    {
        var chunkNonce = RandomNumberGenerator.GetBytes(12);
        var indexNonce = RandomNumberGenerator.GetBytes(12);
        var chunk = Encrypt(chunkNonce, Aad(assetPath, 0), content);
        long offset = 0, settled = -1;
        byte[] header = [], index = [];
        while (offset != settled)
        {
            settled = offset;
            var entry = new ArcPakFileEntry(assetPath, "", content.Length, Sha256(content), ContentId,
                [new ArcPakChunkEntry(offset, chunk.Length, content.Length, Convert.ToBase64String(chunkNonce))]);
            var indexPlain = JsonSerializer.SerializeToUtf8Bytes(new PackageIndex([entry]));
            index = Encrypt(indexNonce, Aad("index", 0), indexPlain);
            header = JsonSerializer.SerializeToUtf8Bytes(new PackageHeader("evvovel.arc.content-package/1", 1, "demo", "stable", ContentId, PackageId, KeyId,
                "aes-256-gcm", 65536, new EncryptedIndexInfo(true, Convert.ToBase64String(indexNonce), index.Length, Sha256(indexPlain)), 1, "2026-01-01T00:00:00Z"));
            offset = 12 + header.Length + index.Length;
        }
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, header.Length);
        var path = Path.Combine(directory, "content.arcpak");
        File.WriteAllBytes(path, [.. "ARCPAK1\0"u8, .. length, .. header, .. index, .. chunk]);
        return path;
    }

    private byte[] Encrypt(byte[] nonce, byte[] aad, byte[] plain)
    {
        var output = new byte[plain.Length + 16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, output.AsSpan(0, plain.Length), output.AsSpan(plain.Length), aad);
        return output;
    }

    private static byte[] Aad(string path, int chunk) => Encoding.UTF8.GetBytes($"evvovel.arc.arcpak/1|{PackageId}|{ContentId}|{KeyId}|{path}|{chunk}");
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
