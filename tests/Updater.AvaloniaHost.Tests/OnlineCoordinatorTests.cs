/*
 * Exercises ArcPlaytestingUpdaterCoordinator against a LauncherStandIn serving the sample catalog.
 * Most tests use SignedInCoordinatorAsync, which signs in and stores a session first. They cover
 * what InspectAsync reports, an install up to its manifest check, build selection through
 * UpdaterViewModel, folder binding across a second coordinator, token refresh and sign-out.
 * Observer records download progress so the install test can compare received bytes with the
 * slot's DownloadBytes.
 */
using Evvovel.Arc.Updater;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

/// <summary>ArcPlaytestingUpdaterCoordinator's jobs against the launcher stand-in over the sample catalog.</summary>
public sealed class OnlineCoordinatorTests
{
    /// <summary>
    /// These are the slot ids of the two sample products, and SlotIds lists Nightfall first.
    /// </summary>
    private const string Nightfall = "nightfall-standard-playtest";
    private const string Emberline = "emberline-deluxe-playtest";

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private sealed class Observer : IArcUpdateObserver
    {
        /// <summary>
        /// Download progress writes this field while the test thread reads it, so both sides use
        /// Interlocked. It holds the latest reported byte count, not a running sum.
        /// </summary>
        public long Downloaded;
        public ValueTask DownloadingAsync(long downloadedBytes, long totalBytes, CancellationToken cancellationToken = default)
        {
            Interlocked.Exchange(ref Downloaded, downloadedBytes);
            return ValueTask.CompletedTask;
        }
        public ValueTask StagingAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
        public ValueTask BeforeApplyAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Slots_carry_what_the_catalog_gives()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var coordinator = await standIn.SignedInCoordinatorAsync(Ct);

        // PrepareAsync loads the slot list that SlotIds reports below.
        await coordinator.PrepareAsync(false, Ct);
        var slot = await coordinator.InspectAsync(Nightfall, Ct);

        Assert.Equal([Nightfall, Emberline], coordinator.SlotIds);
        Assert.Equal(LauncherStandIn.Account, coordinator.Account!.Username);
        // A slot with nothing installed reports not_installed but can still be updated to the
        // newest version, 1.4.0.
        Assert.Equal(("not_installed", "1.4.0", true), (slot.Status, slot.AvailableVersion, slot.CanUpdate));
        // With no folder bound, the install folder is the default directory joined with the
        // product's display name.
        Assert.Equal(Path.Combine(coordinator.DefaultInstallDirectory, "Nightfall Standard"), slot.InstallDirectory);
        // Versions come newest first: 1.4.0 is marked current and 1.3.2 archived.
        Assert.Equal([("1.4.0", true, false), ("1.3.2", false, true)],
            slot.AvailableVersions.Select(choice => (choice.Version, choice.IsCurrent, choice.IsArchived)));
        Assert.Equal(new Uri("https://media.testportal.example/"), slot.MediaOrigin);
        Assert.Single(slot.Trailers);
        Assert.Equal(("approved_tester", "https://testportal.example/en/products/nightfall"), (slot.AccessKind, slot.HomepageUrl));
        Assert.StartsWith("Harbour level", slot.ReleaseNotes);
        var offer = await coordinator.InspectAsync(Emberline, Ct);
        // Emberline is a store offer: it carries a purchase URL and cannot be updated.
        Assert.Equal((true, "https://testportal.example/en/store/emberline", false), (offer.IsStoreOffer, offer.PurchaseUrl, offer.CanUpdate));
    }

    [Fact]
    public async Task Install_downloads_the_archive_and_stops_at_the_manifest_check()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var coordinator = await standIn.SignedInCoordinatorAsync(Ct);
        var slot = await coordinator.InspectAsync(Nightfall, Ct);
        var observer = new Observer();

        // The update fails only after the download. The checks below show the archive arrived in
        // full, the install folder was never created, and the downloads folder holds no file.
        var refused = await Assert.ThrowsAsync<ArcUpdateException>(() => coordinator.UpdateAsync(Nightfall, observer, Ct));

        // The pinned manifest key is all-zero: the archive arrives, its manifest never verifies,
        // and nothing is written to the install folder.
        Assert.StartsWith("ARC_ERR_MANIFEST_", refused.Code);
        // The last progress report may land after the exception surfaces, so the loop waits up to
        // 100 tries of 10 ms, about one second, for the count to reach DownloadBytes.
        for (var wait = 0; wait < 100 && Interlocked.Read(ref observer.Downloaded) < slot.DownloadBytes; wait++) await Task.Delay(10, Ct);
        Assert.Equal(slot.DownloadBytes, Interlocked.Read(ref observer.Downloaded));
        Assert.False(Directory.Exists(slot.InstallDirectory));
        Assert.Empty(Directory.GetFiles(Path.Combine(standIn.Configuration.StateDirectory, "downloads")));
    }

    [Fact]
    public async Task A_store_offer_cannot_be_installed_and_only_listed_builds_can_be_selected()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var coordinator = await standIn.SignedInCoordinatorAsync(Ct);

        // A store offer is refused by UpdateAsync with its own code.
        var offer = await Assert.ThrowsAsync<ArcUpdateException>(() => coordinator.UpdateAsync(Emberline, new Observer(), Ct));
        Assert.Equal("ARC_ERR_STORE_OFFER_NOT_INSTALLABLE", offer.Code);

        // An older build of a slot that is not installed: the button says Switch, as its status text does.
        var model = new UpdaterViewModel(coordinator, new UpdaterTextCatalog("en"));
        await model.InitializeAsync(Ct);
        // 2031 is the artifact id of the 1.3.2 build, as the next assert shows. Selecting it moves
        // the selected slot to that archived version.
        await model.SelectBuildAsync(2031, Ct);
        var older = model.Selected!;
        Assert.Equal(("1.3.2", 2031L, true, true), (older.AvailableVersion, older.SelectedArtifactId, older.SelectedIsArchived, older.CanUpdate));
        // The status stays not_installed, but an archived build turns the main action into Switch
        // and the status message into the archive message.
        Assert.Equal(("not_installed", "action.switch", "status.archive.message"), (older.Status, model.MainActionKey, UpdaterViewModel.StatusKeys(older).Message));
        // An artifact id the catalog does not list is refused with the build-not-found code.
        var unknown = await Assert.ThrowsAsync<ArcUpdateException>(() => coordinator.SelectBuildAsync(Nightfall, 3007, Ct));
        Assert.Equal("ARC_ERR_BUILD_NOT_FOUND", unknown.Code);
    }

    [Fact]
    public async Task Folders_are_bound_once_kept_across_a_restart_and_a_legacy_installation_wins()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var coordinator = await standIn.SignedInCoordinatorAsync(Ct);
        // An earlier updater's folder that holds an installation is bound instead of the edition folder.
        var legacy = Path.Combine(coordinator.DefaultInstallDirectory, "Nightfall");
        Directory.CreateDirectory(legacy);
        // A minimal state file with status ready is enough for this folder to count as an
        // installation.
        await File.WriteAllTextAsync(Path.Combine(legacy, ".arc-state.json"),
            """{"schema":"evvovel.arc.update-state/2","version":"1.3.2","build":132,"status":"ready"}""", Ct);
        var chosen = Path.Combine(standIn.Root, "chosen");

        Assert.Equal(legacy, (await coordinator.InspectAsync(Nightfall, Ct)).InstallDirectory);
        // Choosing a folder for Emberline binds it even though nothing is installed there.
        await coordinator.ChangeInstallDirectoryAsync(Emberline, chosen, Ct);
        // The placeholder names the bound folder too: the window compares it after a failed inspection.
        Assert.Equal(chosen, coordinator.DescribeSlot(Emberline).InstallDirectory);

        // A second coordinator over a fresh client and session manager acts as the next start. The
        // bindings it reports show they do not live only in the first coordinator.
        var (client, sessions, _) = standIn.Start();
        var restarted = standIn.Coordinator(client, sessions);
        var nightfall = await restarted.InspectAsync(Nightfall, Ct);
        // The 1.3.2 install in the legacy folder is seen as outdated against the catalog's 1.4.0,
        // and CanStart is false.
        Assert.Equal((legacy, "update_available", "1.3.2", false), (nightfall.InstallDirectory, nightfall.Status, nightfall.InstalledVersion, nightfall.CanStart));
        Assert.Equal(chosen, (await restarted.InspectAsync(Emberline, Ct)).InstallDirectory);
    }

    [Fact]
    public async Task The_catalog_is_read_with_a_session_refreshed_when_due()
    {
        // Tokens live 30 seconds, inside the client's one-minute margin: each is due at once.
        await using var standIn = await LauncherStandIn.StartAsync(extra: ["--access-lifetime", "30"]);
        // Signs in by hand instead of through SignedInCoordinatorAsync, so the first access token
        // can be compared with the stored one afterwards.
        var (client, sessions, _) = standIn.Start();
        var session = await client.SignInAsync(LauncherStandIn.Account, LauncherStandIn.Password, "test", standIn.Configuration.Platform, "0.7.15", Ct);
        await sessions.UseAccountSessionAsync(session, Ct);
        var coordinator = standIn.Coordinator(client, sessions);

        await coordinator.PrepareAsync(false, Ct);

        Assert.Equal(2, coordinator.SlotIds.Count);
        // The stored session holds a different access token, which shows reading the catalog
        // refreshed it.
        Assert.NotEqual(session.AccessToken, (await sessions.ReadLocalAsync(Ct))!.AccessToken);
    }

    [Fact]
    public async Task Sign_out_ends_the_session_and_the_local_restore_finds_no_accepted_licence()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var coordinator = await standIn.SignedInCoordinatorAsync(Ct);
        await coordinator.PrepareAsync(false, Ct);

        // Nothing is installed, so RestoreLocalAsync finds no accepted licence and returns false.
        Assert.False(await coordinator.RestoreLocalAsync(Ct));
        // With no installation, Start is refused by the coordinator's own code, while Uninstall is
        // refused with a launcher error code.
        var notReady = await Assert.ThrowsAsync<ArcUpdateException>(() => coordinator.StartAsync(Nightfall, Ct));
        Assert.Equal("ARC_ERR_INSTALLATION_NOT_READY", notReady.Code);
        var notInstalled = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => coordinator.UninstallAsync(Nightfall, Ct));
        Assert.Equal("managed_app_not_found", notInstalled.Code);
        await coordinator.LogoutAsync(Ct);

        // After sign-out the slot falls back to loading and the session file is deleted.
        Assert.Equal("loading", coordinator.DescribeSlot(Nightfall).Status);
        Assert.False(File.Exists(standIn.Configuration.SessionPath));
        // A later PrepareAsync fails with launcher_authentication_required, so a new sign-in is
        // needed.
        var signedOut = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => coordinator.PrepareAsync(true, Ct));
        Assert.Equal("launcher_authentication_required", signedOut.Code);
    }
}
