/*
 * Describes one installable playtesting edition: its display names, slugs, channel, platform,
 * current and available builds, and its default and older install directories.
 */
namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>Eine installierbare Playtesting-Fassung unter einem normierten Produktpfad.</summary>
public sealed record PlaytestingCatalogSlot(
    string Id,
    string DisplayName,
    string WindowsDisplayName,
    string ProductName,
    string EditionName,
    string EditionDirectoryName,
    string ChannelName,
    string Publisher,
    string? ArtworkUrl,
    string HomepageUrl,
    string ProductSlug,
    string EditionSlug,
    string ChannelKey,
    string Platform,
    PlaytestingLauncherBuild CurrentBuild,
    IReadOnlyList<PlaytestingLauncherBuild> Builds,
    string DefaultInstallDirectory,
    IReadOnlyList<string> LegacyInstallDirectories)
{
    /// <summary>
    /// Defaults to an empty list, so a slot created without trailers never holds null here.
    /// </summary>
    public IReadOnlyList<PlaytestingLauncherTrailer> Trailers { get; init; } =
        Array.Empty<PlaytestingLauncherTrailer>();
}
