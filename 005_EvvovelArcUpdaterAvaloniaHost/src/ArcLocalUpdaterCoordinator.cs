/*
 * Serves the install slots of a local configuration, where each operation rebuilds its view from
 * disk. The view comes from the slot's manifest, loaded through ArcSignedUpdateManifest, and the
 * state file in the install directory, turned into a plan and then into a snapshot for the UI. The
 * constructor loads the slot layout, and only slots that have a configured feed are exposed.
 * Updates and customization resets apply a plan with the update engine, reading files from the
 * feed's source directory, and then inspect again so the returned snapshot reflects what is now on
 * disk. Changing the install directory replaces the shared layout field and saves it before
 * inspecting.
 */
using System.Diagnostics;
using Evvovel.Arc.Updater;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public sealed class ArcLocalUpdaterCoordinator : IArcUpdaterCoordinator
{
    private readonly ArcUpdaterRuntimeConfiguration configuration;
    /// <summary>
    /// Not readonly because ChangeInstallDirectoryAsync swaps in a new layout, and every later slot
    /// lookup reads this field.
    /// </summary>
    private ArcSlotLayout layout;

    public ArcLocalUpdaterCoordinator(ArcUpdaterRuntimeConfiguration configuration)
    {
        this.configuration = configuration;
        layout = ArcSlotLayout.Load(configuration.LayoutPath);
        // Each feed's slot id goes through RequireSlot once at construction, so the layout is
        // checked against the feeds before any operation runs.
        foreach (string id in configuration.Feeds.Keys)
            layout.RequireSlot(id);
    }

    public string DisplayName => configuration.DisplayName;
    public string Mode => configuration.Mode;
    /// <summary>
    /// Picks the install directory of the first feed-backed slot in layout order; with no such slot
    /// it falls back to the layout file's directory, then to the layout path itself.
    /// </summary>
    public string DefaultInstallDirectory => SlotIds.Select(id => layout.RequireSlot(id).InstallDirectory).FirstOrDefault() ?? Path.GetDirectoryName(configuration.LayoutPath) ?? configuration.LayoutPath;
    /// <summary>
    /// Keeps the layout's slot order and hides layout slots that have no feed.
    /// </summary>
    public IReadOnlyList<string> SlotIds => layout.Slots.Where(slot => configuration.Feeds.ContainsKey(slot.Id)).Select(slot => slot.Id).ToArray();
    public bool CanLogout => false;
    public bool CanUninstall => false;

    public ArcUpdaterSlotSnapshot DescribeSlot(string slotId)
    {
        ArcInstallationSlot slot = layout.RequireSlot(slotId);
        // Builds a placeholder with phase "loading" and empty plan and version lists, without
        // reading the manifest or state, so a slot can be shown before InspectAsync finishes.
        return new ArcUpdaterSlotSnapshot(slot.Id, slot.DisplayName, "", slot.InstallDirectory, "", "", 0, "", 0, "loading", false, false, 0, Array.Empty<ArcUpdaterPlanLine>(), Array.Empty<ArcUpdaterVersionChoice>(), 0, false);
    }
    /// <summary>
    /// Local mode has nothing to fetch, so forceRefresh is ignored and only cancellation is
    /// honoured.
    /// </summary>
    public Task PrepareAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
    public async Task<ArcUpdaterSlotSnapshot> InspectAsync(string slotId, CancellationToken cancellationToken = default) => Snapshot(await ContextAsync(slotId, cancellationToken));

    public async Task<ArcUpdaterSlotSnapshot> UpdateAsync(string slotId, IArcUpdateObserver observer, CancellationToken cancellationToken = default)
    {
        var context = await ContextAsync(slotId, cancellationToken);
        // Applies the plan built by ContextAsync with files from the feed's source directory, then
        // inspects again rather than reusing the pre-update context.
        await new ArcUpdateEngine().ApplyAsync(context.Plan, new ArcDirectoryUpdateSource(context.Feed.SourceDirectory), observer, cancellationToken);
        return await InspectAsync(slotId, cancellationToken);
    }

    public async Task<ArcUpdaterCustomizationResetOutcome> ResetCustomizationsAsync(string slotId, IArcUpdateObserver observer, CancellationToken cancellationToken = default)
    {
        var context = await ContextAsync(slotId, cancellationToken);
        // Plans again with RestoreCustomizations set, so locally changed files come back as
        // Install or Update actions instead of being preserved.
        var plan = new ArcUpdatePlanner().Create(
            context.Manifest,
            context.State,
            context.Slot,
            new ArcUpdatePlanOptions(RestoreCustomizations: true));
        // The number of Install and Update items is reported as the restored-file count; at zero
        // the engine is not run and no backup directory is returned.
        int restoredFiles = plan.Items.Count(item => item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update);
        if (restoredFiles == 0)
            return new ArcUpdaterCustomizationResetOutcome(Snapshot(context), 0);
        ArcUpdateResult result = await new ArcUpdateEngine().ApplyAsync(
            plan,
            new ArcDirectoryUpdateSource(context.Feed.SourceDirectory),
            observer,
            cancellationToken);
        return new ArcUpdaterCustomizationResetOutcome(
            await InspectAsync(slotId, cancellationToken),
            restoredFiles,
            result.BackupDirectory);
    }

    public async Task<ArcUpdaterSlotSnapshot> ChangeInstallDirectoryAsync(string slotId, string directory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The new layout is saved to the configured path before inspecting, so the snapshot and
        // any later call see the new directory.
        layout = layout.WithInstallDirectory(slotId, directory);
        layout.SaveAtomic(configuration.LayoutPath);
        return await InspectAsync(slotId, cancellationToken);
    }

    public async Task<ArcUpdaterSlotSnapshot> SelectBuildAsync(string slotId, long artifactId, CancellationToken cancellationToken = default)
    {
        // Snapshots here offer a single version choice taken from the manifest build, so selection
        // only succeeds when the requested id equals the snapshot's selected id and otherwise
        // throws.
        ArcUpdaterSlotSnapshot snapshot = await InspectAsync(slotId, cancellationToken);
        if (snapshot.SelectedArtifactId != artifactId)
            throw new ArcUpdateException("ARC_ERR_BUILD_NOT_FOUND", "Der gewählte Build ist für diesen Installationsslot nicht verfügbar.");
        return snapshot;
    }

    public async Task StartAsync(string slotId, CancellationToken cancellationToken = default)
    {
        var context = await ContextAsync(slotId, cancellationToken);
        ArcUpdaterSlotSnapshot snapshot = Snapshot(context);
        if (!snapshot.CanStart) throw new ArcUpdateException("ARC_ERR_INSTALLATION_NOT_READY", "Die Installation ist noch nicht vollständig startbereit.");
        string workingDirectory = context.Slot.InstallDirectory;
        // A relative working directory is resolved like a file path: a probe file name is
        // appended, resolved under the install directory, and its parent is taken, falling back to
        // the install directory.
        if (context.Manifest.Launcher.WorkingDirectory != ".")
            workingDirectory = Path.GetDirectoryName(ArcUpdatePaths.Resolve(context.Slot.InstallDirectory, context.Manifest.Launcher.WorkingDirectory + "/.arc-working-directory-probe")) ?? context.Slot.InstallDirectory;
        // UseShellExecute is false so the entry point runs directly; disposing the Process object
        // only releases the handle and does not stop the started program.
        using var process = Process.Start(new ProcessStartInfo { FileName = snapshot.EntryPointPath, WorkingDirectory = workingDirectory, UseShellExecute = false });
        if (process is null) throw new ArcUpdateException("ARC_ERR_START_FAILED", "Das Hauptprogramm konnte nicht gestartet werden.");
    }
    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
    public Task<ArcUpdaterUninstallOutcome> UninstallAsync(string slotId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Always throws after the cancellation check, matching CanUninstall being false.
        throw new ArcUpdateException("ARC_ERR_UNINSTALL_UNAVAILABLE", "Die Deinstallation ist im lokalen Referenzmodus nicht verfügbar.");
    }

    /// <summary>
    /// Runs in a fixed order: slot, feed, manifest, layout check against the manifest, state from
    /// .arc-state.json, plan. Nothing is cached, so every call sees the current files.
    /// </summary>
    private async Task<CoordinatorContext> ContextAsync(string slotId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArcInstallationSlot slot = layout.RequireSlot(slotId);
        if (!configuration.Feeds.TryGetValue(slot.Id, out ArcUpdaterFeed? feed))
            throw new ArcUpdateException("ARC_ERR_UPDATER_FEED_MISSING", "Für den Installationsslot fehlt eine Updatequelle.");
        ArcUpdateManifest manifest = await ArcSignedUpdateManifest.LoadAsync(feed.ManifestPath, cancellationToken);
        layout.ValidateForManifest(slot, manifest);
        ArcUpdateState state = ArcUpdateStateStore.Load(Path.Combine(slot.InstallDirectory, ".arc-state.json"));
        ArcUpdatePlan plan = new ArcUpdatePlanner().Create(manifest, state, slot);
        return new CoordinatorContext(slot, feed, manifest, state, plan);
    }
    private static ArcUpdaterSlotSnapshot Snapshot(CoordinatorContext context)
    {
        // A change is needed when any path rename is pending or any item must be installed or
        // updated.
        bool needsChange = context.Plan.PathRenames.Count > 0 || context.Plan.Items.Any(item => item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update);
        // The target counts as changed when the build number differs or the version string differs
        // by ordinal comparison.
        bool targetChanged = context.State.Build != context.Manifest.Build || !string.Equals(context.State.Version, context.Manifest.Version, StringComparison.Ordinal);
        // An empty entry point in the state yields "", and the snapshot then shows the plan's
        // entry point path instead.
        string entry = context.State.EntryPoint.Length == 0 ? "" : ArcUpdatePaths.Resolve(context.Slot.InstallDirectory, context.State.EntryPoint);
        string workingDirectory = context.Manifest.Launcher.WorkingDirectory == "."
            ? context.Slot.InstallDirectory
            : Path.GetDirectoryName(ArcUpdatePaths.Resolve(context.Slot.InstallDirectory, context.Manifest.Launcher.WorkingDirectory + "/.arc-working-directory-probe")) ?? "";
        // Verified needs every condition: status ready or needs_attention, no pending renames, an
        // existing entry file and working directory, and an entry file SHA-256 that matches the
        // baseline hash, ignoring hex case. The file is hashed on every snapshot.
        bool verified = context.State.Status is "ready" or "needs_attention" &&
            context.Plan.PathRenames.Count == 0 &&
            entry.Length > 0 &&
            File.Exists(entry) &&
            Directory.Exists(workingDirectory) &&
            context.State.BaselineSha256.TryGetValue(context.State.EntryPoint, out string? knownHash) &&
            ArcUpdatePlanner.Sha256File(entry).Equals(knownHash, StringComparison.OrdinalIgnoreCase);
        // Precedence runs conflicts, then build 0, then needed changes, then customizations.
        // Example: state and manifest both at build 7 with the same version but one file missing
        // gives an Install item and a target that has not changed, so the phase is
        // "repair_available".
        string phase = context.Plan.HasConflicts ? "needs_attention" :
            context.State.Build == 0 ? "not_installed" :
            needsChange ? targetChanged ? "update_available" : "repair_available" :
            context.Plan.HasPreservedCustomizations ? "current_customized" :
            "current";
        return new ArcUpdaterSlotSnapshot(
            context.Slot.Id,
            context.Slot.DisplayName,
            context.Manifest.Launcher.ReleaseTrack,
            context.Slot.InstallDirectory,
            entry.Length > 0 ? entry : context.Plan.EntryPointPath,
            context.State.Version,
            context.State.Build,
            context.Manifest.Version,
            context.Manifest.Build,
            phase,
            needsChange && !context.Plan.HasBlockingConflicts,
            verified,
            context.Plan.DownloadBytes,
            context.Plan.Items.Where(item => item.Action != ArcUpdateAction.Keep)
                .Select(item => new ArcUpdaterPlanLine(item.Path, item.Action, item.Reason)).ToArray(),
            new[] { new ArcUpdaterVersionChoice(context.Manifest.Build, context.Manifest.Version, context.Manifest.Build, true, false, DateTimeOffset.MinValue) },
            context.Manifest.Build,
            false)
        {
            // A reset is offered whenever customizations are preserved or the plan has conflicts.
            Customizations = context.Plan.Customizations.Select(item =>
                new ArcUpdaterCustomizationLine(item.Path, item.Kind, item.Policy)).ToArray(),
            CanResetCustomizations = context.Plan.HasPreservedCustomizations || context.Plan.HasConflicts
        };
    }

    /// <summary>
    /// Bundles the per-call values that ContextAsync gathers, so Snapshot and the operations share
    /// one consistent read.
    /// </summary>
    private sealed record CoordinatorContext(
        ArcInstallationSlot Slot,
        ArcUpdaterFeed Feed,
        ArcUpdateManifest Manifest,
        ArcUpdateState State,
        ArcUpdatePlan Plan);
}
