using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// The updater's own release for one platform: the archive to fetch and what the unpacked package
/// must look like (PlaytestingDesktopPackage checks it).
/// </summary>
public sealed record PlaytestingSelfUpdateRelease
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }

    /// <summary>Lower-case hex; VerifyArchiveAsync compares it ordinally.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    /// <summary>Archive path of the executable, e.g. "Playtesting-Updater/Playtesting-Updater".</summary>
    [JsonPropertyName("entry_point")]
    public string EntryPoint { get; init; } = "";

    /// <summary>"apple-developer-id" asks for a codesign check; any other kind has none.</summary>
    [JsonPropertyName("signature_kind")]
    public string SignatureKind { get; init; } = "";

    [JsonPropertyName("apple_team_id")]
    public string AppleTeamId { get; init; } = "";

    [JsonPropertyName("bundle_id")]
    public string BundleId { get; init; } = "";

    /// <summary>Absolute, or relative to the launcher's base URL.</summary>
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; init; } = "";
}
