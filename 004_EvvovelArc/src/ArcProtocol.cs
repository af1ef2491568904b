/*
 * Declares the protocol and payload versions this SDK speaks and describes the client to the
 * server, either as an anonymous object or as query parameters appended to a URL. Incoming data is
 * checked in two layers: ResponseError inspects a server response's protocol block, and
 * PayloadError checks a license, manifest or public content key payload's own version and optional
 * protocol block. Both return null when the data is acceptable and an ArcError with a code and
 * message otherwise. Both read integers through TryGetInt.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Evvovel.Arc;

public static class ArcProtocol
{
    public const string ApiVersion = "v1";
    public const int ProtocolVersion = 1;
    public const int MinSupportedProtocolVersion = 1;
    public const int MaxSupportedProtocolVersion = 1;
    public const int LicensePayloadVersion = 1;
    public const int ManifestPayloadVersion = 1;
    public const int PublicContentKeysPayloadVersion = 1;
    public const string LicenseSchema = "evvovel.arc.license/1";
    public const string ManifestSchema = "evvovel.arc.manifest/1";
    public const string PublicContentKeysSchema = "evvovel.arc.public-content-keys/1";
    public const string ProjectSdkSchema = "evvovel.arc.project-sdk/1";
    public const string SdkVersion = "0.1.0";

    /// <summary>
    /// The min and max values tell the server which of its protocol versions this client accepts,
    /// and capabilities lists the features it understands.
    /// </summary>
    static public object ClientInfo(string sdkName = "evvovel-arc-csharp", string sdkVersion = SdkVersion)
    {
        return new
        {
            api_version = ApiVersion,
            protocol_version = ProtocolVersion,
            min_server_protocol = MinSupportedProtocolVersion,
            max_server_protocol = MaxSupportedProtocolVersion,
            sdk = sdkName,
            sdk_version = sdkVersion,
            capabilities = ClientCapabilities
        };
    }

    static public string AppendClientQuery(string url, string sdkName = "evvovel-arc-csharp", string sdkVersion = SdkVersion)
    {
        // Uses '&' when the URL already has a query string, so "x?a=1" becomes
        // "x?a=1&arc_api=v1&arc_protocol=1&...".
        char separator = url.Contains('?') ? '&' : '?';
        return url
            + separator
            + "arc_api=" + Uri.EscapeDataString(ApiVersion)
            + "&arc_protocol=" + ProtocolVersion
            + "&arc_sdk=" + Uri.EscapeDataString(sdkName)
            + "&arc_sdk_version=" + Uri.EscapeDataString(sdkVersion);
    }

    static public ArcError ResponseError(JsonElement root)
    {
        if (!root.TryGetProperty("protocol", out JsonElement protocol) || protocol.ValueKind != JsonValueKind.Object)
            return new ArcError("ARC_ERR_PROTOCOL_MISSING", "ARC server response is missing protocol metadata.");

        // The server's own protocol_version must be present and within 1..1. A missing or
        // non-integer value is rejected just like an out-of-range one.
        if (!TryGetInt(protocol, "protocol_version", out int serverProtocol) || serverProtocol < MinSupportedProtocolVersion || serverProtocol > MaxSupportedProtocolVersion)
            return new ArcError("ARC_ERR_PROTOCOL_UNSUPPORTED", "ARC server protocol version is not supported by this SDK.");

        // When the server omits its client range, the range collapses to the server's own version.
        // The check fails only when the ranges don't overlap. For example, a server range of 2..3
        // against the SDK's 1..1 gives min 2 > 1, so the response is unsupported.
        int min = TryGetInt(protocol, "min_client_protocol", out int minClient) ? minClient : serverProtocol;
        int max = TryGetInt(protocol, "max_client_protocol", out int maxClient) ? maxClient : serverProtocol;
        if (min > MaxSupportedProtocolVersion || max < MinSupportedProtocolVersion)
            return new ArcError("ARC_ERR_PROTOCOL_UNSUPPORTED", "This ARC SDK protocol version is not supported by the server.");

        // api_version is optional here. Only a string that differs ordinally from "v1" is
        // rejected, so a missing or non-string value passes.
        if (protocol.TryGetProperty("api_version", out JsonElement api)
            && api.ValueKind == JsonValueKind.String
            && !string.Equals(api.GetString(), ApiVersion, StringComparison.Ordinal))
            return new ArcError("ARC_ERR_PROTOCOL_UNSUPPORTED", "ARC API version is not supported by this SDK.");

        return null;
    }

    static public ArcError PayloadError(JsonElement payload, string kind)
    {
        // Any kind other than manifest or public_content_keys, including an unknown string, is
        // checked as a license payload.
        int expected = kind switch
        {
            "manifest" => ManifestPayloadVersion,
            "public_content_keys" => PublicContentKeysPayloadVersion,
            _ => LicensePayloadVersion
        };
        string unsupportedCode = kind switch
        {
            "manifest" => "ARC_ERR_MANIFEST_PAYLOAD_UNSUPPORTED",
            "public_content_keys" => "ARC_ERR_PUBLIC_CONTENT_KEYS_PAYLOAD_UNSUPPORTED",
            _ => "ARC_ERR_LICENSE_PAYLOAD_UNSUPPORTED"
        };

        // The top-level v field is mandatory. For example, a manifest with v = 2 fails against
        // ManifestPayloadVersion 1.
        if (!TryGetInt(payload, "v", out int v) || v != expected)
            return new ArcError(unsupportedCode, "ARC " + kind + " payload version is not supported by this SDK.");

        // An absent or null protocol block is accepted, so a payload carrying only v passes. Once
        // present, the block must be an object, and its fields are checked.
        if (!payload.TryGetProperty("protocol", out JsonElement protocol) || protocol.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (protocol.ValueKind != JsonValueKind.Object)
            return new ArcError(unsupportedCode, "ARC " + kind + " protocol metadata is invalid.");
        if (protocol.TryGetProperty("api_version", out JsonElement api)
            && api.ValueKind == JsonValueKind.String
            && !string.Equals(api.GetString(), ApiVersion, StringComparison.Ordinal))
            return new ArcError(unsupportedCode, "ARC " + kind + " API version is not supported by this SDK.");

        if (!TryGetInt(protocol, "protocol_version", out int protocolVersion) || protocolVersion < MinSupportedProtocolVersion || protocolVersion > MaxSupportedProtocolVersion)
            return new ArcError(unsupportedCode, "ARC " + kind + " protocol version is not supported by this SDK.");
        // payload_version must repeat the expected version. A kind given as a string must equal
        // the kind argument exactly.
        if (!TryGetInt(protocol, "payload_version", out int payloadVersion) || payloadVersion != expected)
            return new ArcError(unsupportedCode, "ARC " + kind + " payload metadata does not match the supported version.");
        if (protocol.TryGetProperty("kind", out JsonElement protocolKind)
            && protocolKind.ValueKind == JsonValueKind.String
            && !string.Equals(protocolKind.GetString(), kind, StringComparison.Ordinal))
            return new ArcError(unsupportedCode, "ARC " + kind + " payload kind does not match.");

        return null;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string such as "1", parsed with the invariant culture.
    /// Fractions, values outside int range, other kinds and a missing property return false with
    /// value 0.
    /// </summary>
    static bool TryGetInt(JsonElement source, string property, out int value)
    {
        value = 0;
        if (!source.TryGetProperty(property, out JsonElement raw))
            return false;

        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out value))
            return true;

        if (raw.ValueKind == JsonValueKind.String && int.TryParse(raw.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;

        return false;
    }

    /// <summary>
    /// Sent only through ClientInfo; the query string built by AppendClientQuery carries no
    /// capabilities.
    /// </summary>
    static public readonly string[] ClientCapabilities = new[]
    {
        "signed_license_v1",
        "signed_manifest_v1",
        "payload_version_v1",
        "client_protocol_metadata_v1",
        "machine_binding_v1",
        "public_downloads_v1",
        "free_or_demo_runtime_v1",
        "license_gated_full_v1",
        "activation_expected_channel_v1",
        "first_activation_deadline_v1",
        "key_id_v1",
        "license_version_range_v1",
        "license_identifier_claims_v1",
        "build_identifier_any_of_v1",
        "silent_revocation_check_v1",
        "runtime_online_always_v1",
        "content_key_bundle_v1",
        "public_content_key_bundle_v1",
        "public_online_content_key_bundle_v1"
    };
}
