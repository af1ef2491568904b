// Part of the Playtesting launcher stand-in (see Program.cs): stands in for the media host behind the
// catalog's media_origin, which serves the trailers' posters and videos to anyone, signed in or not,
// as a public web host does. Files are read from DATA/media/ at request time under the path the
// catalog names: poster_url "/site-assets/image/nightfall/teaser.jpg" is
// DATA/media/site-assets/image/nightfall/teaser.jpg.
// The trailer card and the player take only an https origin at the root path, so the updater reaches
// these files when the stand-in also listens on https under the origin's name (README, "Trailers").
using Microsoft.Extensions.FileProviders;

namespace PlaytestingLauncherServer;

public static class MediaEndpoints
{
    public static void UseLauncherMedia(this WebApplication app)
    {
        var root = Path.Combine(app.Services.GetRequiredService<LauncherServerOptions>().DataDirectory, "media");
        // A data folder without media serves none; the catalog and sign-in still answer.
        if (!Directory.Exists(root)) return;
        // Static files answer range requests, which the player's video element sends.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root) });
    }
}
