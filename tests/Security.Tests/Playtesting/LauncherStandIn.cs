using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Evvovel.Arc.Updater.Playtesting;
using PlaytestingLauncherServer;

namespace Security.Tests.Playtesting;

/// <summary>
/// The launcher stand-in in-process on port 0 over a copy of samples/launcher-data, a config file
/// pointing at it with a state folder of its own (or the one given), and the parts wired as the
/// updater's App wires them. Updater.AvaloniaHost.Tests compiles this same file.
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
    public static string EntryPoint => PlaytestingDesktopPlatform.PackageEntryPoint(PlaytestingDesktopPlatform.Current);

    public static async Task<LauncherStandIn> StartAsync(string[]? authMethods = null, string? stateDirectory = null, params string[] extra)
    {
        var root = Directory.CreateTempSubdirectory("launcher-").FullName;
        CopyFolder(FindSample("launcher-data"), Path.Combine(root, "data"));
        var server = await LauncherServer.StartAsync([
            "--urls", "http://127.0.0.1:0", "--account", Account, "--password", Password,
            "--data", Path.Combine(root, "data"), "--device-interval", "1", "--Logging:LogLevel:Default", "Warning", .. extra]);
        var configPath = Path.Combine(root, "playtesting_updater_runtime.json");
        await File.WriteAllTextAsync(configPath, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema"] = "evvovel.playtesting.updater-runtime/1",
            ["base_url"] = server.Address.AbsoluteUri,
            ["state_directory"] = stateDirectory ?? "state",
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
        return new LauncherStandIn(root, server, await PlaytestingUpdaterConfiguration.LoadAsync(configPath));
    }

    /// <summary>samples/name of this checkout, found by walking up from the build output.</summary>
    internal static string FindSample(string name)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "samples", name))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "samples", name);
    }

    /// <summary>Copies every file under source to the same relative path under target.</summary>
    internal static void CopyFolder(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }

    /// <summary>What the user does in the browser: post the verification page's form.</summary>
    internal static async Task Decide(Uri page, string userCode, string action)
    {
        using var browser = new HttpClient();
        using var answer = await browser.PostAsync(new Uri(page, "/device"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["user_code"] = userCode, ["action"] = action }), TestContext.Current.CancellationToken);
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>Client, sessions and resolver over this state, as the updater builds them at start.</summary>
    public (PlaytestingLauncherClient Client, PlaytestingLauncherSessionManager Sessions, PlaytestingArcCredentialResolver Resolver) Start()
    {
        var client = new PlaytestingLauncherClient(Configuration.BaseUrl);
        var store = new PlaytestingLauncherSessionStore(Configuration.SessionPath, client.BaseUri, Configuration.Platform);
        var resolver = new PlaytestingArcCredentialResolver(Configuration);
        return (client, new PlaytestingLauncherSessionManager(client, store, Configuration, resolver.FindAsync!), resolver);
    }

    /// <summary>Publishes archive as the stand-in's self-update release; sizeDelta and sha256 falsify the record.</summary>
    public async Task PublishAsync(string version, byte[] archive, long sizeDelta = 0, string? sha256 = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "data", "self-update", PlaytestingDesktopPlatform.Current)).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, "updater.zip"), archive);
        await File.WriteAllTextAsync(Path.Combine(folder, "release.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["version"] = version,
            ["entry_point"] = EntryPoint,
            ["size_bytes"] = archive.Length + sizeDelta,
            ["sha256"] = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(archive)),
            ["archive"] = "updater.zip",
        }));
    }

    /// <summary>Packs files (archive path, source file) and publishes them as the release of version.</summary>
    public async Task PublishAsync(string version, IEnumerable<(string Path, string Source)> files)
    {
        using var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
        {
            foreach (var (path, source) in files)
            {
                zip.CreateEntryFromFile(source, path, CompressionLevel.Fastest);
            }
        }
        await PublishAsync(version, archive.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
    }
}
