using System.Text.Json.Serialization;

namespace Evvovel.Arc;

/// <summary>Envelope for the result of an Arc API call.</summary>
public sealed record ArcResult<T>(T? Value, ArcError? Error = null, string RequestId = "", int? HttpStatus = null)
{
    /// <summary>
    /// Success depends only on Error being null. Value may still be null and HttpStatus is never
    /// consulted, so callers must check Value on their own.
    /// </summary>
    public bool Success => Error is null;
}

/// <summary>Response payload carrying a license and its content keys.</summary>
public sealed record ArcLicensedResponse(
    ArcLicenseContainer License,
    IReadOnlyList<ArcContentKeyBundle> ContentKeys,
    string RequestId = "");

/// <summary>Arc error details.</summary>
public sealed record ArcError(
    string Code,
    string Message,
    string ReasonCode = "",
    bool Retryable = false,
    bool SupportRequired = false,
    string RequestId = "",
    int? HttpStatus = null);

/// <summary>Runtime license status.</summary>
public sealed record ArcLicenseStatus(
    bool Online,
    bool Active,
    bool ShouldDisable,
    string Reason,
    DateTimeOffset? NextCheckAfter,
    string RequestId = "");
