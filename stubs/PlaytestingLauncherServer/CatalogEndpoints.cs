// Part of the Playtesting launcher stand-in (see Program.cs): the game catalog the updater window
// lists and the build files it downloads. Everything is read from DATA/catalog/ at request time:
//   catalog.json                      media_origin and the slots with their builds and trailers
//   builds/ARTIFACT_ID/archive.zip    the build's archive (size and SHA-256 are taken from the file)
//   builds/ARTIFACT_ID/manifest.json  the build's signed manifest, served as it is
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PlaytestingLauncherServer;

public static class CatalogEndpoints
{
    public static void MapLauncherCatalog(this WebApplication app)
    {
        // The slots and builds the signed-in account sees for one platform; notes in the asked
        // language, else English.
        app.MapGet("api/launcher/v1/catalog", (HttpContext context, LauncherState state) =>
        {
            if (state.Authenticate(context) is null)
                return LauncherResults.Error(context, 401, "launcher_authentication_required", "Sign in first.");
            var platform = context.Request.Query["platform"].ToString();
            var language = context.Request.Query["language"].ToString();
            if (platform.Length == 0)
                return LauncherResults.Error(context, 400, "platform_required", "The platform is missing.");
            var catalog = ReadCatalog(state);
            var slots = new JsonArray();
            foreach (var slot in catalog["slots"]?.AsArray() ?? [])
            {
                if (slot is null) continue;
                var offer = slot["store_offer"] is JsonObject;
                var builds = (slot["builds"]?.AsArray() ?? [])
                    .Where(build => build?["platforms"]?.AsArray().Any(item => item?.GetValue<string>() == platform) == true)
                    .Select(build => Build(state, build!, platform, offer))
                    .ToList();
                if (builds.Count == 0) continue;
                // The current build is the newest one not archived.
                var current = builds.Where(build => build["archived"]?.GetValue<bool>() != true)
                    .MaxBy(build => build["build"]!.GetValue<long>()) ?? builds.MaxBy(build => build["build"]!.GetValue<long>())!;
                var answer = slot.DeepClone().AsObject();
                answer.Remove("builds");
                answer["platform"] = platform;
                answer["release_notes"] = Notes(slot["release_notes"], language);
                answer["current_build"] = current.DeepClone();
                answer["builds"] = new JsonArray(builds.Select(build => (JsonNode)build).ToArray());
                slots.Add(answer);
            }
            return LauncherResults.Ok(new JsonObject
            {
                ["media_origin"] = catalog["media_origin"]?.DeepClone() ?? "",
                ["slots"] = slots,
            });
        });

        app.MapGet("api/launcher/v1/builds/{artifactId:long}/archive", (HttpContext context, LauncherState state, long artifactId) =>
            BuildFile(context, state, artifactId, "archive.zip", "application/zip"));
        app.MapGet("api/launcher/v1/builds/{artifactId:long}/manifest", (HttpContext context, LauncherState state, long artifactId) =>
            BuildFile(context, state, artifactId, "manifest.json", "application/json"));
    }

    /// <summary>A build's files go only to a signed-in account, and never for a slot it can only buy.</summary>
    private static IResult BuildFile(HttpContext context, LauncherState state, long artifactId, string name, string contentType)
    {
        if (state.Authenticate(context) is null)
            return LauncherResults.Error(context, 401, "launcher_authentication_required", "Sign in first.");
        var slot = (ReadCatalog(state)["slots"]?.AsArray() ?? []).FirstOrDefault(item =>
            (item?["builds"]?.AsArray() ?? []).Any(build => build?["artifact_id"]?.GetValue<long>() == artifactId));
        var path = Path.Combine(BuildDirectory(state, artifactId), name);
        if (slot is null || !File.Exists(path))
            return LauncherResults.Error(context, 404, "build_not_found", "This build is not available.");
        if (slot["store_offer"] is JsonObject)
            return LauncherResults.Error(context, 403, "purchase_required", "This edition has to be bought first.");
        return Results.File(path, contentType);
    }

    private static JsonObject Build(LauncherState state, JsonNode build, string platform, bool offer)
    {
        var artifactId = build["artifact_id"]!.GetValue<long>();
        var archive = Path.Combine(BuildDirectory(state, artifactId), "archive.zip");
        var exists = File.Exists(archive);
        return new JsonObject
        {
            ["artifact_id"] = artifactId,
            ["version"] = build["version"]?.GetValue<string>() ?? "",
            ["build"] = build["build"]?.GetValue<long>() ?? 0,
            ["platform"] = platform,
            ["published_at"] = build["published_at"]?.GetValue<string>() ?? "",
            ["archived"] = build["archived"]?.GetValue<bool>() ?? false,
            // An offer lists its builds but gives no download.
            ["archive_url"] = offer || !exists ? "" : $"api/launcher/v1/builds/{artifactId}/archive",
            ["size_bytes"] = exists ? new FileInfo(archive).Length : 0,
            ["sha256"] = exists ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(archive))) : "",
        };
    }

    private static string Notes(JsonNode? notes, string language) => notes switch
    {
        JsonObject byLanguage => (byLanguage[language] ?? byLanguage["en"] ?? byLanguage.FirstOrDefault().Value)?.GetValue<string>() ?? "",
        JsonValue text => text.GetValue<string>(),
        _ => "",
    };

    private static JsonNode ReadCatalog(LauncherState state) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(state.Options.DataDirectory, "catalog", "catalog.json")))
        ?? throw new InvalidDataException("catalog.json is empty.");

    private static string BuildDirectory(LauncherState state, long artifactId) =>
        Path.Combine(state.Options.DataDirectory, "catalog", "builds", artifactId.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
