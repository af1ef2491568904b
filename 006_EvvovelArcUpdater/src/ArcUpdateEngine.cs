/*
 * Applies an update plan to an install folder as a sequence that can be rolled back. Every Install
 * or Update file is first copied from the source into a per-run staging folder and checked for
 * size and SHA-256. Case-only renames run next, then each mutation is applied, with a backup of
 * any file it replaces. The result is verified and the new state is saved. Any exception restores
 * backups in reverse order, then undoes renames. The staging folder is always removed in the
 * finally block, while the backup folder is kept and returned.
 */
using System.Security.Cryptography;

namespace Evvovel.Arc.Updater;

public sealed class ArcUpdateEngine
{
    public async Task<ArcUpdateResult> ApplyAsync(ArcUpdatePlan plan, IArcUpdateSource source, IArcUpdateObserver? observer = null, CancellationToken cancellationToken = default)
    {
        // A null observer is replaced by a shared instance, so the later observer calls need no
        // null checks.
        observer ??= ArcNullUpdateObserver.Instance;
        // This check runs before anything touches the disk, so a plan that still needs a decision
        // leaves no trace.
        if (plan.HasBlockingConflicts)
            throw new ArcUpdateException("ARC_ERR_UPDATE_CONFLICTS_REQUIRE_DECISION", "Der Zielordner enthält noch keine vertrauenswürdige Installation und kollidiert mit Dateien des Spiels.");
        // Ancestors are checked before the folder is created, and the folder itself only once it
        // exists.
        ArcUpdatePaths.EnsureNoReparsePointAncestors(plan.InstallDirectory);
        Directory.CreateDirectory(plan.InstallDirectory);
        ArcUpdatePaths.EnsureNoReparsePoint(plan.InstallDirectory, plan.InstallDirectory);
        // The id is a 14-digit UTC timestamp, a dash and the first eight hex characters of a new
        // GUID, so each run gets its own staging and backup subfolder.
        var operationId = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        var stagingDirectory = Path.Combine(plan.InstallDirectory, ".arc-staging", operationId);
        var backupDirectory = Path.Combine(plan.InstallDirectory, ".arc-backup", operationId);
        // Only Install and Update items need content from the source, and they are sorted by path
        // so progress order is stable.
        var downloadable = plan.Items.Where(item => item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update).OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Delete is included here but not in the downloads. Items whose target is executable sort
        // after all others, so executables are written last.
        var mutations = plan.Items.Where(item => item.Action is ArcUpdateAction.Update or ArcUpdateAction.Install or ArcUpdateAction.Delete).OrderBy(item => item.TargetFile?.Executable == true ? 1 : 0).ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        var applied = new List<AppliedMutation>();
        var renamed = new List<ArcUpdatePathRename>();
        var backupCreated = false;
        try
        {
            Directory.CreateDirectory(stagingDirectory);
            for (var index = 0; index < downloadable.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = downloadable[index];
                await observer.StagingAsync(item, index + 1, downloadable.Length, cancellationToken);
                var file = item.TargetFile ?? throw new ArcUpdateException("ARC_ERR_UPDATE_PLAN_INVALID", "Updateplan ohne Zieldatei.");
                // The staging tree mirrors the relative paths of the install folder, which is what
                // lets the mutation loop find each file again.
                var stagingPath = ArcUpdatePaths.Resolve(stagingDirectory, item.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(stagingPath) ?? stagingDirectory);
                // CreateNew fails if the staging path already exists, so two items resolving to
                // the same path abort the run.
                await using (var input = await source.OpenReadAsync(file, cancellationToken))
                await using (var output = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await input.CopyToAsync(output, cancellationToken);
                    await output.FlushAsync(cancellationToken);
                }
                var fileInfo = new FileInfo(stagingPath);
                // Size is compared first, so a file of the wrong length fails without being
                // hashed. Sha256File returns lowercase hex, and the comparison ignores case
                // anyway.
                if (fileInfo.Length != file.Size || !Sha256File(stagingPath).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ArcUpdateException("ARC_ERR_FILE_HASH_MISMATCH", "Hash oder Größe stimmt nicht: " + file.Path);
            }
            // Case-only renames run after every download verified and before any file is written,
            // so the mutations below land on the manifest's spelling. The temporary name lies in
            // this run's staging folder, which is removed at the end.
            foreach (var rename in plan.PathRenames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ArcUpdatePathRepairs.Move(plan.InstallDirectory, rename, Path.Combine(stagingDirectory, Guid.NewGuid().ToString("N") + ".rename"));
                renamed.Add(rename);
            }
            for (var index = 0; index < mutations.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = mutations[index];
                await observer.BeforeApplyAsync(item, index + 1, mutations.Length, cancellationToken);
                var targetPath = ArcUpdatePaths.Resolve(plan.InstallDirectory, item.Path);
                // The backup is taken per file just before it changes, so rollback only needs the
                // entries already recorded in applied.
                var hadOriginal = File.Exists(targetPath);
                string? backupPath = null;
                if (hadOriginal)
                {
                    backupPath = ArcUpdatePaths.Resolve(backupDirectory, item.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath) ?? backupDirectory);
                    // Overwrite is false, so a second backup for the same path throws and triggers
                    // rollback.
                    File.Copy(targetPath, backupPath, false);
                    backupCreated = true;
                }
                if (item.Action == ArcUpdateAction.Delete)
                {
                    // A Delete for a file that is already gone is still recorded, with hadOriginal
                    // false.
                    if (hadOriginal) File.Delete(targetPath);
                }
                else
                {
                    var stagingPath = ArcUpdatePaths.Resolve(stagingDirectory, item.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? plan.InstallDirectory);
                    // The staged copy replaces the target in place and has already passed its hash
                    // check.
                    File.Move(stagingPath, targetPath, true);
                }
                // Recording after the change succeeds means rollback restores only the steps that
                // completed.
                applied.Add(new(targetPath, backupPath, hadOriginal));
            }
            // Keep items are checked too, so untouched files that no longer match the manifest
            // also fail the run and roll it back.
            VerifyAppliedTargets(plan);
            var state = BuildState(plan);
            var entryPointVerified = EntryPointMatches(plan);
            // State is written only after verification, so a failed run never records the new
            // version.
            ArcUpdateStateStore.SaveAtomic(plan.StatePath, state);
            // Deletes count only where CurrentSha256 is set, meaning the file was known to exist.
            // Preserve and Keep share one count.
            return new(plan.Manifest.Version, plan.Manifest.Build, state.Status, entryPointVerified, plan.EntryPointPath, backupCreated ? backupDirectory : null,
                plan.Items.Count(item => item.Action == ArcUpdateAction.Install), plan.Items.Count(item => item.Action == ArcUpdateAction.Update), plan.Items.Count(item => item.Action == ArcUpdateAction.Delete && item.CurrentSha256 is not null),
                plan.Items.Count(item => item.Action is ArcUpdateAction.Preserve or ArcUpdateAction.Keep), plan.Items.Count(item => item.Action == ArcUpdateAction.FreezeSubtree));
        }
        catch (Exception error)
        {
            // Rollback runs first so restored files land under the renamed spelling, before the
            // renames are reversed.
            var rollbackErrors = Rollback(applied);
            // Renames are undone after the files were restored, children before their folders.
            foreach (var rename in Enumerable.Reverse(renamed))
            {
                // Each undo is caught separately, so one failed rename does not stop the others
                // from being reverted.
                try { ArcUpdatePathRepairs.Move(plan.InstallDirectory, rename, Path.Combine(stagingDirectory, Guid.NewGuid().ToString("N") + ".rename"), reverse: true); }
                catch (Exception undo) { rollbackErrors.Add(rename.Target + ": " + undo.Message); }
            }
            // Restore failures take precedence over the original error, which is kept as the inner
            // exception.
            if (rollbackErrors.Count > 0)
                throw new ArcUpdateException("ARC_ERR_UPDATE_ROLLBACK_FAILED", "Das Update schlug fehl und mindestens eine Datei konnte nicht automatisch wiederhergestellt werden: " + string.Join("; ", rollbackErrors), error);
            // A bare throw keeps the original code and stack, so a hash mismatch reaches the
            // caller unchanged.
            if (error is ArcUpdateException)
                throw;
            throw new ArcUpdateException("ARC_ERR_UPDATE_APPLY_FAILED", "Das Update wurde abgebrochen; die vorherige Dateiversion wurde wiederhergestellt.", error);
        }
        finally { DeleteTree(stagingDirectory); }
    }

    /// <summary>
    /// Builds the new state from a copy of the previous baseline, adjusted per item.
    /// </summary>
    private static ArcUpdateState BuildState(ArcUpdatePlan plan)
    {
        // Keys compare case-insensitively, so a path that differs only in case updates the same
        // entry.
        var baseline = new Dictionary<string, string>(plan.PreviousState.BaselineSha256, StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan.Items)
        {
            // Ignored paths leave the baseline. Install, Update and Keep items with a target store
            // its hash. Delete and Preserve entries are removed only when there is no target file.
            // Other cases keep their old value.
            if (item.Action == ArcUpdateAction.Ignore) baseline.Remove(item.Path);
            else if (item.TargetFile is not null)
            {
                if (item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update or ArcUpdateAction.Keep) baseline[item.Path] = item.TargetFile.Sha256;
            }
            else if (item.Action == ArcUpdateAction.Delete) baseline.Remove(item.Path);
            else if (item.Action == ArcUpdateAction.Preserve) baseline.Remove(item.Path);
        }
        // The security floor is the larger of the old and new values, so it never goes down.
        // Conflicts that did not block still mark the state as needs_attention.
        return new()
        {
            Product = plan.Manifest.Product, Channel = plan.Manifest.Channel, Platform = plan.Manifest.Platform,
            Slot = plan.Manifest.Launcher.Slot, ReleaseTrack = plan.Manifest.Launcher.ReleaseTrack,
            Version = plan.Manifest.Version, Build = plan.Manifest.Build,
            SecurityFloor = Math.Max(plan.Manifest.SecurityFloor, plan.PreviousState.SecurityFloor),
            EntryPoint = plan.Manifest.Launcher.EntryPoint, WorkingDirectory = plan.Manifest.Launcher.WorkingDirectory,
            Status = plan.HasConflicts ? "needs_attention" : "ready",
            BaselineSha256 = baseline,
            VerifiedAt = DateTimeOffset.UtcNow.ToString("O")
        };
    }

    private static bool EntryPointMatches(ArcUpdatePlan plan)
    {
        // An empty entry point or a missing file yields false without hashing.
        if (plan.Manifest.Launcher.EntryPoint.Length == 0 || !File.Exists(plan.EntryPointPath)) return false;
        // First throws if the entry point is not listed, and that exception triggers the catch and
        // rollback in ApplyAsync.
        var file = plan.Manifest.Files.First(item => item.Path.Equals(plan.Manifest.Launcher.EntryPoint, StringComparison.OrdinalIgnoreCase));
        return Sha256File(plan.EntryPointPath).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void VerifyAppliedTargets(ArcUpdatePlan plan)
    {
        // The pattern binds as Action is (Install or Update or Keep), combined with a non-null
        // target.
        foreach (var item in plan.Items.Where(item => item.TargetFile is not null && item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update or ArcUpdateAction.Keep))
        {
            var path = ArcUpdatePaths.Resolve(plan.InstallDirectory, item.Path);
            if (!File.Exists(path) || !Sha256File(path).Equals(item.TargetFile!.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ArcUpdateException("ARC_ERR_POST_APPLY_VERIFICATION", "Datei stimmt nach der Umschaltung nicht mit dem signierten Manifest überein: " + item.Path);
        }
    }

    /// <summary>
    /// Walks the applied changes newest first. Replaced files are copied back from backup, and
    /// files that did not exist before are deleted. Errors are collected rather than thrown, so
    /// every entry is attempted.
    /// </summary>
    private static List<string> Rollback(IEnumerable<AppliedMutation> applied)
    {
        var errors = new List<string>();
        foreach (var change in applied.Reverse())
        {
            try
            {
                // Copy keeps the backup file in place, so the backup folder can still be inspected
                // afterwards.
                if (change.HadOriginal && change.BackupPath is not null && File.Exists(change.BackupPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(change.TargetPath) ?? ".");
                    File.Copy(change.BackupPath, change.TargetPath, true);
                }
                else if (!change.HadOriginal && File.Exists(change.TargetPath)) File.Delete(change.TargetPath);
            }
            catch (Exception error) { errors.Add(change.TargetPath + ": " + error.Message); }
        }
        return errors;
    }
    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces 64 lowercase hex characters, the form every comparison in this class expects.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Cleanup errors are swallowed, so a locked staging file cannot replace the run's real result
    /// or exception.
    /// </summary>
    private static void DeleteTree(string path)
    {
        if (!Directory.Exists(path)) return;
        try { Directory.Delete(path, true); }
        catch { }
    }
    /// <summary>
    /// BackupPath is null exactly when HadOriginal is false.
    /// </summary>
    private sealed record AppliedMutation(string TargetPath, string? BackupPath, bool HadOriginal);
}
