/*
 * Checks a signed license container in a fixed order: schema and algorithm, then the key id
 * against a pinned table, then an Ed25519 signature over the decoded payload bytes, then the
 * payload JSON through `ArcProtocol.PayloadError` with kind `"license"`. Each failure comes back
 * as an `ArcError` with its own code rather than an exception, and `Verify` is the boolean form.
 * `Base64UrlDecode` is shared with the manifest verifier.
 */
using System.Text;
using NSec.Cryptography;

namespace Evvovel.Arc;

/// <summary>Pinned ARC private-file license verifier.</summary>
public static class ArcLicenseVerifier
{
    /// <summary>
    /// Key ids are matched ordinally, so a `Kid` must match a table key exactly, including case.
    /// Each value is imported as a raw Ed25519 public key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, byte[]> LicensePublicKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal)
    {
        ["arc-lic-2026-01"] = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000")
    };

    /// <summary>Verifies the signature and payload semantics for any ARC signed manifest.</summary>
    public static bool Verify(ArcLicenseContainer license) => CompatibilityError(license) is null;

    /// <summary>Explains whether this SDK understands and can verify the signed license.</summary>
    public static ArcError? CompatibilityError(ArcLicenseContainer license)
    {
        // Schema and algorithm are checked before any decoding, so an unsupported container
        // reports a schema error rather than a payload error.
        if (license.Schema != "evvovel.arc.license/1" || license.Alg != "Ed25519")
            return new ArcError("ARC_ERR_LICENSE_SCHEMA_UNSUPPORTED", "ARC license schema or algorithm is not supported.");
        if (!LicensePublicKeys.TryGetValue(license.Kid, out var publicKeyBytes))
            return new ArcError("ARC_ERR_LICENSE_KEY_UNTRUSTED", "ARC license signing key is not trusted by this SDK.");
        try
        {
            var payload = Base64UrlDecode(license.Payload);
            var signature = Base64UrlDecode(license.Sig);
            var algorithm = SignatureAlgorithm.Ed25519;
            var publicKey = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
            // The signature covers the exact decoded payload bytes. The JSON is parsed only after
            // verification succeeds, so a payload with a bad signature is never parsed.
            if (!algorithm.Verify(publicKey, payload, signature))
                return new ArcError("ARC_ERR_LICENSE_SIGNATURE_INVALID", "ARC license signature is invalid.");
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            return ArcProtocol.PayloadError(document.RootElement, "license");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // A malformed base64url value, a key import failure or malformed JSON all end here as
            // a payload error carrying the exception message.
            return new ArcError("ARC_ERR_LICENSE_PAYLOAD_INVALID", ex.Message);
        }
    }

    /// <summary>Returns the signed payload JSON bytes as UTF-8 text.</summary>
    public static string PayloadJson(ArcLicenseContainer license)
        => System.Text.Encoding.UTF8.GetString(Base64UrlDecode(license.Payload));

    internal static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url omits: a 6-character value gets (4 − 6 % 4) % 4 = 2
        // `=` characters, while an 8-character value gets none.
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(normalized);
    }
}
