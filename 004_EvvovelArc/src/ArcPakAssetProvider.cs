/*
 * Exposes an ArcContentPack through a narrower asset interface; each member forwards straight to
 * the pack, which this class never disposes.
 */
namespace Evvovel.Arc;

public sealed class ArcPakAssetProvider
{
    private readonly ArcContentPack pack;

    public ArcPakAssetProvider(ArcContentPack pack)
    {
        this.pack = pack;
    }

    public bool Exists(string path) => pack.Exists(path);
    public Task<byte[]> ReadAllAsync(string path, CancellationToken cancellationToken = default) => pack.ReadAllAsync(path, cancellationToken);
    public Task<Stream> OpenStreamAsync(string path, CancellationToken cancellationToken = default) => pack.OpenStreamAsync(path, cancellationToken);
}
