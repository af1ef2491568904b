/*
 * Works out, from the signed manifest, the previous install state and the files now on disk, which
 * action the updater should take for each path. Create first checks that the state belongs to this
 * product, channel, platform and slot and that the build is not a forbidden downgrade. It then
 * plans case-only renames, puts old baseline keys into canonical form, and finds frozen subtrees
 * with their customizations. After that it classifies each manifest file, each previously shipped
 * file that has been dropped, and in restore mode each locally added file. Disk access goes
 * through directory listings and Sha256File; the result is one ArcUpdatePlan.
 */
using System.Security.Cryptography;

namespace Evvovel.Arc.Updater;

/// <summary>Ermittelt alle Aktionen, ohne eine einzige Datei zu verändern.</summary>
public sealed class ArcUpdatePlanner
{
    /// <summary>
    /// Each classification is a first-match chain, so changing the order of the branches changes
    /// which rule wins.
    /// </summary>
    public ArcUpdatePlan Create(
        ArcUpdateManifest manifest,
        ArcUpdateState previousState,
        ArcInstallationSlot slot,
        ArcUpdatePlanOptions? options = null)
    {
        // Without options, customizations are kept rather than restored.
        options ??= new ArcUpdatePlanOptions(false);
        var installDirectory = Path.GetFullPath(slot.InstallDirectory);
        ArcUpdatePaths.EnsureNoReparsePointAncestors(installDirectory);
        var statePath = Path.Combine(installDirectory, ".arc-state.json");
        // All three checks run before any file is hashed and throw ArcUpdateException on the first
        // violation.
        ValidateStateScope(manifest, previousState, slot);
        ValidateRollback(manifest, previousState);
        ValidateLocalCaseCollisions(installDirectory, manifest);
        // An installed file or folder whose spelling differs from the manifest's only in case is
        // renamed rather than written a second time; until then it is hashed where it lies.
        var pathRenames = new Dictionary<string, ArcUpdatePathRename>(ArcUpdatePaths.CollisionComparer);
        // Filled only when the whole file already exists under another case, so the hash below is
        // taken from the file that is really there.
        var localPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keyed by absolute folder path, so each folder is listed at most once while all manifest
        // files are scanned.
        var listings = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var file in manifest.Files.Where(file => manifest.Launcher.Policy.IsManaged(file.Path)))
        {
            var existing = ExistingSpelling(installDirectory, file.Path, listings);
            // An empty result is a prefix of every path, so a file missing entirely needs no
            // rename. Example: manifest "Data/a.txt" with "data/A.txt" installed gives existing
            // "data/A.txt", which is not a prefix, so a rename is planned.
            if (file.Path.StartsWith(existing, StringComparison.Ordinal)) continue;
            // The part not yet installed keeps the manifest's spelling, so Add sees a whole path
            // and marks every renamed segment above the file as a folder.
            ArcUpdatePathRepairs.Add(pathRenames, existing + file.Path[existing.Length..], file.Path);
            if (existing.Length == file.Path.Length) localPaths[file.Path] = existing;
        }

        // A manifest listing two paths that differ only in case makes ToDictionary throw.
        var manifestByPath = manifest.Files.ToDictionary(static file => file.Path, StringComparer.OrdinalIgnoreCase);
        // Frühere Manifeste konnten dieselbe relative Datei unterschiedlich geschrieben
        // speichern. Für Diff und Hash nutzen wir deshalb den kanonischen Dateipfad.
        var previousBaseline = new Dictionary<string, string>(previousState.BaselineSha256, StringComparer.OrdinalIgnoreCase);
        // Iterates a snapshot because the loop removes and adds keys in the same dictionary.
        foreach (var oldPath in previousBaseline.Keys.ToArray())
        {
            var canonical = ArcUpdatePaths.NormalizeRelative(oldPath);
            if (!canonical.Equals(oldPath, StringComparison.Ordinal))
            {
                previousBaseline.Remove(oldPath);
                previousBaseline[canonical] = previousState.BaselineSha256[oldPath];
            }
        }
        // After an uninstall, baseline files are expected to be gone, so their absence is not
        // counted as a user change.
        var missingBaselineFilesAreIntentionalUninstall = previousState.Status.Equals("uninstalled", StringComparison.Ordinal);
        // Detection always runs so the plan can report customizations; in restore mode its
        // prefixes are discarded, so nothing is frozen.
        var frozenDetection = DetectFrozenPrefixes(installDirectory, manifest.Launcher.Policy, previousBaseline, missingBaselineFilesAreIntentionalUninstall);
        var frozenPrefixes = options.RestoreCustomizations
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : frozenDetection.Prefixes;

        var items = new List<ArcUpdatePlanItem>();
        // Sorting case-insensitively gives a stable item order whatever order the manifest lists
        // its files in.
        foreach (var file in manifest.Files.OrderBy(static file => file.Path, StringComparer.OrdinalIgnoreCase))
        {
            var policy = manifest.Launcher.Policy.ModeFor(file.Path);
            _ = previousBaseline.TryGetValue(file.Path, out var previous);

            // Application-managed paths are listed but never hashed or touched.
            if (!manifest.Launcher.Policy.IsManaged(file.Path))
            {
                items.Add(new ArcUpdatePlanItem(
                    file.Path,
                    ArcUpdateAction.Ignore,
                    policy,
                    "application_managed_path",
                    file,
                    null,
                    previous));
                continue;
            }

            var target = ArcUpdatePaths.Resolve(installDirectory, localPaths.GetValueOrDefault(file.Path, file.Path));
            // A folder standing where a file must go cannot be resolved by any action, so planning
            // stops.
            if (Directory.Exists(target))
            {
                throw new ArcUpdateException("ARC_ERR_FILE_DIRECTORY_COLLISION", "Eine Zieldatei kollidiert mit einem Verzeichnis: " + file.Path);
            }

            var currentHash = File.Exists(target) ? Sha256File(target) : null;
            var frozen = FrozenBy(file.Path, frozenPrefixes);
            ArcUpdateAction action;
            string reason;
            // A file already matching the target hash is kept even inside a frozen subtree,
            // because writing it would change nothing.
            if (currentHash is not null && currentHash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                action = ArcUpdateAction.Keep;
                reason = "already_target";
            }
            else if (frozen && (!missingBaselineFilesAreIntentionalUninstall || currentHash is not null))
            {
                // Ein Frozen-Subtree ist eine harte Benutzergrenze: Kein Vorher/Nachher
                // und kein Reparatur-Sonderfall darf hier überschreiben.
                action = ArcUpdateAction.FreezeSubtree;
                reason = "subtree_contains_user_modification";
            }
            else if (options.RestoreCustomizations && (policy == ArcUpdatePolicyMode.Preserve || policy == ArcUpdatePolicyMode.PreserveIfModified))
            {
                action = currentHash is null ? ArcUpdateAction.Install : ArcUpdateAction.Update;
                reason = "restore_original";
            }
            else if (policy == ArcUpdatePolicyMode.Preserve)
            {
                // Preserve installs only a file that is absent and was either never shipped or
                // removed by an uninstall; otherwise whatever is there, or its absence, is
                // respected.
                if (currentHash is null && (previous is null || missingBaselineFilesAreIntentionalUninstall))
                {
                    action = ArcUpdateAction.Install;
                    reason = previous is null ? "preserve_initial_install" : "preserve_reinstall_after_uninstall";
                }
                else
                {
                    action = ArcUpdateAction.Preserve;
                    reason = currentHash is null ? "preserve_missing" : "preserve_policy";
                }
            }
            else if (currentHash is null)
            {
                action = ArcUpdateAction.Install;
                reason = "missing";
            }
            else if (policy == ArcUpdatePolicyMode.AlwaysReplaceWithBackup)
            {
                action = ArcUpdateAction.Update;
                reason = "always_replace_with_backup";
            }
            else if (previous is not null && currentHash.Equals(previous, StringComparison.OrdinalIgnoreCase))
            {
                action = ArcUpdateAction.Update;
                reason = "matches_previous_baseline";
            }
            else if (options.RestoreCustomizations)
            {
                action = ArcUpdateAction.Update;
                reason = "restore_original";
            }
            else
            {
                // The reason separates a foreign file that was never shipped from a shipped file
                // the user edited.
                action = ArcUpdateAction.PreserveModified;
                reason = previous is null ? "unmanaged_existing_file" : "user_modified";
            }

            items.Add(new ArcUpdatePlanItem(file.Path, action, policy, reason, file, currentHash, previous));
        }

        // Dateien, die eine ältere Version verteilt hat, aber die nicht mehr im Zielmanifest stehen.
        // Unveränderte alte Dateien werden entfernt; eine benutzerdefinierte Änderung bleibt.
        foreach (var previous in previousBaseline.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The case-insensitive lookup keeps a file whose spelling merely changed from being
            // planned for deletion.
            if (manifestByPath.ContainsKey(previous.Key)) continue;
            var policy = manifest.Launcher.Policy.ModeFor(previous.Key);
            if (!manifest.Launcher.Policy.IsManaged(previous.Key))
            {
                items.Add(new ArcUpdatePlanItem(previous.Key, ArcUpdateAction.Ignore, policy, "application_managed_path", null, null, previous.Value));
                continue;
            }

            var target = ArcUpdatePaths.Resolve(installDirectory, previous.Key);
            var currentHash = File.Exists(target) ? Sha256File(target) : null;
            var frozen = FrozenBy(previous.Key, frozenPrefixes);
            ArcUpdateAction action;
            string reason;
            // A file already gone is still planned as a Delete, so that the plan covers every
            // dropped path.
            if (currentHash is null)
            {
                action = ArcUpdateAction.Delete;
                reason = "already_absent";
            }
            else if (frozen)
            {
                action = ArcUpdateAction.FreezeSubtree;
                reason = "removed_target_but_subtree_frozen";
            }
            else if (options.RestoreCustomizations && (policy == ArcUpdatePolicyMode.Preserve || policy == ArcUpdatePolicyMode.PreserveIfModified))
            {
                action = ArcUpdateAction.Delete;
                reason = "restore_original_removed_target";
            }
            else if (policy == ArcUpdatePolicyMode.Preserve)
            {
                action = ArcUpdateAction.Preserve;
                reason = "removed_target_but_preserve_policy";
            }
            else if (policy == ArcUpdatePolicyMode.AlwaysReplaceWithBackup || currentHash.Equals(previous.Value, StringComparison.OrdinalIgnoreCase))
            {
                action = ArcUpdateAction.Delete;
                reason = "removed_from_target";
            }
            else if (options.RestoreCustomizations)
            {
                action = ArcUpdateAction.Delete;
                reason = "restore_original_removed_target";
            }
            else
            {
                action = ArcUpdateAction.PreserveModified;
                reason = "removed_target_but_user_modified";
            }

            items.Add(new ArcUpdatePlanItem(previous.Key, action, policy, reason, null, currentHash, previous.Value));
        }

        // Restore mode also removes files the user added under freeze prefixes, which detection
        // recorded as Added.
        if (options.RestoreCustomizations)
        {
            var plannedPaths = items.Select(static item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var customization in frozenDetection.Customizations
                                        .Where(static item => item.Kind == ArcUpdateCustomizationKind.Added)
                                        .OrderBy(static item => item.Path, StringComparer.OrdinalIgnoreCase))
            {
                // Ein Pfad kann nicht zuerst gelöscht und danach als neue Datei installiert werden.
                if (manifestByPath.ContainsKey(customization.Path) || previousBaseline.ContainsKey(customization.Path) || !plannedPaths.Add(customization.Path))
                {
                    continue;
                }

                var target = ArcUpdatePaths.Resolve(installDirectory, customization.Path);
                var currentHash = File.Exists(target) ? Sha256File(target) : null;
                // A file that disappeared after detection needs no deletion.
                if (currentHash is null)
                {
                    continue;
                }

                items.Add(new ArcUpdatePlanItem(customization.Path, ArcUpdateAction.Delete, customization.Policy, "restore_original_remove_added", null, currentHash, null));
            }
        }

        // An empty entry point yields an empty launcher target instead of resolving the install
        // directory itself.
        var launcherTarget = manifest.Launcher.EntryPoint.Length == 0
            ? ""
            : ArcUpdatePaths.Resolve(installDirectory, manifest.Launcher.EntryPoint);

        return new ArcUpdatePlan(manifest, previousState, installDirectory, statePath, launcherTarget, items)
        {
            Customizations = frozenDetection.Customizations.Concat(CustomizationsFromPlan(items))
            .GroupBy(static item => item.Path, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray(),
            // Fewer separators first, so a folder is renamed before the entries planned under its
            // new spelling.
            PathRenames = pathRenames.Values.OrderBy(static rename => rename.Target.Count(static c => c == '/')).ToArray()
        };
    }

    /// <summary>
    /// Produces lowercase hex, while all comparisons with manifest and baseline hashes ignore case.
    /// </summary>
    public static string Sha256File(string path)
    {
        ArcUpdatePaths.EnsureNoReparsePoint(Path.GetDirectoryName(path) ?? ".", path);
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// An empty field in the stored state binds to nothing and accepts any manifest; the slot id
    /// alone is compared without regard to case.
    /// </summary>
    private static void ValidateStateScope(ArcUpdateManifest manifest, ArcUpdateState state, ArcInstallationSlot slot)
    {
        if (state.Product.Length > 0 && !state.Product.Equals(manifest.Product, StringComparison.Ordinal))
        {
            throw new ArcUpdateException("ARC_ERR_STATE_PRODUCT_MISMATCH", "Der Installationsslot gehört zu einem anderen Produkt.");
        }
        // Vorhandene Daten müssen immer auf genau einen technischen Kanal binden. Eine fehlende
        // Bindung wäre bei einem Build-, Plattform- oder Slot-Scope uneindeutig.
        if (state.Build > 0 && state.Channel.Length == 0)
        {
            throw new ArcUpdateException("ARC_ERR_STATE_CHANNEL_MISSING", "Der vorhandene Installationsstatus enthält keine sichere Bindung an den technischen Scope.");
        }
        if (state.Channel.Length > 0 && !state.Channel.Equals(manifest.Channel, StringComparison.Ordinal))
        {
            throw new ArcUpdateException("ARC_ERR_STATE_CHANNEL_MISMATCH", "Der Installationsslot gehört zu einem anderen technischen Scope.");
        }
        if (state.Platform.Length > 0 && !state.Platform.Equals(manifest.Platform, StringComparison.Ordinal))
        {
            throw new ArcUpdateException("ARC_ERR_STATE_PLATFORM_MISMATCH", "Der Installationsslot gehört zu einer anderen Plattform.");
        }
        if (state.Slot.Length > 0 && !state.Slot.Equals(slot.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArcUpdateException("ARC_ERR_STATE_SLOT_MISMATCH", "Der Installationsstatus gehört zu einem anderen Slot.");
        }
    }

    /// <summary>
    /// Example: with state build 120 and state floor 110, a manifest build 115 passes only if user
    /// rollback is allowed, and build 105 fails on the floor. A state build of 0 skips the last two
    /// checks.
    /// </summary>
    private static void ValidateRollback(ArcUpdateManifest manifest, ArcUpdateState state)
    {
        if (manifest.Build < manifest.SecurityFloor)
        {
            throw new ArcUpdateException("ARC_ERR_SECURITY_FLOOR", "Der Zielbuild liegt unter seiner signierten Sicherheitsuntergrenze.");
        }

        if (state.Build > 0 && manifest.Build < state.Build && !manifest.UserRollbackAllowed)
        {
            throw new ArcUpdateException("ARC_ERR_ROLLBACK_NOT_ALLOWED", "Ein automatisches Downgrade ist für dieses Manifest nicht erlaubt.");
        }
        if (state.Build > 0 && manifest.Build < state.SecurityFloor)
        {
            throw new ArcUpdateException("ARC_ERR_SECURITY_FLOOR", "Der Zielbuild liegt unter der bereits installierten Sicherheitsuntergrenze.");
        }
    }

    /// <summary>
    /// Prefixes are the frozen subtree prefixes; Customizations are every change found under any
    /// freeze prefix, frozen or not.
    /// </summary>
    private sealed record FrozenDetection(IReadOnlySet<string> Prefixes, IReadOnlyList<ArcUpdateCustomization> Customizations);

    /// <summary>
    /// For each freeze prefix, managed baseline files are checked for a missing file or a changed
    /// hash, and then the folder is scanned for managed files that are not in the baseline.
    /// </summary>
    private static FrozenDetection DetectFrozenPrefixes(string installDirectory, ArcUpdatePolicy policy, IReadOnlyDictionary<string, string> baseline, bool ignoreMissingBaselineFiles)
    {
        var frozenPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var observedCustomizations = new Dictionary<string, ArcUpdateCustomization>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefix in policy.FreezePrefixes())
        {
            var baselineFiles = baseline
                .Where(pair => pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && policy.IsManaged(pair.Key))
                .ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var item in baselineFiles)
            {
                var target = ArcUpdatePaths.Resolve(installDirectory, item.Key);
                if (!File.Exists(target))
                {
                    if (!ignoreMissingBaselineFiles)
                    {
                        // Keyed by path, so a file under overlapping prefixes is recorded once.
                        observedCustomizations[item.Key] = new ArcUpdateCustomization(item.Key, ArcUpdateCustomizationKind.Missing, ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification);
                    }
                    continue;
                }
                if (!Sha256File(target).Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                {
                    observedCustomizations[item.Key] = new ArcUpdateCustomization(item.Key, ArcUpdateCustomizationKind.Modified, ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification);
                }
            }

            // Lokale Ergänzungen unter einem Frozen-Subtree zählen ebenfalls: Ein später in exakt
            // dasselbe Verzeichnis geliefertes Installergebnis soll Benutzerdaten nicht löschen.
            var directory = Path.GetDirectoryName(ArcUpdatePaths.Resolve(installDirectory, prefix.TrimEnd('/') + "/.arc-prefix-probe")) ?? installDirectory;
            if (Directory.Exists(directory))
            {
                ArcUpdatePaths.EnsureNoReparsePoint(installDirectory, directory);
                foreach (var localFile in EnumerateFilesSafely(installDirectory, directory, policy))
                {
                    var relative = ArcUpdatePaths.NormalizeRelative(Path.GetRelativePath(installDirectory, localFile));
                    // Any managed file without a baseline entry counts as added, including a file
                    // the new manifest is about to ship.
                    if (!baselineFiles.ContainsKey(relative))
                    {
                        observedCustomizations[relative] = new ArcUpdateCustomization(relative, ArcUpdateCustomizationKind.Added, ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification);
                    }
                }
            }
            // The check covers customizations from earlier prefixes too, so overlapping prefixes
            // such as "data/" and "data/sub/" freeze together; a deleted prefix folder freezes
            // through its missing baseline files.
            if (observedCustomizations.Values.Any(item => item.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                frozenPrefixes.Add(prefix);
            }
        }
        // Reports customizations for all prefixes, including ones under prefixes that did not
        // freeze.
        return new FrozenDetection(frozenPrefixes, observedCustomizations.Values.ToArray());
    }

    /// <summary>
    /// Derives the remaining customizations from the plan: PreserveModified items count as
    /// modified, and Preserve items whose existing content differs from the target count as
    /// preserved. A preserved file that is missing is not reported.
    /// </summary>
    private static IEnumerable<ArcUpdateCustomization> CustomizationsFromPlan(IEnumerable<ArcUpdatePlanItem> items)
    {
        foreach (var item in items)
        {
            if (item.Action == ArcUpdateAction.PreserveModified)
            {
                yield return new ArcUpdateCustomization(item.Path, ArcUpdateCustomizationKind.Modified, item.Policy);
            }
            else if (item.Action == ArcUpdateAction.Preserve && item.CurrentSha256 is not null && !string.Equals(item.CurrentSha256, item.TargetFile?.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                yield return new ArcUpdateCustomization(item.Path, ArcUpdateCustomizationKind.Preserved, item.Policy);
            }
        }
    }

    /// <summary>
    /// A case-insensitive prefix test; an empty set freezes nothing.
    /// </summary>
    private static bool FrozenBy(string path, IReadOnlySet<string> prefixes) => prefixes.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Two managed local files whose normalized paths are equal apart from case, possible on a
    /// case-sensitive file system, make every later lookup ambiguous, so planning stops. Example:
    /// "Data/a.txt" next to "data/a.txt" throws.
    /// </summary>
    private static void ValidateLocalCaseCollisions(string installDirectory, ArcUpdateManifest manifest)
    {
        if (!Directory.Exists(installDirectory))
        {
            return;
        }

        var observed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in EnumerateFilesSafely(installDirectory, installDirectory, manifest.Launcher.Policy))
        {
            var relative = Path.GetRelativePath(installDirectory, file).Replace('\\', '/');
            if (relative.Equals(".arc-state.json", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(".arc-backup/", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(".arc-staging/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var normalized = ArcUpdatePaths.NormalizeRelative(relative);
            // The Ordinal check is what separates a true case collision from the same path met
            // twice.
            if (observed.TryGetValue(normalized, out var existing) && !existing.Equals(normalized, StringComparison.Ordinal))
            {
                throw new ArcUpdateException("ARC_ERR_LOCAL_CASE_COLLISION", "Lokale Dateipfade kollidieren bei Groß-/Kleinschreibung: " + existing + ", " + normalized);
            }

            observed[normalized] = normalized;
        }
    }

    /// <summary>
    /// The installed spelling of the longest existing prefix of path, found through the directory
    /// listing so that a case-sensitive file system finds it too; "" when nothing exists. Each
    /// folder is listed once per plan, since many manifest files share a folder.
    /// </summary>
    private static string ExistingSpelling(string installDirectory, string path, Dictionary<string, Dictionary<string, string>> listings)
    {
        // Example: for "Data/Sub/a.txt" with only "data/sub/" installed, the walk returns
        // "data/sub" and stops at the first segment it cannot find.
        var current = installDirectory;
        var found = new List<string>();
        foreach (var segment in path.Split('/'))
        {
            if (!listings.TryGetValue(current, out var names))
            {
                names = new Dictionary<string, string>(ArcUpdatePaths.CollisionComparer);
                if (Directory.Exists(current))
                    foreach (var entry in Directory.EnumerateFileSystemEntries(current)) names.TryAdd(Path.GetFileName(entry), Path.GetFileName(entry));
                listings[current] = names;
            }
            if (!names.TryGetValue(segment, out var match)) break;
            found.Add(match);
            current = Path.Combine(current, match);
        }
        return string.Join('/', found);
    }

    /// <summary>
    /// Lazily and recursively yields the managed files below the directory, skipping the updater's
    /// own state, backup and staging entries and any directories the policy leaves unmanaged.
    /// Because the enumeration is lazy, its exceptions surface while a caller is iterating.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafely(string installDirectory, string directory, ArcUpdatePolicy policy)
    {
        ArcUpdatePaths.EnsureNoReparsePoint(installDirectory, directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            var relative = Path.GetRelativePath(installDirectory, entry).Replace('\\', '/');
            if (relative.Equals(".arc-state.json", StringComparison.OrdinalIgnoreCase)
                || relative.Equals(".arc-backup", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(".arc-backup/", StringComparison.OrdinalIgnoreCase)
                || relative.Equals(".arc-staging", StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(".arc-staging/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var normalizedRelative = ArcUpdatePaths.NormalizeRelative(relative);
            // Unmanaged directories are skipped before descending, so nothing below them is
            // checked or yielded.
            if ((attributes & FileAttributes.Directory) != 0 && policy.IsUnmanagedDirectory(normalizedRelative))
            {
                continue;
            }
            if ((attributes & FileAttributes.Directory) == 0 && !policy.IsManaged(normalizedRelative))
            {
                continue;
            }
            // The reparse checks come after the filters, so a link inside a skipped entry never
            // stops planning.
            ArcUpdatePaths.EnsureNoReparsePoint(installDirectory, entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ArcUpdateException("ARC_ERR_REPARSE_POINT", "Symlink-/Reparse-Pfade werden nicht automatisch aktualisiert: " + entry);
            }
            if ((attributes & FileAttributes.Directory) != 0)
            {
                foreach (var child in EnumerateFilesSafely(installDirectory, entry, policy))
                {
                    yield return child;
                }
            }
            else
            {
                yield return entry;
            }
        }
    }
}
