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

/// <summary>
/// Where the activation flow stands. The busy states are Verifying, Submitting and
/// ConflictChecking; LicenseReady and Refreshing count as ready.
/// </summary>
public enum ArcActivationState
{
    Initializing,
    CodeEntry,
    ExistingLicenseDetected,
    ConflictChecking,
    Submitting,
    Verifying,
    Succeeded,
    Continued,
    LicenseReady,
    Refreshing,
    Invalid,
    Denied,
    Conflict,
    Revoked,
    Offline,
    TimedOut,
    ServiceUnavailable,
    StatusCheckFailed,
    Failed,
    Cancelled
}

/// <summary>
/// What the server last said about the entitlement, apart from whether a licence is stored.
/// </summary>
public enum ArcActivationEntitlementDisposition
{
    Unknown,
    Active,
    Denied,
    Revoked
}
