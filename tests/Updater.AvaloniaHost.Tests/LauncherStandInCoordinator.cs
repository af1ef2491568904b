using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// The online coordinator over the shared launcher stand-in; kept here because Security.Tests,
/// which compiles LauncherStandIn too, does not reference the updater program.
/// </summary>
internal static class LauncherStandInCoordinator
{
    /// <summary>A coordinator over a signed-in session, as App builds it once the login window is done.</summary>
    public static async Task<ArcPlaytestingUpdaterCoordinator> SignedInCoordinatorAsync(this LauncherStandIn standIn, CancellationToken cancellationToken)
    {
        var (client, sessions, _) = standIn.Start();
        var session = await client.SignInAsync(LauncherStandIn.Account, LauncherStandIn.Password, "test", standIn.Configuration.Platform, "0.7.15", cancellationToken);
        await sessions.UseAccountSessionAsync(session, cancellationToken);
        return standIn.Coordinator(client, sessions);
    }

    public static ArcPlaytestingUpdaterCoordinator Coordinator(this LauncherStandIn standIn, PlaytestingLauncherClient client, PlaytestingLauncherSessionManager sessions) =>
        new(standIn.Configuration, client, sessions, new PlaytestingUpdaterLanguageManager(standIn.Configuration));
}
