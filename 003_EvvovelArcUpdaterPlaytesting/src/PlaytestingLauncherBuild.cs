using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// One build of a catalog slot as the launcher lists it: the artifact the updater can select and
/// the archive it downloads.
/// </summary>
public sealed record PlaytestingLauncherBuild
{
    [JsonPropertyName("artifact_id")]
    public long ArtifactId { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("build")]
    public long Build { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "";

    [JsonPropertyName("published_at")]
    public DateTimeOffset PublishedAt { get; init; }

    [JsonPropertyName("archived")]
    public bool IsArchived { get; init; }

    [JsonPropertyName("archive_url")]
    public string ArchiveUrl { get; init; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }

    /// <summary>Lower-case hex, as the updater compares it.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
}
