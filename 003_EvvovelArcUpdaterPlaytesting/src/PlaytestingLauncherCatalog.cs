using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// The launcher's catalog as the signed-in account sees it on one platform. The server lists what
/// a slot is; where it goes on this machine (PlaytestingCatalogSlot's folders) is decided locally.
/// </summary>
public sealed record PlaytestingLauncherCatalog
{
    /// <summary>The HTTPS origin trailer and poster paths resolve against; empty when none.</summary>
    [JsonPropertyName("media_origin")]
    public string MediaOrigin { get; init; } = "";

    [JsonPropertyName("slots")]
    public IReadOnlyList<PlaytestingLauncherCatalogEntry> Slots { get; init; } = [];
}

/// <summary>One catalog slot on the wire, with what the updater window shows beside its builds.</summary>
public sealed record PlaytestingLauncherCatalogEntry
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = "";
    [JsonPropertyName("windows_display_name")] public string WindowsDisplayName { get; init; } = "";
    [JsonPropertyName("product_name")] public string ProductName { get; init; } = "";
    [JsonPropertyName("edition_name")] public string EditionName { get; init; } = "";
    [JsonPropertyName("edition_directory_name")] public string EditionDirectoryName { get; init; } = "";
    [JsonPropertyName("channel_name")] public string ChannelName { get; init; } = "";
    [JsonPropertyName("publisher")] public string Publisher { get; init; } = "";
    [JsonPropertyName("artwork_url")] public string? ArtworkUrl { get; init; }
    [JsonPropertyName("homepage_url")] public string HomepageUrl { get; init; } = "";
    [JsonPropertyName("product_slug")] public string ProductSlug { get; init; } = "";
    [JsonPropertyName("edition_slug")] public string EditionSlug { get; init; } = "";
    [JsonPropertyName("channel_key")] public string ChannelKey { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    /// <summary>Why this account sees the slot: an access.* key of the updater's texts.</summary>
    [JsonPropertyName("access_kind")] public string AccessKind { get; init; } = "";
    /// <summary>Notes of the current build, in the language the catalog was asked in.</summary>
    [JsonPropertyName("release_notes")] public string ReleaseNotes { get; init; } = "";
    /// <summary>Folder names earlier updaters installed this slot under, beside the edition folder.</summary>
    [JsonPropertyName("legacy_directory_names")] public IReadOnlyList<string> LegacyDirectoryNames { get; init; } = [];
    /// <summary>Set when the account may only buy the slot; such a slot is shown but not installed.</summary>
    [JsonPropertyName("store_offer")] public PlaytestingLauncherStoreOffer? StoreOffer { get; init; }
    [JsonPropertyName("current_build")] public PlaytestingLauncherBuild? CurrentBuild { get; init; }
    [JsonPropertyName("builds")] public IReadOnlyList<PlaytestingLauncherBuild> Builds { get; init; } = [];
    [JsonPropertyName("trailers")] public IReadOnlyList<PlaytestingLauncherTrailer> Trailers { get; init; } = [];
}

/// <summary>Where a slot the account does not hold can be bought, and for which systems.</summary>
public sealed record PlaytestingLauncherStoreOffer
{
    [JsonPropertyName("purchase_url")] public string PurchaseUrl { get; init; } = "";
    [JsonPropertyName("platforms")] public string Platforms { get; init; } = "";
}
