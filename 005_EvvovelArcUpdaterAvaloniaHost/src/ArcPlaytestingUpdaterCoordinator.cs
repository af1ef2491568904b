using System.Diagnostics;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// The online sibling of ArcLocalUpdaterCoordinator: slots come from the launcher's catalog for the
/// signed-in session, install folders from PlaytestingInstallationStore, and builds are downloaded
/// as archives that are applied only after their signed manifest verifies.
/// </summary>
public sealed class ArcPlaytestingUpdaterCoordinator : IArcUpdaterCoordinator
{
    private readonly PlaytestingUpdaterConfiguration configuration;
    private readonly PlaytestingLauncherClient client;
    private readonly PlaytestingLauncherSessionManager sessions;
    private readonly PlaytestingUpdaterLanguageManager language;
    private readonly PlaytestingInstallationStore installations;
    // Builds the user picked in the version list; a slot without an entry uses its current build.
    private readonly Dictionary<string, long> selectedBuilds = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<PlaytestingCatalogSlot> slots = [];
    private Dictionary<string, PlaytestingLauncherCatalogEntry> entries = new(StringComparer.OrdinalIgnoreCase);
    private Uri? mediaOrigin;
    private bool prepared;

    public ArcPlaytestingUpdaterCoordinator(
        PlaytestingUpdaterConfiguration configuration,
        PlaytestingLauncherClient client,
        PlaytestingLauncherSessionManager sessions,
        PlaytestingUpdaterLanguageManager language)
    {
        this.configuration = configuration;
        this.client = client;
        this.sessions = sessions;
        this.language = language;
        // Nothing is read here: the login window builds a coordinator only to try the local
        // restore, before anyone has signed in.
        installations = new PlaytestingInstallationStore(Path.Combine(configuration.StateDirectory, "installations.json"));
    }

    public string DisplayName => configuration.DisplayName;
    public string Mode => "online";
    /// <summary>The library root: each slot's default folder is its edition folder below it.</summary>
    public string DefaultInstallDirectory => Path.Combine(configuration.StateDirectory, "Games");
    /// <summary>Empty until PrepareAsync has read the catalog; slots keep the catalog's order.</summary>
    public IReadOnlyList<string> SlotIds => slots.Select(slot => slot.Id).ToArray();
    public bool CanLogout => true;
    public bool CanUninstall => true;
    /// <summary>The account of the session the catalog was last read with.</summary>
    public ArcUpdaterAccountSnapshot? Account { get; private set; }

    public ArcUpdaterSlotSnapshot DescribeSlot(string slotId)
    {
        PlaytestingCatalogSlot slot = RequireSlot(slotId);
        // Placeholder shown before the install folder is read, with no actions allowed.
        return new ArcUpdaterSlotSnapshot(slot.Id, slot.DisplayName, slot.ChannelName, installations.Resolve(slot.Id, slot.DefaultInstallDirectory), "", "", 0,
            slot.CurrentBuild.Version, (int)slot.CurrentBuild.Build, "loading", false, false, 0,
            Array.Empty<ArcUpdaterPlanLine>(), Array.Empty<ArcUpdaterVersionChoice>(), slot.CurrentBuild.ArtifactId, false);
    }

    /// <summary>
    /// Reads the catalog once per coordinator, or again when forced. The session manager refreshes
    /// the access token when it is due, and a missing session fails with
    /// launcher_authentication_required.
    /// </summary>
    public async Task PrepareAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        if (prepared && !forceRefresh) return;
        PlaytestingLauncherSession session = await sessions.RequireFreshAsync(cancellationToken);
        PlaytestingLauncherCatalog catalog = await client.CatalogAsync(session, configuration.Platform, language.CurrentCode, cancellationToken);
        Account = new ArcUpdaterAccountSnapshot(session.AuthType, session.DisplayName, session.Username);
        await installations.LoadAsync(cancellationToken);
        var loaded = new List<PlaytestingCatalogSlot>();
        var loadedEntries = new Dictionary<string, PlaytestingLauncherCatalogEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (PlaytestingLauncherCatalogEntry entry in catalog.Slots)
        {
            // A slot without a build for this platform has nothing to show or install here.
            if (entry.CurrentBuild is null || !loadedEntries.TryAdd(entry.Id, entry)) continue;
            loaded.Add(new PlaytestingCatalogSlot(entry.Id, entry.DisplayName, entry.WindowsDisplayName, entry.ProductName,
                entry.EditionName, entry.EditionDirectoryName, entry.ChannelName, entry.Publisher, entry.ArtworkUrl,
                entry.HomepageUrl, entry.ProductSlug, entry.EditionSlug, entry.ChannelKey, entry.Platform,
                entry.CurrentBuild, entry.Builds.Count > 0 ? entry.Builds : [entry.CurrentBuild],
                LibraryFolder(entry.EditionDirectoryName),
                entry.LegacyDirectoryNames.Select(LibraryFolder).ToArray())
            {
                Trailers = PlaytestingLauncherTrailer.SafeList(entry.Trailers),
            });
        }
        // A slot keeps the folder it was first bound to. On first sight an earlier updater's
        // folder that already holds an installation wins over the edition folder.
        await installations.BindMissingAsync(
            loaded.ToDictionary(
                slot => slot.Id,
                slot => slot.LegacyInstallDirectories.FirstOrDefault(folder => File.Exists(Path.Combine(folder, ".arc-state.json")))
                    ?? slot.DefaultInstallDirectory,
                StringComparer.OrdinalIgnoreCase),
            cancellationToken);
        slots = loaded;
        entries = loadedEntries;
        mediaOrigin = Uri.TryCreate(catalog.MediaOrigin, UriKind.Absolute, out Uri? origin) ? origin : null;
        prepared = true;
    }

    public async Task<ArcUpdaterSlotSnapshot> InspectAsync(string slotId, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        return Snapshot(RequireSlot(slotId));
    }

    /// <summary>Installs, updates or repairs the selected build; which one follows from the state in the folder.</summary>
    public async Task<ArcUpdaterSlotSnapshot> UpdateAsync(string slotId, IArcUpdateObserver observer, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        PlaytestingCatalogSlot slot = RequireInstallable(slotId);
        using (BuildContext context = await OpenBuildAsync(slot, observer, cancellationToken))
        {
            ArcUpdatePlan plan = new ArcUpdatePlanner().Create(context.Manifest, context.State, context.Slot);
            await new ArcUpdateEngine().ApplyAsync(plan, context.Source, observer, cancellationToken);
            await RegisterAsync(slot, context.Slot.InstallDirectory, cancellationToken);
        }
        return Snapshot(slot);
    }

    public async Task<ArcUpdaterCustomizationResetOutcome> ResetCustomizationsAsync(string slotId, IArcUpdateObserver observer, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        PlaytestingCatalogSlot slot = RequireInstallable(slotId);
        using BuildContext context = await OpenBuildAsync(slot, observer, cancellationToken);
        ArcUpdatePlan plan = new ArcUpdatePlanner().Create(context.Manifest, context.State, context.Slot, new ArcUpdatePlanOptions(RestoreCustomizations: true));
        // As in the local mode, only files written from the archive count as restored.
        int restoredFiles = plan.Items.Count(item => item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update);
        if (restoredFiles == 0)
            return new ArcUpdaterCustomizationResetOutcome(Snapshot(slot), 0);
        ArcUpdateResult result = await new ArcUpdateEngine().ApplyAsync(plan, context.Source, observer, cancellationToken);
        return new ArcUpdaterCustomizationResetOutcome(Snapshot(slot), restoredFiles, result.BackupDirectory);
    }

    /// <summary>The folder is stored at once, so it is kept across restarts; files stay where they are.</summary>
    public async Task<ArcUpdaterSlotSnapshot> ChangeInstallDirectoryAsync(string slotId, string directory, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        PlaytestingCatalogSlot slot = RequireSlot(slotId);
        await installations.SetAsync(slot.Id, directory, cancellationToken);
        return Snapshot(slot);
    }

    /// <summary>Any build the catalog lists for the slot can be chosen; the next update installs it.</summary>
    public async Task<ArcUpdaterSlotSnapshot> SelectBuildAsync(string slotId, long artifactId, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        PlaytestingCatalogSlot slot = RequireSlot(slotId);
        if (!slot.Builds.Any(build => build.ArtifactId == artifactId))
            throw new ArcUpdateException("ARC_ERR_BUILD_NOT_FOUND", "Der gewählte Build ist für diesen Installationsslot nicht verfügbar.");
        selectedBuilds[slot.Id] = artifactId;
        return Snapshot(slot);
    }

    public async Task StartAsync(string slotId, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        PlaytestingCatalogSlot slot = RequireSlot(slotId);
        ArcUpdaterSlotSnapshot snapshot = Snapshot(slot);
        // Launching requires a verified installation, as in the local mode.
        if (!snapshot.CanStart) throw new ArcUpdateException("ARC_ERR_INSTALLATION_NOT_READY", "Die Installation ist noch nicht vollständig startbereit.");
        ArcUpdateState state = LoadState(snapshot.InstallDirectory);
        string workingDirectory = state.WorkingDirectory == "."
            ? snapshot.InstallDirectory
            : Path.GetDirectoryName(ArcUpdatePaths.Resolve(snapshot.InstallDirectory, state.WorkingDirectory + "/.arc-working-directory-probe")) ?? snapshot.InstallDirectory;
        using var process = Process.Start(new ProcessStartInfo { FileName = snapshot.EntryPointPath, WorkingDirectory = workingDirectory, UseShellExecute = false });
        if (process is null) throw new ArcUpdateException("ARC_ERR_START_FAILED", "Das Hauptprogramm konnte nicht gestartet werden.");
    }

    /// <summary>
    /// Ends the session on the server and here. The slots read so far stay describable, since the
    /// window still refreshes once before App replaces it; the next PrepareAsync needs a new sign-in.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await sessions.LogoutAsync(true, cancellationToken);
        Account = null;
        prepared = false;
    }

    public async Task<ArcUpdaterUninstallOutcome> UninstallAsync(string slotId, CancellationToken cancellationToken = default)
    {
        await PrepareAsync(false, cancellationToken);
        PlaytestingCatalogSlot slot = RequireSlot(slotId);
        string directory = installations.Resolve(slot.Id, slot.DefaultInstallDirectory);
        PlaytestingManagedAppUninstallResult result = await PlaytestingManagedAppManager
            .CreatePlatformDefault(configuration.StateDirectory).UninstallAsync(slot.Id, cancellationToken);
        return new ArcUpdaterUninstallOutcome(result.RemovedFiles, result.InstallDirectoryRemains, directory);
    }

    /// <summary>
    /// Signs in without the login window when this machine already holds an ARC licence for one of
    /// the configured profiles that the licence check accepts: the resolver returns only such a
    /// licence, which is then exchanged for a launcher session. False when there is none.
    /// </summary>
    public async Task<bool> RestoreLocalAsync(CancellationToken cancellationToken = default)
    {
        var resolver = new PlaytestingArcCredentialResolver(configuration);
        foreach (PlaytestingArcProfile profile in configuration.ArcProfiles)
        {
            PlaytestingArcCredential? credential = await resolver.FindAsync(profile.Product, profile.Channel, cancellationToken);
            if (credential is null) continue;
            PlaytestingLauncherSession session = await client.ExchangeArcLicenseAsync(
                credential.License,
                credential.Machine,
                configuration.EffectiveDeviceName,
                configuration.Platform,
                configuration.ClientVersion,
                cancellationToken);
            await sessions.UseArcSessionAsync(session, profile.Product, profile.Channel, cancellationToken);
            return true;
        }
        return false;
    }

    private PlaytestingCatalogSlot RequireSlot(string slotId) =>
        slots.FirstOrDefault(slot => slot.Id.Equals(slotId, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArcUpdateException("ARC_ERR_SLOT_NOT_FOUND", "Installationsslot nicht gefunden: " + slotId);

    /// <summary>A store offer is listed so it can be bought, but the account holds no build of it to install.</summary>
    private PlaytestingCatalogSlot RequireInstallable(string slotId)
    {
        PlaytestingCatalogSlot slot = RequireSlot(slotId);
        if (entries[slot.Id].StoreOffer is not null)
            throw new ArcUpdateException("ARC_ERR_STORE_OFFER_NOT_INSTALLABLE", "Diese Edition muss zuerst gekauft werden.");
        return slot;
    }

    private PlaytestingLauncherBuild SelectedBuild(PlaytestingCatalogSlot slot) =>
        selectedBuilds.TryGetValue(slot.Id, out long artifactId)
            ? slot.Builds.FirstOrDefault(build => build.ArtifactId == artifactId) ?? slot.CurrentBuild
            : slot.CurrentBuild;

    /// <summary>Edition and legacy folder names come from the server and must stay one folder below the library.</summary>
    private string LibraryFolder(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name != Path.GetFileName(name) || name.Contains('\\'))
            throw new PlaytestingLauncherException("catalog_invalid", "Der Katalog enthält einen ungültigen Ordnernamen.");
        return Path.Combine(DefaultInstallDirectory, name);
    }

    private static ArcUpdateState LoadState(string installDirectory) =>
        // The state file lives inside the install folder, as in the local mode.
        ArcUpdateStateStore.Load(Path.Combine(installDirectory, ".arc-state.json"));

    /// <summary>
    /// What the catalog and the install folder tell without the build's manifest: the manifest is
    /// read only when installing, so the snapshot carries no file plan.
    /// </summary>
    private ArcUpdaterSlotSnapshot Snapshot(PlaytestingCatalogSlot slot)
    {
        PlaytestingLauncherCatalogEntry entry = entries[slot.Id];
        PlaytestingLauncherBuild build = SelectedBuild(slot);
        string directory = installations.Resolve(slot.Id, slot.DefaultInstallDirectory);
        ArcUpdateState state = LoadState(directory);
        string entryPoint = state.EntryPoint.Length == 0 ? "" : ArcUpdatePaths.Resolve(directory, state.EntryPoint);
        // The same test the local mode uses: a settled state whose entry point still matches its
        // baseline hash.
        bool verified = state.Status is "ready" or "needs_attention" &&
            entryPoint.Length > 0 &&
            File.Exists(entryPoint) &&
            state.BaselineSha256.TryGetValue(state.EntryPoint, out string? knownHash) &&
            ArcUpdatePlanner.Sha256File(entryPoint).Equals(knownHash, StringComparison.OrdinalIgnoreCase);
        bool selectedIsArchived = build.ArtifactId != slot.CurrentBuild.ArtifactId;
        string phase = state.Build == 0 ? "not_installed" :
            state.Build != build.Build ? "update_available" :
            !verified ? "repair_available" :
            "current";
        bool offer = entry.StoreOffer is not null;
        bool canUpdate = !offer && phase != "current";
        return new ArcUpdaterSlotSnapshot(
            slot.Id,
            slot.DisplayName,
            slot.ChannelName,
            directory,
            entryPoint,
            state.Version,
            state.Build,
            build.Version,
            (int)build.Build,
            phase,
            canUpdate,
            verified,
            canUpdate ? build.SizeBytes : 0,
            Array.Empty<ArcUpdaterPlanLine>(),
            slot.Builds.OrderByDescending(item => item.Build)
                .Select(item => new ArcUpdaterVersionChoice(item.ArtifactId, item.Version, item.Build,
                    item.ArtifactId == slot.CurrentBuild.ArtifactId, item.IsArchived, item.PublishedAt))
                .ToArray(),
            build.ArtifactId,
            selectedIsArchived)
        {
            IsStoreOffer = offer,
            PurchaseUrl = entry.StoreOffer?.PurchaseUrl ?? "",
            OfferPlatforms = entry.StoreOffer?.Platforms ?? "",
            ProductName = slot.ProductName,
            EditionName = slot.EditionName,
            EditionDirectoryName = slot.EditionDirectoryName,
            ChannelName = slot.ChannelName,
            Publisher = slot.Publisher,
            ArtworkUrl = slot.ArtworkUrl ?? "",
            Trailers = slot.Trailers,
            MediaOrigin = mediaOrigin,
            HomepageUrl = slot.HomepageUrl,
            AccessKind = entry.AccessKind,
            // The catalog's notes are the current build's, so an older build shows none.
            ReleaseNotes = selectedIsArchived ? "" : entry.ReleaseNotes,
            // Whether files differ is known only from the manifest, so an existing installation
            // may always be reset.
            CanResetCustomizations = !offer && state.Build > 0,
        };
    }

    /// <summary>
    /// Downloads the selected build's archive with progress, then opens it against the build's
    /// signed manifest. The manifest is checked before the archive is opened, so an unverified
    /// manifest stops here with its ARC_ERR code and nothing in the install folder changes.
    /// </summary>
    private async Task<BuildContext> OpenBuildAsync(PlaytestingCatalogSlot slot, IArcUpdateObserver observer, CancellationToken cancellationToken)
    {
        PlaytestingLauncherBuild build = SelectedBuild(slot);
        PlaytestingLauncherSession session = await sessions.RequireFreshAsync(cancellationToken);
        string downloads = Path.Combine(configuration.StateDirectory, "downloads");
        Directory.CreateDirectory(downloads);
        string archivePath = Path.Combine(downloads, build.ArtifactId + ".zip");
        try
        {
            // The catalog gives no archive for a build this account cannot download.
            if (build.ArchiveUrl.Length == 0)
                throw new ArcUpdateException("ARC_ERR_BUILD_NOT_FOUND", "Der gewählte Build ist für diesen Installationsslot nicht verfügbar.");
            await using (var output = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await client.DownloadAsync(new Uri(build.ArchiveUrl, UriKind.RelativeOrAbsolute), session, output,
                    new Progress<long>(bytes => _ = observer.DownloadingAsync(bytes, build.SizeBytes, cancellationToken)), cancellationToken);
            }
            ArcManifestContainer container = await client.BuildManifestAsync(session, build.ArtifactId, cancellationToken);
            ArcUpdateManifest manifest = ArcSignedUpdateManifest.Parse(container);
            var installSlot = new ArcInstallationSlot(slot.Id, slot.DisplayName, installations.Resolve(slot.Id, slot.DefaultInstallDirectory));
            new ArcSlotLayout(slot.ProductSlug, slot.ChannelKey, slot.Platform, [installSlot]).ValidateForManifest(installSlot, manifest);
            ArcZipUpdateSource source = await ArcZipUpdateSource.OpenVerifiedAsync(archivePath, manifest, build.SizeBytes, build.Sha256, cancellationToken);
            return new BuildContext(installSlot, manifest, LoadState(installSlot.InstallDirectory), source, archivePath);
        }
        catch
        {
            // A refused or broken download is fetched again next time.
            File.Delete(archivePath);
            throw;
        }
    }

    /// <summary>Registers the installation so the system's uninstall entry can remove it.</summary>
    private async Task RegisterAsync(PlaytestingCatalogSlot slot, string installDirectory, CancellationToken cancellationToken)
    {
        await PlaytestingManagedAppManager.CreatePlatformDefault(configuration.StateDirectory)
            .RegisterAsync(new PlaytestingManagedAppRecord(slot.Id, slot.DisplayName, installDirectory), cancellationToken);
    }

    private sealed record BuildContext(
        ArcInstallationSlot Slot,
        ArcUpdateManifest Manifest,
        ArcUpdateState State,
        ArcZipUpdateSource Source,
        string ArchivePath) : IDisposable
    {
        public void Dispose()
        {
            Source.Dispose();
            File.Delete(ArchivePath);
        }
    }
}
