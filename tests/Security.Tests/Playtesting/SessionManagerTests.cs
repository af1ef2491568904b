using Evvovel.Arc.Updater.Playtesting;

namespace Security.Tests.Playtesting;

public sealed class SessionManagerTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task SavedSessionIsRestoredAfterARestartAndRefreshedWhenDue()
    {
        // Access tokens that live 30 seconds are due for refresh at once (the margin is a minute).
        await using var standIn = await LauncherStandIn.StartAsync("--access-lifetime", "30");
        var (client, sessions) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var signedIn = await client.SignInAsync(LauncherStandIn.Account, LauncherStandIn.Password,
            configuration.EffectiveDeviceName, configuration.Platform, configuration.ClientVersion, Ct);
        await sessions.UseAccountSessionAsync(signedIn, Ct);
        // No per-user protection on Linux: the file is kept plain, readable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(configuration.SessionPath));

        var (client2, restarted) = standIn.Start();
        using var _client2 = client2;
        var restored = await restarted.TryRestoreAsync(Ct);

        Assert.NotNull(restored);
        Assert.Equal(signedIn.SessionId, restored.SessionId);
        Assert.NotEqual(signedIn.AccessToken, restored.AccessToken);
        // The refreshed session is what the next start finds on disk.
        var (client3, third) = standIn.Start();
        using var _client3 = client3;
        Assert.Equal(restored.AccessToken, (await third.ReadLocalAsync(Ct))?.AccessToken);
    }

    [Fact]
    public async Task LogoutEndsTheSessionOnTheServerAndOnDisk()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var (client, sessions) = standIn.Start();
        using var _client = client;
        var configuration = standIn.Configuration;
        var session = await client.SignInAsync(LauncherStandIn.Account, LauncherStandIn.Password,
            configuration.EffectiveDeviceName, configuration.Platform, configuration.ClientVersion, Ct);
        await sessions.UseAccountSessionAsync(session, Ct);

        await sessions.LogoutAsync(cancellationToken: Ct);

        Assert.False(File.Exists(configuration.SessionPath));
        Assert.Null(await standIn.Start().Sessions.TryRestoreAsync(Ct));
        var refused = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => client.LogoutAsync(session, Ct));
        Assert.Equal("launcher_authentication_required", refused.Code);
        var required = await Assert.ThrowsAsync<PlaytestingLauncherException>(() => sessions.RequireFreshAsync(Ct));
        Assert.Equal(401, required.Status);
    }
}
