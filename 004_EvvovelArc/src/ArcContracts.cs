using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvovel.Arc;

public sealed record ArcActivationRequest(
    string Product,
    string Code,
    string Email = "",
    string Platform = "",
    string ClientVersion = "0.1.0",
    string ProductVersion = "",
    string? MachineFingerprintSha256 = null,
    string? InstallIdSha256 = null,
    string Channel = "")
{
    // Copy the per-machine fingerprint + install hashes from a machine
    // binding into an outgoing activation request.
    public ArcActivationRequest BindTo(ArcMachineBinding binding)
        => this with
        {
            MachineFingerprintSha256 = binding.MachineFingerprintSha256,
            InstallIdSha256 = binding.InstallIdSha256,
        };
}

public sealed record ArcPublicOnlineContentKeyRequest(
    string Product,
    string Channel,
    string ContentId = "",
    string PackageId = "",
    string KeyId = "",
    string Platform = "",
    string ClientVersion = "0.1.0",
    string? MachineFingerprintSha256 = null,
    string? InstallIdSha256 = null)
{
    /// <summary>
    /// Same as the activation request's BindTo. It replaces both hash fields from the binding, even
    /// when they are blank, and returns a new record while leaving this one unchanged.
    /// </summary>
    public ArcPublicOnlineContentKeyRequest BindTo(ArcMachineBinding binding)
        => this with
        {
            MachineFingerprintSha256 = binding.MachineFingerprintSha256,
            InstallIdSha256 = binding.InstallIdSha256,
        };
}

/// <summary>
/// Field names map to the short JSON keys schema, alg, kid, payload and sig. Payload and Sig are
/// kept as raw strings.
/// </summary>
public sealed record ArcLicenseContainer(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("kid")] string Kid,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("sig")] string Sig)
{
}

/// <summary>
/// A signed manifest (update manifest or public key bundle) has the same envelope as a licence:
/// the same short JSON keys, Payload and Sig kept as raw base64url strings.
/// </summary>
public sealed record ArcManifestContainer(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("kid")] string Kid,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("sig")] string Sig)
{
}

public sealed record ArcMachineBinding(
    string MachineFingerprintSha256,
    string InstallIdSha256)
{
    /// <summary>
    /// Empty only when both hashes are null, empty or whitespace. A binding with just one of the
    /// two set is not empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(MachineFingerprintSha256)
        && string.IsNullOrWhiteSpace(InstallIdSha256);
}
