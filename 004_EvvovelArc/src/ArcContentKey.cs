/*
 * Immutable record carrying raw Key bytes with package, content and key IDs and Alg.
 */
namespace Evvovel.Arc;

public sealed record ArcContentKey(
    string PackageId,
    string ContentId,
    string KeyId,
    string Alg,
    byte[] Key);
