namespace Evvovel.Arc.Updater.AvaloniaHost;

using System.ComponentModel;
using System.Globalization;
using Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// State behind UpdaterWindow: the coordinator's slots, the selected slot's latest snapshot, what
/// runs and how far it got, and the last failed step. It is the engine's observer, so progress
/// arrives here; observer calls may come off the UI thread, and the window posts its refresh.
/// </summary>
public sealed class UpdaterViewModel : INotifyPropertyChanged, IArcUpdateObserver
{
    private readonly Dictionary<string, ArcUpdaterSlotSnapshot> snapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> failedInspections = new(StringComparer.OrdinalIgnoreCase);
    private string selectedId = "";
    private bool inspectionFailed;

    public UpdaterViewModel(IArcUpdaterCoordinator coordinator)
        : this(coordinator, new UpdaterTextCatalog(CultureInfo.CurrentUICulture.Name))
    {
    }

    public UpdaterViewModel(IArcUpdaterCoordinator coordinator, UpdaterTextCatalog texts)
    {
        Coordinator = coordinator;
        Texts = texts;
        Activity = texts.Resolve("activity.preparing");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after the coordinator signed the account out; App shows the login again.</summary>
    public event Action? SignedOut;

    public IArcUpdaterCoordinator Coordinator { get; }
    public UpdaterTextCatalog Texts { get; }
    public bool IsBusy { get; private set; }
    public string Activity { get; private set; }
    public double Progress { get; private set; }
    public string ProgressText { get; private set; } = "";
    public bool ShowsProgress { get; private set; }

    /// <summary>The failed step's title key ("" while nothing failed), its message and its code.</summary>
    public string ErrorTitleKey { get; private set; } = "";
    public string ErrorMessage { get; private set; } = "";
    public string ErrorCode { get; private set; } = "";

    public IReadOnlyList<string> SlotIds { get; private set; } = Array.Empty<string>();
    public string SelectedId => selectedId;

    /// <summary>The selected slot as last inspected, or its placeholder before that; null without slots.</summary>
    public ArcUpdaterSlotSnapshot? Selected => selectedId.Length == 0 ? null : Snapshot(selectedId);

    public ArcUpdaterSlotSnapshot Snapshot(string slotId) =>
        snapshots.TryGetValue(slotId, out var snapshot) ? snapshot : Coordinator.DescribeSlot(slotId);

    public bool InspectionFailed(string slotId) => failedInspections.Contains(slotId);

    /// <summary>
    /// The main action's catalogue key: install, update (switch for an older build), repair, or
    /// start; "" when the snapshot allows none of them.
    /// </summary>
    public string MainActionKey => Selected switch
    {
        null => "",
        { CanUpdate: true, SelectedIsArchived: true } => "action.switch",
        { CanUpdate: true, Status: "not_installed" } => "action.install",
        { CanUpdate: true, Status: "repair_available" } => "action.repair",
        { CanUpdate: true, InstalledBuild: 0 } => "action.install",
        { CanUpdate: true } => "action.update",
        { CanStart: true } => "action.start",
        _ => "",
    };

    /// <summary>The status title and message keys for a snapshot's phase.</summary>
    public static (string Title, string Message) StatusKeys(ArcUpdaterSlotSnapshot snapshot) => snapshot switch
    {
        // A store offer is never installable; its panel carries the offer's own message.
        { IsStoreOffer: true } => ("offer.title", ""),
        { SelectedIsArchived: true, CanUpdate: true } => ("status.archive.title", "status.archive.message"),
        { Status: "not_installed" } => ("status.not_installed.title", "status.not_installed.message"),
        { Status: "update_available" } => ("status.update.title",
            snapshot.Customizations.Count > 0 ? "status.update.customized_message" : "status.update.message"),
        { Status: "repair_available" } => ("status.repair.title", "status.repair.message"),
        { Status: "current" } => ("status.current.title", "status.current.message"),
        { Status: "current_customized" } => ("status.current_customized.title", "status.current_customized.message"),
        { Status: "needs_attention" } => ("status.attention.title", "status.attention.message"),
        _ => ("status.loading.title", ""),
    };

    /// <summary>The short state a slot shows in the library list.</summary>
    public string SlotStateKey(string slotId)
    {
        if (failedInspections.Contains(slotId)) return "slot.state.error";
        var snapshot = Snapshot(slotId);
        return snapshot switch
        {
            { SelectedIsArchived: true, CanUpdate: true } => "slot.state.archive",
            { Status: "not_installed" } => "slot.state.new",
            { Status: "update_available" } => "slot.state.update",
            { Status: "repair_available" } => "slot.state.repair",
            { Status: "current" } => "slot.state.current",
            { Status: "current_customized" } => "slot.state.customized",
            { Status: "needs_attention" } => "slot.state.attention",
            _ => "",
        };
    }

    /// <summary>Loads the slot list and inspects the first slot.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        RunAsync("status.error_title", "activity.preparing", async () =>
        {
            await Coordinator.PrepareAsync(false, cancellationToken);
            LoadSlots();
            if (selectedId.Length > 0) await InspectSelectedAsync(cancellationToken);
            Activity = T(SlotIds.Count == 0 ? "activity.none" : "activity.ready");
        });

    public Task SelectAsync(string slotId, CancellationToken cancellationToken = default)
    {
        if (IsBusy || string.Equals(slotId, selectedId, StringComparison.OrdinalIgnoreCase)) return Task.CompletedTask;
        selectedId = slotId;
        return RunAsync("status.inspection_failed.title", "activity.checking", async () =>
        {
            await InspectSelectedAsync(cancellationToken);
            Activity = T("activity.ready");
        });
    }

    /// <summary>Check again: the coordinator reloads what it knows and the slot is inspected anew.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) =>
        RunAsync("status.inspection_failed.title", "activity.checking", async () =>
        {
            await Coordinator.PrepareAsync(true, cancellationToken);
            LoadSlots();
            if (selectedId.Length > 0) await InspectSelectedAsync(cancellationToken);
            Activity = T("activity.checked");
        });

    /// <summary>Runs what MainActionKey names: an install, update, switch or repair, or the start.</summary>
    public Task RunMainActionAsync(CancellationToken cancellationToken = default)
    {
        var key = MainActionKey;
        var slot = selectedId;
        if (key == "action.start")
        {
            return RunAsync("status.start_failed.title", "activity.ready", async () =>
            {
                await Coordinator.StartAsync(slot, cancellationToken);
                Activity = T("activity.started");
            });
        }
        if (key.Length == 0) return Task.CompletedTask;
        var failedTitle = key == "action.install" ? "status.install_failed.title" : "status.update_failed.title";
        return RunAsync(failedTitle, "activity.update_preparing", async () =>
        {
            ShowsProgress = true;
            var snapshot = await Coordinator.UpdateAsync(slot, this, cancellationToken);
            Store(snapshot);
            Activity = T(snapshot.Status == "needs_attention" ? "activity.update_attention"
                : snapshot.Customizations.Count > 0 ? "activity.update_success_customized"
                : "activity.update_success");
        });
    }

    public Task ChangeInstallDirectoryAsync(string directory, CancellationToken cancellationToken = default)
    {
        var slot = selectedId;
        return RunAsync("status.folder_failed.title", "activity.path_checking", async () =>
        {
            try
            {
                Store(await Coordinator.ChangeInstallDirectoryAsync(slot, directory, cancellationToken));
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested &&
                string.Equals(Coordinator.DescribeSlot(slot).InstallDirectory, Path.GetFullPath(directory), StringComparison.Ordinal))
            {
                // The coordinator took the folder and then failed inspecting the slot there, so
                // the failure is the inspection's, not the folder change's.
                MarkInspectionFailed(slot);
                throw;
            }
            Activity = T("activity.path_saved");
        });
    }

    public Task SelectBuildAsync(long artifactId, CancellationToken cancellationToken = default)
    {
        var slot = selectedId;
        return RunAsync("status.error_title", "activity.archive_checking", async () =>
        {
            var snapshot = await Coordinator.SelectBuildAsync(slot, artifactId, cancellationToken);
            Store(snapshot);
            Activity = T(snapshot.SelectedIsArchived ? "activity.archive_selected" : "activity.current_selected");
        });
    }

    /// <summary>Restores the original files; the window asks for consent before calling this.</summary>
    public Task ResetCustomizationsAsync(CancellationToken cancellationToken = default)
    {
        var slot = selectedId;
        return RunAsync("status.customization_reset_failed.title", "activity.customization_resetting", async () =>
        {
            ShowsProgress = true;
            var outcome = await Coordinator.ResetCustomizationsAsync(slot, this, cancellationToken);
            Store(outcome.Snapshot);
            Activity = outcome.BackupDirectory is { Length: > 0 } backup
                ? T("activity.customization_reset_success_backup", backup)
                : T("activity.customization_reset_success");
        });
    }

    /// <summary>Uninstalls the slot; the window asks for consent before calling this.</summary>
    public Task UninstallAsync(CancellationToken cancellationToken = default)
    {
        var slot = selectedId;
        return RunAsync("status.uninstall_failed.title", "uninstall.running", async () =>
        {
            var outcome = await Coordinator.UninstallAsync(slot, cancellationToken);
            // The uninstall texts fill in only {1}, the folder; the count goes first as the
            // uninstall window passes it.
            Activity = outcome.InstallDirectoryRemains
                ? T("activity.uninstall_preserved", outcome.RemovedFiles, outcome.InstallDirectory)
                : T("activity.uninstall_success");
            await InspectSelectedAsync(cancellationToken);
        });
    }

    public Task LogoutAsync(CancellationToken cancellationToken = default) =>
        RunAsync("status.error_title", "activity.logout", async () =>
        {
            await Coordinator.LogoutAsync(cancellationToken);
            SignedOut?.Invoke();
        });

    public ValueTask DownloadingAsync(long downloadedBytes, long totalBytes, CancellationToken cancellationToken = default)
    {
        SetProgress("progress.download", totalBytes <= 0 ? 0 : (double)downloadedBytes / totalBytes);
        return ValueTask.CompletedTask;
    }

    public ValueTask StagingAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default)
    {
        SetProgress("progress.verify", total <= 0 ? 0 : (double)index / total);
        return ValueTask.CompletedTask;
    }

    public ValueTask BeforeApplyAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default)
    {
        SetProgress("progress.apply", total <= 0 ? 0 : (double)index / total);
        return ValueTask.CompletedTask;
    }

    private string T(string key, params object[] arguments) => Texts.Resolve(key, arguments);

    private void LoadSlots()
    {
        SlotIds = Coordinator.SlotIds.ToArray();
        // The selection survives a reload while its slot is still listed; otherwise the first
        // slot is taken.
        if (!SlotIds.Contains(selectedId, StringComparer.OrdinalIgnoreCase))
            selectedId = SlotIds.FirstOrDefault() ?? "";
        Notify();
    }

    private async Task InspectSelectedAsync(CancellationToken cancellationToken)
    {
        var slot = selectedId;
        try
        {
            Store(await Coordinator.InspectAsync(slot, cancellationToken));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            MarkInspectionFailed(slot);
            throw;
        }
    }

    /// <summary>
    /// A slot that cannot be inspected loses its old snapshot, so no stale action stays offered;
    /// the list marks it as failed.
    /// </summary>
    private void MarkInspectionFailed(string slot)
    {
        snapshots.Remove(slot);
        failedInspections.Add(slot);
        inspectionFailed = true;
    }

    private void Store(ArcUpdaterSlotSnapshot snapshot)
    {
        snapshots[snapshot.Id] = snapshot;
        failedInspections.Remove(snapshot.Id);
        Notify();
    }

    /// <summary>
    /// Runs one step at a time: a step started while another runs is dropped. A failure keeps its
    /// step's title, a message and the code the window shows; cancellation is no failure.
    /// </summary>
    private async Task RunAsync(string failedTitleKey, string activityKey, Func<Task> step)
    {
        if (IsBusy) return;
        IsBusy = true;
        inspectionFailed = false;
        ClearError();
        Activity = T(activityKey);
        Notify();
        try
        {
            await step();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ErrorCode = ErrorCodeOf(exception);
            // Whatever step ran, a slot that could not be inspected is reported as such.
            ErrorTitleKey = inspectionFailed ? "status.inspection_failed.title" : failedTitleKey;
            ErrorMessage = T(MessageKey(ErrorTitleKey, ErrorCode));
            Activity = "";
        }
        finally
        {
            IsBusy = false;
            ShowsProgress = false;
            Progress = 0;
            ProgressText = "";
            Notify();
        }
    }

    /// <summary>
    /// The code a failed step shows: the launcher's snake_case code or the update engine's own
    /// code, reduced as the login window reduces it; else the ARC_ERR_ code before the first colon
    /// of the message; anything else becomes the generic start-failure code, so no path or detail
    /// reaches the window.
    /// </summary>
    private static string ErrorCodeOf(Exception exception)
    {
        if (((exception as PlaytestingLauncherException)?.Code ?? (exception as ArcUpdateException)?.Code) is { } known)
            return new string(known.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_').Take(80).ToArray());
        var code = (exception.Message ?? "").Split(':', StringSplitOptions.TrimEntries)[0];
        return code.StartsWith("ARC_ERR_", StringComparison.Ordinal)
            ? new string(code.Where(character => char.IsAsciiLetterOrDigit(character) || character == '_').ToArray())
            : "ARC_ERR_UPDATER_START_FAILED";
    }

    private static string MessageKey(string failedTitleKey, string code) => code.ToUpperInvariant() switch
    {
        // Network and sign-in failures are told apart by their codes, as the login window does.
        var upper when upper.Contains("NETWORK", StringComparison.Ordinal) || upper.Contains("HTTP", StringComparison.Ordinal)
            || upper.Contains("TIMEOUT", StringComparison.Ordinal) => "error.network",
        var upper when !upper.StartsWith("ARC_ERR_", StringComparison.Ordinal)
            && (upper.Contains("SESSION", StringComparison.Ordinal) || upper.Contains("AUTH", StringComparison.Ordinal)) => "error.session",
        "ARC_ERR_SLOT_PATH_UNSAFE" or "ARC_ERR_SLOT_OVERLAP" => "error.path",
        "ARC_ERR_FILE_HASH_MISMATCH" or "ARC_ERR_POST_APPLY_VERIFICATION" => "error.integrity",
        _ => failedTitleKey switch
        {
            "status.install_failed.title" => "error.install_unexpected",
            "status.update_failed.title" => "error.update_unexpected",
            "status.uninstall_failed.title" => "error.uninstall",
            "status.folder_failed.title" => "error.path",
            _ => "error.unexpected",
        },
    };

    private void ClearError()
    {
        ErrorTitleKey = "";
        ErrorMessage = "";
        ErrorCode = "";
    }

    private void SetProgress(string key, double value)
    {
        ShowsProgress = true;
        ProgressText = T(key);
        Progress = Math.Clamp(value, 0, 1);
        Notify();
    }

    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
