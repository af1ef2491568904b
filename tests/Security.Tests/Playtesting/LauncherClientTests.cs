/*
 * Drives PlaytestingLauncherClient and PlaytestingLauncherSessionManager against an in-process
 * LauncherStandIn server. The device test begins an authorization, optionally denies it through
 * the verification page, then waits for the client to end with the matching code. The licence
 * tests check that PlaytestingArcCredentialResolver finds nothing for a stored licence that does
 * not verify. They also check that restoring an ARC session asks the credential callback for the
 * product and channel the session was stored with.
 */
using Evvovel.Arc;
using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

public sealed class LauncherClientTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Theory]
    [InlineData("deny", "device_authorization_denied")]
    [InlineData("expire", "device_authorization_expired")]
    public async Task DeviceAuthorizationEndsWhenDeniedOrExpired(string outcome, string code)
    {
        // A device lifetime of 1 lets the code expire while the client polls; 600 keeps it alive,
        // so only the deny action can end the wait.
        await using var standIn = await LauncherStandIn.StartAsync(extra: ["--device-lifetime", outcome == "expire" ? "1" : "600"]);
        var (client, _, _) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var device = await client.BeginDeviceAuthorizationAsync(configuration.EffectiveDeviceName,
            configuration.Platform, configuration.ClientVersion, "en", Ct);
        if (outcome == "deny")
        {
            // SafeBrowserUri must accept the complete verification URI; its out value is the page
            // whose origin Decide posts the form to.
            Assert.True(PlaytestingLauncherClient.SafeBrowserUri(device.VerificationUriComplete, out var page));
            await LauncherStandIn.Decide(page, device.UserCode, "deny");
        }

        var error = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            client.WaitForDeviceAuthorizationAsync(device, _ => { }, Ct));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task AStoredLicenceThatDoesNotVerifyIsNeverAccepted()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var profile = standIn.Configuration.ArcProfiles.Single();
        var resolver = new PlaytestingArcCredentialResolver(standIn.Configuration);
        var license = new ArcLicenseContainer("evvovel.arc.license/1", "Ed25519", "arc-license-2026",
            "eyJraW5kIjoibGljZW5zZSJ9", "c2lnbmF0dXJl");
        // The container is saved in the folder the resolver uses for this profile, so FindAsync
        // reads exactly this licence.
        await ArcLicenseStore.SaveToDirectoryAsync(resolver.LicenseDirectory(profile), license, Ct);

        // The stored licence does not verify (no pinned key), so there is no credential to use.
        Assert.Null(await resolver.FindAsync(profile.Product, profile.Channel, Ct));
    }

    [Fact]
    public async Task AnArcSessionIsRefreshedWithTheLicenceOfTheChannelItWasSignedInFor()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var (client, sessions, resolver) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var profile = configuration.ArcProfiles.Single();
        // Signed in on the beta channel; its access token is due for refresh.
        await sessions.UseArcSessionAsync(new PlaytestingLauncherSession
        {
            AuthType = "arc", SessionId = "arc-session", AccessToken = "access", RefreshToken = "refresh",
            AccessExpiresAt = DateTimeOffset.UtcNow, RefreshExpiresAt = DateTimeOffset.UtcNow.AddDays(1),
        }, profile.Product, "beta", Ct);
        var asked = new List<(string Product, string Channel)>();
        var license = new ArcLicenseContainer("evvovel.arc.license/1", "Ed25519", "arc-license-2026",
            "eyJraW5kIjoibGljZW5zZSJ9", "c2lnbmF0dXJl");
        // A second manager over the same session file swaps the resolver for a recording callback,
        // so the test sees which product and channel the restore asks for.
        var restarted = new PlaytestingLauncherSessionManager(client,
            new PlaytestingLauncherSessionStore(configuration.SessionPath, client.BaseUri, configuration.Platform), configuration,
            (product, channel, _) =>
            {
                asked.Add((product, channel));
                return Task.FromResult(new PlaytestingArcCredential(product, channel, license, resolver.Machine(profile)));
            });

        // The stand-in refuses every ARC refresh; the licence asked for is the stored session's.
        var refused = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => restarted.TryRestoreAsync(Ct));
        Assert.Equal("arc_license_invalid", refused.Code);
        // One request, for beta rather than the profile's own playtest channel, shows that the
        // stored session's channel is used.
        Assert.Equal([(profile.Product, "beta")], asked);
    }
}
