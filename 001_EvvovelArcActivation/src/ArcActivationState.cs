namespace Evvovel.Arc.Activation;

/// <summary>
/// Artifacts stored for one activation.
/// </summary>
public sealed record ArcActivationStoredArtifacts(
    ArcLicenseContainer License,
    string? LicensePath,
    IReadOnlyList<string>? ContentKeyPaths);

/// <summary>
/// The local entitlement state after an activation/status response.
/// </summary>
public sealed record ArcActivationEntitlementState(
    ArcActivationEntitlementDisposition Disposition,
    ArcLicenseContainer? License,
    string ReasonCode = "",
    string? RequestId = "",
    DateTimeOffset? ChangedAt = null);
