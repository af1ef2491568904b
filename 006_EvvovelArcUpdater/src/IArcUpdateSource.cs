/*
 * Supplies update file contents as an asynchronously opened, cancellable read stream.
 */
namespace Evvovel.Arc.Updater;

public interface IArcUpdateSource
{
    ValueTask<Stream> OpenReadAsync(ArcUpdateFile file, CancellationToken cancellationToken = default);
}
