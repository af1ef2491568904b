using System.Text.Json;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;
using PlaytestingLauncherServer;

namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// The launcher stand-in in-process on port 0 over a copy of samples/launcher-data, a config file
/// pointing at it with a state folder of its own, and the parts wired as the updater's App wires them.
/// </summary>
internal sealed class OnlineStandIn : IAsyncDisposable
{
    public const string Account = "tester";
    public const string Password = "secret";

    private OnlineStandIn(string root, StartedLauncherServer server, PlaytestingUpdaterConfiguration configuration)
    {
        Root = root;
        Server = server;
        Configuration = configuration;
    }

    public string Root { get; }
    public StartedLauncherServer Server { get; }
    public PlaytestingUpdaterConfiguration Configuration { get; }

    public static async Task<OnlineStandIn> StartAsync(string[]? authMethods = null, params string[] extra)
    {
        var root = Directory.CreateTempSubdirectory("online-").FullName;
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "samples", "launcher-data"))) directory = directory.Parent!;
        var sample = Path.Combine(directory.FullName, "samples", "launcher-data");
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(root, "data", Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var server = await LauncherServer.StartAsync([
            "--urls", "http://127.0.0.1:0", "--account", Account, "--password", Password,
            "--data", Path.Combine(root, "data"), "--device-interval", "1", .. extra]);
        var configPath = Path.Combine(root, "playtesting_updater_runtime.json");
        await File.WriteAllTextAsync(configPath, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema"] = "evvovel.playtesting.updater-runtime/1",
            ["base_url"] = server.Address.AbsoluteUri,
            ["state_directory"] = "state",
            ["language"] = "en",
            ["auth_methods"] = authMethods ?? ["playtesting_account", "arc_license"],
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
        return new OnlineStandIn(root, server, await PlaytestingUpdaterConfiguration.LoadAsync(configPath));
    }

    /// <summary>Client, sessions and resolver over this state, as the updater builds them at start.</summary>
    public (PlaytestingLauncherClient Client, PlaytestingLauncherSessionManager Sessions, PlaytestingArcCredentialResolver Resolver) Start()
    {
        var client = new PlaytestingLauncherClient(Configuration.BaseUrl);
        var store = new PlaytestingLauncherSessionStore(Configuration.SessionPath, client.BaseUri, Configuration.Platform);
        var resolver = new PlaytestingArcCredentialResolver(Configuration);
        return (client, new PlaytestingLauncherSessionManager(client, store, Configuration, resolver.FindAsync!), resolver);
    }

    /// <summary>A coordinator over a signed-in session, as App builds it once the login window is done.</summary>
    public async Task<ArcPlaytestingUpdaterCoordinator> SignedInCoordinatorAsync(CancellationToken cancellationToken)
    {
        var (client, sessions, _) = Start();
        var session = await client.SignInAsync(Account, Password, "test", Configuration.Platform, "0.7.15", cancellationToken);
        await sessions.UseAccountSessionAsync(session, cancellationToken);
        return Coordinator(client, sessions);
    }

    public ArcPlaytestingUpdaterCoordinator Coordinator(PlaytestingLauncherClient client, PlaytestingLauncherSessionManager sessions) =>
        new(Configuration, client, sessions, new PlaytestingUpdaterLanguageManager(Configuration));

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
    }
}
