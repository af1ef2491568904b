// Part of the Playtesting launcher stand-in (see Program.cs). Stands in for the launcher server's
// self-update release service: the release of the updater for one platform and its archive.
// Both come from the data folder, one folder per platform: self-update/<platform>/release.json
// (version, entry_point, size_bytes, sha256, archive and, for macOS, signature_kind,
// apple_team_id, bundle_id) and the archive it names.
// make-self-update-release.sh writes such a folder from a published updater.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PlaytestingLauncherServer;

public static class SelfUpdateEndpoints
{
    public static void MapSelfUpdate(this WebApplication app)
    {
        // GET api/launcher/v1/self-update/release?platform=linux-x64: 404 release_not_found when
        // the data folder holds no release for that platform.
        app.MapGet("/api/launcher/v1/self-update/release", (HttpContext context, LauncherServerOptions options, string? platform) =>
        {
            if (!TryReadRelease(options.DataDirectory, platform, out var release, out _))
            {
                return LauncherResults.Error(context, 404, "release_not_found", "No self-update release for this platform.");
            }
            release.Remove("archive");
            release["platform"] = platform;
            // Relative, so the client fetches it from the same server it asked.
            release["download_url"] = "api/launcher/v1/self-update/archive/" + platform;
            return Results.Json(release);
        });

        app.MapGet("/api/launcher/v1/self-update/archive/{platform}", (HttpContext context, LauncherServerOptions options, string platform) =>
            TryReadRelease(options.DataDirectory, platform, out _, out var archive)
                ? Results.File(archive, "application/zip")
                : LauncherResults.Error(context, 404, "release_not_found", "No self-update release for this platform."));
    }

    private static bool TryReadRelease(string dataDirectory, string? platform, out JsonObject release, out string archive)
    {
        release = new JsonObject();
        archive = "";
        // Only the platform tokens the updater knows name a folder, so the query cannot walk the
        // file system.
        if (platform is not ("windows-x64" or "macos-arm64" or "macos-x64" or "linux-x64" or "linux-arm64")) return false;
        var folder = Path.Combine(Path.GetFullPath(dataDirectory), "self-update", platform);
        var path = Path.Combine(folder, "release.json");
        if (!File.Exists(path)) return false;
        release = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject();
        var name = release["archive"]?.GetValue<string>() ?? "";
        if (!Regex.IsMatch(name, @"^[A-Za-z0-9][A-Za-z0-9._-]*$")) return false;
        archive = Path.Combine(folder, name);
        return File.Exists(archive);
    }
}
