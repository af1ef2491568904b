using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// One ARC product the login window offers a sign-in button for: the licence it activates and
/// exchanges, and the ARC licence server that activates it.
/// </summary>
public sealed record PlaytestingArcProfile(
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("product_version")] string ProductVersion,
    [property: JsonPropertyName("required_any_identifiers")] IReadOnlyCollection<string> RequiredAnyIdentifiers,
    [property: JsonPropertyName("base_url")] string BaseUrl);

/// <summary>
/// The online mode's settings: the launcher server, the sign-in methods and ARC profiles offered,
/// and where this user's state lives. Either the embedded production default or a file with the
/// schema evvovel.playtesting.updater-runtime/1.
/// </summary>
public sealed class PlaytestingUpdaterConfiguration
{
    public const string SchemaName = "evvovel.playtesting.updater-runtime/1";

    /// <summary>The default ARC channel name.</summary>
    public const string DefaultChannel = "playtest";

    private const int MaxFileBytes = 256 * 1024;

    private PlaytestingUpdaterConfiguration(
        string baseUrl,
        string displayName,
        IReadOnlyList<string> authMethods,
        IReadOnlyList<PlaytestingArcProfile> arcProfiles,
        string language,
        string deviceName,
        string productId,
        string stateDirectory)
    {
        BaseUrl = baseUrl;
        DisplayName = displayName;
        AuthMethods = authMethods;
        ArcProfiles = arcProfiles;
        Language = language;
        EffectiveDeviceName = string.IsNullOrWhiteSpace(deviceName) ? DefaultDeviceName() : deviceName.Trim();
        // Without an explicit product the first ARC profile's product is the effective one.
        EffectiveProductId = !string.IsNullOrWhiteSpace(productId) ? productId.Trim()
            : arcProfiles.Count > 0 ? arcProfiles[0].Product : "";
        Platform = PlaytestingDesktopPlatform.Current;
        StateDirectory = Path.GetFullPath(stateDirectory);
        SessionPath = Path.Combine(StateDirectory, "session.json");
        // The same file name PlaytestingUpdaterLanguageManager.ResolveForStateDirectory reads.
        LanguagePreferencePath = Path.Combine(StateDirectory, "language.json");
        SelfUpdateHandshakeDirectory = Path.Combine(StateDirectory, "self-update", "handshake");
        ManagedHostExecutablePath = Path.Combine(StateDirectory, "host",
            PlaytestingDesktopPlatform.IsArchive(Platform)
                ? PlaytestingDesktopPlatform.PackageEntryPoint(Platform)
                : "Playtesting Updater.exe");
    }

    public string BaseUrl { get; }
    public string DisplayName { get; }
    public IReadOnlyList<string> AuthMethods { get; }
    public IReadOnlyList<PlaytestingArcProfile> ArcProfiles { get; }
    /// <summary>"auto" or a language code.</summary>
    public string Language { get; }
    public string EffectiveDeviceName { get; }
    public string EffectiveProductId { get; }
    public string ClientVersion => "0.7.15";
    public string Platform { get; }
    /// <summary>This user's updater state: session, language, diagnostics, self-update files.</summary>
    public string StateDirectory { get; }
    public string SessionPath { get; }
    public string LanguagePreferencePath { get; }
    public string SelfUpdateHandshakeDirectory { get; }
    public string ManagedHostExecutablePath { get; }

    /// <summary>The configuration built into the updater, used when no config file sits beside it.</summary>
    public static PlaytestingUpdaterConfiguration ProductionDefault() => new(
        "https://testportal.example/",
        "Playtesting Updater",
        ["playtesting_account", "arc_license"],
        [],
        "auto",
        "",
        "",
        DefaultStateDirectory());

    /// <summary>
    /// Reads a config file. Failures carry ARC_ERR_UPDATER_CONFIG_* in code and message, since the
    /// updater's --validate-config and start-up report only such codes.
    /// </summary>
    public static async Task<PlaytestingUpdaterConfiguration> LoadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        StoredConfiguration? stored;
        try
        {
            if (new FileInfo(fullPath).Length > MaxFileBytes) throw Invalid("ARC_ERR_UPDATER_CONFIG_INVALID");
            await using var input = File.OpenRead(fullPath);
            // ConfigureAwait(false): the updater's App waits for this task on its UI thread during start.
            stored = await JsonSerializer.DeserializeAsync<StoredConfiguration>(input, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            throw Invalid("ARC_ERR_UPDATER_CONFIG_INVALID", error);
        }
        if (stored is null || stored.Schema != SchemaName) throw Invalid("ARC_ERR_UPDATER_CONFIG_SCHEMA");
        if (!IsAllowedEndpoint(stored.BaseUrl)) throw Invalid("ARC_ERR_UPDATER_CONFIG_BASE_URL");
        var profiles = stored.ArcProfiles ?? [];
        foreach (var profile in profiles)
        {
            if (profile is null || string.IsNullOrWhiteSpace(profile.DisplayName) ||
                string.IsNullOrWhiteSpace(profile.Product) || string.IsNullOrWhiteSpace(profile.Channel) ||
                string.IsNullOrWhiteSpace(profile.ProductVersion) || !IsAllowedEndpoint(profile.BaseUrl))
            {
                throw Invalid("ARC_ERR_UPDATER_CONFIG_INVALID");
            }
        }
        var language = string.IsNullOrWhiteSpace(stored.Language) ? "auto" : stored.Language.Trim();
        // A relative state folder lives beside the config file, like the local mode's paths.
        var stateDirectory = string.IsNullOrWhiteSpace(stored.StateDirectory)
            ? DefaultStateDirectory()
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fullPath) ?? ".", stored.StateDirectory));
        return new PlaytestingUpdaterConfiguration(
            stored.BaseUrl.TrimEnd('/') + "/",
            string.IsNullOrWhiteSpace(stored.DisplayName) ? "Playtesting Updater" : stored.DisplayName.Trim(),
            stored.AuthMethods is { Count: > 0 } methods ? methods : ["playtesting_account", "arc_license"],
            profiles.Select(profile => profile with
            {
                RequiredAnyIdentifiers = profile.RequiredAnyIdentifiers ?? []
            }).ToArray(),
            language,
            stored.DeviceName ?? "",
            stored.ProductId ?? "",
            stateDirectory);
    }

    /// <summary>HTTPS, or plain HTTP to a loopback host only, as ArcClient allows.</summary>
    internal static bool IsAllowedEndpoint(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) &&
        string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);

    private static PlaytestingLauncherException Invalid(string code, Exception? inner = null) =>
        new(code, code, 0, "", inner, 0);

    /// <summary>The user's own data folder: LocalAppData, Application Support, or XDG_DATA_HOME.</summary>
    private static string DefaultStateDirectory()
    {
        string root;
        if (OperatingSystem.IsWindows())
        {
            root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (OperatingSystem.IsMacOS())
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
        }
        else
        {
            root = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
        }
        return Path.Combine(root, "Evvovel", "Playtesting Updater");
    }

    private static string DefaultDeviceName()
    {
        var name = Environment.MachineName;
        return string.IsNullOrWhiteSpace(name) ? "Playtesting Updater" : name;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class StoredConfiguration
    {
        [JsonPropertyName("schema")]
        public string Schema { get; init; } = "";

        [JsonPropertyName("base_url")]
        public string BaseUrl { get; init; } = "";

        [JsonPropertyName("display_name")]
        public string? DisplayName { get; init; }

        [JsonPropertyName("auth_methods")]
        public List<string>? AuthMethods { get; init; }

        [JsonPropertyName("arc_profiles")]
        public List<PlaytestingArcProfile>? ArcProfiles { get; init; }

        [JsonPropertyName("language")]
        public string? Language { get; init; }

        [JsonPropertyName("device_name")]
        public string? DeviceName { get; init; }

        [JsonPropertyName("product_id")]
        public string? ProductId { get; init; }

        [JsonPropertyName("state_directory")]
        public string? StateDirectory { get; init; }
    }
}
