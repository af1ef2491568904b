using System.Text.Json;
using Evvovel.Arc;
using Evvovel.Arc.Updater.Playtesting;
using PlaytestingLauncherServer;

namespace Security.Tests.Playtesting;

/// <summary>
/// The launcher stand-in started in-process on port 0, with a config file pointing at it and a
/// state folder of its own, wired the way the updater's App wires client, store and manager.
/// </summary>
internal sealed class LauncherStandIn : IAsyncDisposable
{
    public const string Account = "tester";
    public const string Password = "secret";

    private LauncherStandIn(string root, StartedLauncherServer server, PlaytestingUpdaterConfiguration configuration)
    {
        Root = root;
        Server = server;
        Configuration = configuration;
    }

    public string Root { get; }
    public StartedLauncherServer Server { get; }
    public PlaytestingUpdaterConfiguration Configuration { get; }

    public static async Task<LauncherStandIn> StartAsync(params string[] extra)
    {
        var root = Directory.CreateTempSubdirectory("launcher-").FullName;
        var server = await LauncherServer.StartAsync([
            "--urls", "http://127.0.0.1:0", "--account", Account, "--password", Password,
            "--data", Path.Combine(root, "data"), "--Logging:LogLevel:Default", "Warning", .. extra]);
        var configPath = Path.Combine(root, "playtesting_updater_runtime.json");
        await File.WriteAllTextAsync(configPath, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema"] = "evvovel.playtesting.updater-runtime/1",
            ["base_url"] = server.Address.AbsoluteUri,
            ["state_directory"] = "state",
            ["arc_profiles"] = new[]
            {
                new Dictionary<string, object>
                {
                    ["display_name"] = "Demo", ["product"] = "playtesting-demo", ["channel"] = "playtest",
                    ["product_version"] = "1.0.0", ["required_any_identifiers"] = Array.Empty<string>(),
                    ["base_url"] = "http://127.0.0.1:9/",
                },
            },
        }));
        return new LauncherStandIn(root, server, await PlaytestingUpdaterConfiguration.LoadAsync(configPath));
    }

    /// <summary>A fresh client, store and manager over the same state, as after an updater restart.</summary>
    public (PlaytestingLauncherClient Client, PlaytestingLauncherSessionManager Sessions) Start()
    {
        var client = new PlaytestingLauncherClient(Configuration.BaseUrl);
        var store = new PlaytestingLauncherSessionStore(Configuration.SessionPath, client.BaseUri, Configuration.Platform);
        var resolver = new PlaytestingArcCredentialResolver(Configuration);
        return (client, new PlaytestingLauncherSessionManager(client, store, Configuration, resolver.FindAsync!));
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

public sealed class LauncherClientTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task CapabilitiesOfferBothSignInMethods()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var (client, _) = standIn.Start();
        using var _client = client;

        var capabilities = await client.CapabilitiesAsync(Ct);

        // The login window offers what both server and configuration list.
        Assert.Equal(["playtesting_account", "arc_license"],
            capabilities.AuthMethods.Intersect(standIn.Configuration.AuthMethods, StringComparer.Ordinal));
    }

    [Fact]
    public async Task AccountSignInGivesASessionAndAWrongPasswordIsRefused()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var (client, sessions) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;

        var session = await client.SignInAsync(LauncherStandIn.Account, LauncherStandIn.Password,
            configuration.EffectiveDeviceName, configuration.Platform, configuration.ClientVersion, Ct);
        await sessions.UseAccountSessionAsync(session, Ct);
        Assert.Equal("account", session.AuthType);
        Assert.Equal(session.SessionId, (await sessions.ReadLocalAsync(Ct))?.SessionId);

        var refused = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => client.SignInAsync(
            LauncherStandIn.Account, "wrong", configuration.EffectiveDeviceName, configuration.Platform,
            configuration.ClientVersion, Ct));
        Assert.Equal("account_login_invalid", refused.Code);
        Assert.Equal(401, refused.Status);
        Assert.StartsWith("LRQ-", refused.RequestId);
    }

    [Fact]
    public async Task DeviceAuthorizationSignsInOnceTheCodeIsApproved()
    {
        await using var standIn = await LauncherStandIn.StartAsync("--device-interval", "1");
        var (client, sessions) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var device = await client.BeginDeviceAuthorizationAsync(configuration.EffectiveDeviceName,
            configuration.Platform, configuration.ClientVersion, "en", Ct);
        Assert.True(PlaytestingLauncherClient.SafeBrowserUri(device.VerificationUriComplete, out var page));
        var progress = new List<PlaytestingDeviceAuthorizationProgressKind>();

        var waiting = client.WaitForDeviceAuthorizationAsync(device, polling => progress.Add(polling.Kind), Ct);
        // The first poll finds it pending; then the user confirms the code on the page.
        while (progress.Count == 0 && !waiting.IsCompleted) await Task.Delay(50, Ct);
        await Decide(page, device.UserCode, "approve");
        var session = await waiting;

        await sessions.UseAccountSessionAsync(session, Ct);
        Assert.Equal("account", session.AuthType);
        Assert.Contains(PlaytestingDeviceAuthorizationProgressKind.Pending, progress);
    }

    [Theory]
    [InlineData("deny", "device_authorization_denied")]
    [InlineData("expire", "device_authorization_expired")]
    public async Task DeviceAuthorizationEndsWhenDeniedOrExpired(string outcome, string code)
    {
        await using var standIn = await LauncherStandIn.StartAsync("--device-interval", "1",
            "--device-lifetime", outcome == "expire" ? "1" : "600");
        var (client, _) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var device = await client.BeginDeviceAuthorizationAsync(configuration.EffectiveDeviceName,
            configuration.Platform, configuration.ClientVersion, "en", Ct);
        if (outcome == "deny")
        {
            Assert.True(PlaytestingLauncherClient.SafeBrowserUri(device.VerificationUriComplete, out var page));
            await Decide(page, device.UserCode, "deny");
        }

        var error = await Assert.ThrowsAsync<PlaytestingLauncherException>(() =>
            client.WaitForDeviceAuthorizationAsync(device, _ => { }, Ct));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task ArcLicenceExchangeIsRefusedAndNoStoredLicenceIsAccepted()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var (client, _) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var profile = configuration.ArcProfiles.Single();
        var resolver = new PlaytestingArcCredentialResolver(configuration);
        var license = new ArcLicenseContainer("evvovel.arc.license/1", "Ed25519", "arc-license-2026",
            "eyJraW5kIjoibGljZW5zZSJ9", "c2lnbmF0dXJl");
        await ArcLicenseStore.SaveToDirectoryAsync(resolver.LicenseDirectory(profile), license, Ct);

        // The stored licence does not verify (no pinned key), so there is no credential to use.
        Assert.Null(await resolver.FindAsync(profile.Product, profile.Channel, Ct));
        var refused = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => client.ExchangeArcLicenseAsync(
            license, resolver.Machine(profile), configuration.EffectiveDeviceName, configuration.Platform,
            configuration.ClientVersion, Ct));
        Assert.Equal("arc_license_invalid", refused.Code);
        Assert.Equal(403, refused.Status);
    }

    /// <summary>What the user does in the browser: post the verification page's form.</summary>
    private static async Task Decide(Uri page, string userCode, string action)
    {
        using var browser = new HttpClient();
        using var answer = await browser.PostAsync(new Uri(page, "/device"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["user_code"] = userCode, ["action"] = action }), Ct);
        answer.EnsureSuccessStatusCode();
    }
}
