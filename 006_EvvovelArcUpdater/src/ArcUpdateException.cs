/*
 * An exception that carries a machine-readable error code alongside its message.
 */
namespace Evvovel.Arc.Updater;

public sealed class ArcUpdateException(string code, string message, Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;
}
