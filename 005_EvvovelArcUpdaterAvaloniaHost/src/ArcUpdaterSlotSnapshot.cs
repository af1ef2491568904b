/*
 * Carries one slot's identity, version, install and update-plan data as required positional
 * parameters. Store-offer, branding, media, customization and feedback details are optional
 * init-only properties that callers can set with an object initializer or a `with` expression.
 * Unset properties fall back to empty strings, empty arrays, false or null.
 */
using System;
using System.Collections.Generic;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Fonts.Inter;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// Immutable projection of one slot safe to carry into the
/// Avalonia lobby.
/// </summary>
public sealed record ArcUpdaterSlotSnapshot(
    string Id,
    string DisplayName,
    string ReleaseTrack,
    string InstallDirectory,
    string EntryPointPath,
    string InstalledVersion,
    int InstalledBuild,
    string AvailableVersion,
    int AvailableBuild,
    string Status,
    bool CanUpdate,
    bool CanStart,
    long DownloadBytes,
    IReadOnlyList<ArcUpdaterPlanLine> Plan,
    IReadOnlyList<ArcUpdaterVersionChoice> AvailableVersions,
    long SelectedArtifactId,
    bool SelectedIsArchived)
{
    public bool IsStoreOffer { get; init; }
    /// <summary>
    /// Unset text properties from here down default to an empty string rather than null.
    /// </summary>
    public string PurchaseUrl { get; init; } = "";
    public string OfferPlatforms { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string EditionName { get; init; } = "";
    public string EditionDirectoryName { get; init; } = "";
    public string ChannelName { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string ArtworkUrl { get; init; } = "";
    /// <summary>
    /// Defaults to the shared empty array, so an unset list reads as zero items rather than null.
    /// </summary>
    public IReadOnlyList<PlaytestingLauncherTrailer> Trailers { get; init; } = Array.Empty<PlaytestingLauncherTrailer>();
    /// <summary>
    /// Unlike its neighbours, this has no default and stays null when not set.
    /// </summary>
    public Uri? MediaOrigin { get; init; }
    public string HomepageUrl { get; init; } = "";
    public IReadOnlyList<ArcUpdaterCustomizationLine> Customizations { get; init; } = Array.Empty<ArcUpdaterCustomizationLine>();
    public bool CanResetCustomizations { get; init; }
    public string AccessKind { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public bool CanSubmitFeedback { get; init; }
}
