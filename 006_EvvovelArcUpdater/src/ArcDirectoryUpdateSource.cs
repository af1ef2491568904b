/*
 * Serves build files for an update out of a local folder. The constructor makes the root absolute,
 * requires it to exist and rejects reparse points on it and its ancestors. Each read resolves the
 * manifest path against that root before opening the file.
 */
namespace Evvovel.Arc.Updater;

// Ein lokaler Fixture-/Test-Buildordner als Updatequelle.
public sealed class ArcDirectoryUpdateSource : IArcUpdateSource
{
    private readonly string root;

    public ArcDirectoryUpdateSource(string root)
    {
        this.root = Path.GetFullPath(root);
        if (!Directory.Exists(this.root)) throw new ArcUpdateException("ARC_ERR_UPDATE_SOURCE_MISSING", "Der lokale Fixture-Buildordner wurde nicht gefunden.");
        ArcUpdatePaths.EnsureNoReparsePointAncestors(this.root);
        ArcUpdatePaths.EnsureNoReparsePoint(this.root, this.root);
    }

    public ValueTask<Stream> OpenReadAsync(ArcUpdateFile file, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = ArcUpdatePaths.Resolve(root, file.Path);
        if (!File.Exists(path)) throw new ArcUpdateException("ARC_ERR_UPDATE_SOURCE_MISSING", "Builddatei fehlt: " + file.Path);
        // FileShare.Read lets other readers open the file at the same time; 81920 is the buffer
        // size and true requests asynchronous I/O.
        return ValueTask.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));
    }
}
