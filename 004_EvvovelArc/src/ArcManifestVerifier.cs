/*
 * Verifies two kinds of signed documents that share the `ArcManifestContainer` shape: update
 * manifests and public-content-key bundles. Both public entry points delegate to one helper. They
 * differ only in the expected schema, the payload kind passed to `ArcProtocol.PayloadError`, the
 * four error codes and the message label. Both trust the same key table, which is separate from
 * the license verifier's table. Payloads are decoded with `ArcLicenseVerifier.Base64UrlDecode`.
 */
using NSec.Cryptography;

namespace Evvovel.Arc;

/// <summary>Pinned ARC update-manifest verifier.</summary>
public static class ArcManifestVerifier
{
    /// <summary>
    /// Lookups are ordinal. Because this table is separate from `LicensePublicKeys`, a license key
    /// id is not accepted for a manifest or bundle, and a manifest key id is not accepted for a
    /// license.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, byte[]> ManifestPublicKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal)
    {
        {
            "arc-update-2026-01",
            Convert.FromHexString("00000000000000000000000000000000000000000000000000000000"
                + "00000000")
        }
    };

    /// <summary>Verifies a signed update manifest against this SDK's embedded trusted keys.</summary>
    public static bool Verify(ArcManifestContainer manifest) => CompatibilityError(manifest) is null;

    /// <summary>Verifies a signed ARC public-content-key bundle against this SDK's backend key set.</summary>
    public static bool VerifyPublicContentKeys(ArcManifestContainer bundle) => PublicContentKeysCompatibilityError(bundle) is null;

    /// <summary>Explains whether this SDK can verify the signed update manifest.</summary>
    public static ArcError? CompatibilityError(ArcManifestContainer manifest)
        => SignedPayloadCompatibilityError(
            manifest,
            expectedSchema: "evvovel.arc.manifest/1",
            expectedKind: "manifest",
            schemaErrorCode: "ARC_ERR_MANIFEST_SCHEMA_UNSUPPORTED",
            untrustedKeyErrorCode: "ARC_ERR_MANIFEST_KEY_UNTRUSTED",
            signatureErrorCode: "ARC_ERR_MANIFEST_SIGNATURE_INVALID",
            payloadErrorCode: "ARC_ERR_MANIFEST_PAYLOAD_INVALID",
            label: "ARC manifest");

    /// <summary>Explains whether this SDK can verify a signed ARC public-content-key bundle.</summary>
    public static ArcError? PublicContentKeysCompatibilityError(ArcManifestContainer bundle)
        => SignedPayloadCompatibilityError(
            bundle,
            expectedSchema: "evvovel.arc.public-content-keys/1",
            expectedKind: "public_content_keys",
            schemaErrorCode: "ARC_ERR_PUBLIC_CONTENT_KEYS_SCHEMA_UNSUPPORTED",
            untrustedKeyErrorCode: "ARC_ERR_PUBLIC_CONTENT_KEYS_KEY_UNTRUSTED",
            signatureErrorCode: "ARC_ERR_PUBLIC_CONTENT_KEYS_SIGNATURE_INVALID",
            payloadErrorCode: "ARC_ERR_PUBLIC_CONTENT_KEYS_PAYLOAD_INVALID",
            label: "ARC public content key bundle");

    /// <summary>Returns the signed manifest JSON payload as UTF-8.</summary>
    public static string PayloadJson(ArcManifestContainer manifest)
        => System.Text.Encoding.UTF8.GetString(ArcLicenseVerifier.Base64UrlDecode(manifest.Payload));

    /// <summary>
    /// Runs the same ordered checks as the license verifier: schema and algorithm, key id,
    /// signature, then payload semantics. The caller's codes and label make each failure identify
    /// which document type failed.
    /// </summary>
    private static ArcError? SignedPayloadCompatibilityError(
        ArcManifestContainer manifest,
        string expectedSchema,
        string expectedKind,
        string schemaErrorCode,
        string untrustedKeyErrorCode,
        string signatureErrorCode,
        string payloadErrorCode,
        string label)
    {
        // The schema string is what separates a manifest from a key bundle, so passing a bundle to
        // `CompatibilityError` fails here with the manifest schema code.
        if (manifest.Schema != expectedSchema || manifest.Alg != "Ed25519")
            return new ArcError(schemaErrorCode, label + " schema or algorithm is not supported.");
        // An unknown `Kid` stops here, before any base64 decoding.
        if (!ManifestPublicKeys.TryGetValue(manifest.Kid, out var publicKeyBytes))
            return new ArcError(untrustedKeyErrorCode, label + " signing key is not trusted by this SDK.");
        try
        {
            var payload = ArcLicenseVerifier.Base64UrlDecode(manifest.Payload);
            var signature = ArcLicenseVerifier.Base64UrlDecode(manifest.Sig);
            var algorithm = SignatureAlgorithm.Ed25519;
            var publicKey = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
            // Verification runs over the decoded payload bytes; the JSON is parsed only after the
            // signature matches.
            if (!algorithm.Verify(publicKey, payload, signature))
                return new ArcError(signatureErrorCode, label + " signature is invalid.");
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            // `expectedKind` is checked a second time inside the signed payload, so a container
            // whose outer schema matches but whose signed kind differs is still rejected.
            return ArcProtocol.PayloadError(document.RootElement, expectedKind);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Decode, key-import and JSON parse failures all map to the caller's payload error
            // code, with the exception text as the message.
            return new ArcError(payloadErrorCode, ex.Message);
        }
    }
}
