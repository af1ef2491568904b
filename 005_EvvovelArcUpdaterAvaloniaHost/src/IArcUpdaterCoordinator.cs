namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// What the updater window drives: the local reference mode (ArcLocalUpdaterCoordinator) and the
/// online Playtesting mode (ArcPlaytestingUpdaterCoordinator) behind one surface.
/// </summary>
public interface IArcUpdaterCoordinator
{
    string DisplayName { get; }

    /// <summary>"local_fixture" for the local reference mode; anything else is an online mode.</summary>
    string Mode { get; }

    string DefaultInstallDirectory { get; }

    /// <summary>The slots the window lists, in the order it lists them.</summary>
    IReadOnlyList<string> SlotIds { get; }

    bool CanLogout { get; }

    bool CanUninstall { get; }

    /// <summary>
    /// The signed-in account, or null where the mode has none (the local mode signs nobody in).
    /// </summary>
    ArcUpdaterAccountSnapshot? Account => null;

    /// <summary>A cheap placeholder for a slot before it has been inspected.</summary>
    ArcUpdaterSlotSnapshot DescribeSlot(string slotId);

    /// <summary>Loads what SlotIds and DescribeSlot need; forceRefresh asks again even if loaded.</summary>
    Task PrepareAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

    Task<ArcUpdaterSlotSnapshot> InspectAsync(string slotId, CancellationToken cancellationToken = default);

    /// <summary>Installs, updates or repairs the slot as its plan says, reporting to observer.</summary>
    Task<ArcUpdaterSlotSnapshot> UpdateAsync(string slotId, IArcUpdateObserver observer, CancellationToken cancellationToken = default);

    Task<ArcUpdaterCustomizationResetOutcome> ResetCustomizationsAsync(string slotId, IArcUpdateObserver observer, CancellationToken cancellationToken = default);

    Task<ArcUpdaterSlotSnapshot> ChangeInstallDirectoryAsync(string slotId, string directory, CancellationToken cancellationToken = default);

    Task<ArcUpdaterSlotSnapshot> SelectBuildAsync(string slotId, long artifactId, CancellationToken cancellationToken = default);

    Task StartAsync(string slotId, CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);

    Task<ArcUpdaterUninstallOutcome> UninstallAsync(string slotId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The slot after a reset, how many files were restored, and where the replaced files were
/// backed up (null when nothing was backed up).
/// </summary>
public sealed record ArcUpdaterCustomizationResetOutcome(
    ArcUpdaterSlotSnapshot Snapshot,
    int RestoredFiles,
    string? BackupDirectory = null);

/// <summary>
/// How an uninstall ended: the files removed, and whether the install folder stays behind because
/// it still holds the player's own files.
/// </summary>
public sealed record ArcUpdaterUninstallOutcome(
    int RemovedFiles,
    bool InstallDirectoryRemains,
    string InstallDirectory);
