using System.Security.Cryptography;
using Evvovel.Arc.Updater;
using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

/// <summary>The launcher's catalog and build files, read through the client from the stand-in over the sample folder.</summary>
public sealed class CatalogTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>samples/launcher-data/catalog copied into the stand-in's data folder, so tests never change the sample.</summary>
    internal static void CopySampleCatalog(string root)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "samples", "launcher-data"))) directory = directory.Parent!;
        var source = Path.Combine(directory.FullName, "samples", "launcher-data", "catalog");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(root, "data", "catalog", Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    private static async Task<(LauncherStandIn StandIn, PlaytestingLauncherClient Client, PlaytestingLauncherSession Session)> SignedInAsync()
    {
        var standIn = await LauncherStandIn.StartAsync();
        CopySampleCatalog(standIn.Root);
        var (client, _) = standIn.Start();
        var session = await client.SignInAsync(LauncherStandIn.Account, LauncherStandIn.Password, "test", "linux-x64", "0.7.15", Ct);
        return (standIn, client, session);
    }

    [Fact]
    public async Task CatalogListsSlotsWithBuildsNotesTrailersAndTheStoreOffer()
    {
        var (standIn, client, session) = await SignedInAsync();
        await using var _ = standIn;
        using var __ = client;

        var catalog = await client.CatalogAsync(session, "linux-x64", "de", Ct);

        Assert.Equal("https://media.testportal.example/", catalog.MediaOrigin);
        Assert.Equal(["nightfall-standard-playtest", "emberline-deluxe-playtest"], catalog.Slots.Select(slot => slot.Id));
        var nightfall = catalog.Slots[0];
        // The current build is the newest one not archived; its size and hash are the archive's own.
        var archive = await File.ReadAllBytesAsync(Path.Combine(standIn.Root, "data", "catalog", "builds", "2041", "archive.zip"), Ct);
        Assert.Equal(2041, nightfall.CurrentBuild!.ArtifactId);
        Assert.Equal(archive.Length, nightfall.CurrentBuild.SizeBytes);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(archive)), nightfall.CurrentBuild.Sha256);
        Assert.Equal([false, true], nightfall.Builds.Select(build => build.IsArchived));
        Assert.StartsWith("Hafenlevel", nightfall.ReleaseNotes);
        Assert.Equal("approved_tester", nightfall.AccessKind);
        Assert.Single(PlaytestingLauncherTrailer.SafeList(nightfall.Trailers));
        Assert.Null(nightfall.StoreOffer);
        // An offer is listed with where to buy it, but without a download.
        var offer = catalog.Slots[1];
        Assert.Equal("https://testportal.example/en/store/emberline", offer.StoreOffer!.PurchaseUrl);
        Assert.Equal("", offer.CurrentBuild!.ArchiveUrl);
        Assert.Empty((await client.CatalogAsync(session, "freebsd-x64", "en", Ct)).Slots);
    }

    [Fact]
    public async Task BuildFilesNeedASessionAndTheSignedManifestIsRefusedHere()
    {
        var (standIn, client, session) = await SignedInAsync();
        await using var _ = standIn;
        using var __ = client;
        var catalog = await client.CatalogAsync(session, "linux-x64", "en", Ct);

        using var archive = new MemoryStream();
        await client.DownloadAsync(new Uri(catalog.Slots[0].CurrentBuild!.ArchiveUrl, UriKind.Relative), session, archive, null, Ct);
        Assert.Equal(catalog.Slots[0].CurrentBuild!.SizeBytes, archive.Length);
        // The pinned manifest key is all-zero, so no published manifest verifies on this machine.
        var container = await client.BuildManifestAsync(session, 2041, Ct);
        var refused = Assert.Throws<ArcUpdateException>(() => ArcSignedUpdateManifest.Parse(container));
        Assert.StartsWith("ARC_ERR_MANIFEST_", refused.Code);

        var offer = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            client.DownloadAsync(new Uri("api/launcher/v1/builds/3007/archive", UriKind.Relative), session, Stream.Null, null, Ct));
        Assert.Equal("purchase_required", offer.Code);
        await client.LogoutAsync(session, Ct);
        var signedOut = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => client.CatalogAsync(session, "linux-x64", "en", Ct));
        Assert.Equal("launcher_authentication_required", signedOut.Code);
    }

    [Fact]
    public async Task InstallationFolderBindingsSurviveARestartAndDefaultsNeverOverrideThem()
    {
        var root = Directory.CreateTempSubdirectory("installations-").FullName;
        try
        {
            var path = Path.Combine(root, "installations.json");
            var store = new PlaytestingInstallationStore(path);
            await store.LoadAsync(Ct);
            await store.SetAsync("nightfall", Path.Combine(root, "chosen"), Ct);
            await store.BindMissingAsync(new Dictionary<string, string>
            {
                ["nightfall"] = Path.Combine(root, "default"),
                ["emberline"] = Path.Combine(root, "emberline"),
            }, Ct);

            var restarted = new PlaytestingInstallationStore(path);
            await restarted.LoadAsync(Ct);
            Assert.Equal(Path.Combine(root, "chosen"), restarted.Resolve("nightfall", Path.Combine(root, "default")));
            Assert.Equal(Path.Combine(root, "emberline"), restarted.Resolve("emberline", "/elsewhere"));
            Assert.Equal(Path.Combine(root, "unbound"), restarted.Resolve("unbound", Path.Combine(root, "unbound")));
            var invalid = Assert.Throws<PlaytestingLauncherException>(() => restarted.Resolve("../up", root));
            Assert.Equal("installation_id_invalid", invalid.Code);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
