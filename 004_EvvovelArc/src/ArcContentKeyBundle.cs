/*
 * Records that mirror a JSON key bundle: a top-level bundle with its metadata, one machine
 * binding, and a list of entries that each hold a wrapped key. System.Text.Json reads and writes
 * them through the JsonPropertyName attributes, which map each positional property to its
 * snake_case field name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evvovel.Arc;

/// <summary>
/// Version maps to the short JSON name "v", and IssuedAt stays a raw string, so deserializing does
/// not parse it as a date.
/// </summary>
public sealed record ArcContentKeyBundle(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("activation_id")] string ActivationId,
    [property: JsonPropertyName("machine_binding")] ArcContentKeyBundleMachineBinding MachineBinding,
    [property: JsonPropertyName("issued_at")] string IssuedAt,
    [property: JsonPropertyName("keys")] List<ArcContentKeyBundleEntry> Keys);

public sealed record ArcContentKeyBundleMachineBinding(
    [property: JsonPropertyName("fingerprint_hash")] string FingerprintHash,
    [property: JsonPropertyName("install_id_hash")] string InstallIdHash);

/// <summary>
/// Each entry holds its key only in wrapped form, with no raw byte array as in ArcContentKey.
/// </summary>
public sealed record ArcContentKeyBundleEntry(
    [property: JsonPropertyName("content_id")] string ContentId,
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("package_id")] string PackageId,
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("wrapped_key")] ArcContentKeyWrappedKey WrappedKey);

public sealed record ArcContentKeyWrappedKey(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("key_b64")] string KeyB64);
