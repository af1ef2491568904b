using System.Text.Json;

namespace Evvovel.Arc;

/// <summary>Options for the signed and packaged formats: their records name every JSON key.</summary>
public static class ArcJson
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>Options for the key files this SDK writes and reads back.</summary>
public static class ArcJsonStore
{
    // Key files name every JSON key too, so they read with the same options as the signed formats.
    public static readonly JsonSerializerOptions Options = ArcJson.Options;
    public static readonly JsonSerializerOptions Indented = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
}

/// <summary>Plain base64 as the ARCPAK format stores nonces; the base64url decoder also reads it.</summary>
public static class ArcBase64
{
    public static byte[] Decode(string value) => ArcLicenseVerifier.Base64UrlDecode(value);
}

/// <summary>Base64url without padding, as the key files and bundle payloads carry it.</summary>
public static class Base64Url
{
    public static byte[] Decode(string value) => ArcLicenseVerifier.Base64UrlDecode(value);
}
