/*
 * Unit-tests the rules behind trailer playback, with no UI involved. They cover the page's content
 * security policy and start call, and how the navigation guard classifies targets before and after
 * the page loads. They also cover the encoding of the playback request the card passes to the
 * player process. Trailer builds a trailer with a fixed poster and a 74-second duration and is
 * shared by the other trailer tests.
 */
using System.Text;
using Evvovel.Arc.Updater.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;

namespace Updater.AvaloniaHost.Tests;

/// <summary>The rules the trailer page, the player's navigation guard and the hand-over to the player rest on.</summary>
public sealed class TrailerRuleTests
{
    private static readonly Uri Origin = new("https://media.testportal.example/");

    internal static PlaytestingLauncherTrailer Trailer(long id, string video = "/site-assets/videos/nightfall/teaser.mp4") =>
        new() { Id = id, VideoUrl = video, PosterUrl = "/site-assets/image/nightfall/teaser.jpg", DurationSeconds = 74 };

    [Fact]
    public void The_page_allows_exactly_the_selected_media_and_announces_itself()
    {
        // Index 1 selects the second trailer, so the page calls choose(1). Both trailers share one
        // poster, so img-src lists the same URL twice, while media-src lists each video once, each
        // joined to the origin.
        var page = UpdaterTrailerDocument.Create(Origin, [Trailer(1), Trailer(2, "/site-assets/videos/nightfall/b.mp4")], new UpdaterTextCatalog("en"), 1);

        Assert.Contains("img-src https://media.testportal.example/site-assets/image/nightfall/teaser.jpg https://media.testportal.example/site-assets/image/nightfall/teaser.jpg;", page);
        Assert.Contains("media-src https://media.testportal.example/site-assets/videos/nightfall/teaser.mp4 https://media.testportal.example/site-assets/videos/nightfall/b.mp4;", page);
        Assert.Contains("choose(1)", page);
        Assert.Contains("\"playtesting-trailer-dom-ready-v1\"", page);
    }

    [Theory]
    [InlineData("http://media.testportal.example/", 1, 0, false)]
    public void The_page_refuses_a_bad_selection(string origin, int count, int index, bool badPath)
    {
        // The one case given has an http origin with a good path and index 0, so only the scheme
        // can make Create throw; badPath would switch in a path containing '..'.
        var trailers = Enumerable.Range(1, count).Select(id => Trailer(id, badPath ? "/site-assets/../secret.mp4" : "/site-assets/videos/a.mp4")).ToArray();

        Assert.Throws<ArgumentException>(() => UpdaterTrailerDocument.Create(new Uri(origin), trailers, new UpdaterTextCatalog("en"), index));
    }

    [Theory]
    [InlineData(null, "empty", true, true)]
    [InlineData("about:blank", "blank", true, true)]
    [InlineData("data:text/html;base64,PGI+", "inline-html", false, true)]
    [InlineData("data:text/plain,hi", "other-data", false, false)]
    [InlineData("about:srcdoc", "other-about", false, false)]
    [InlineData("https://media.testportal.example/x", "web", false, false)]
    [InlineData("file:///etc/passwd", "file", false, false)]
    [InlineData("javascript:alert(1)", "other", false, false)]
    [InlineData("page.html", "relative", false, false)]
    public void Navigation_kinds_and_what_passes(string? target, string kind, bool afterLoad, bool whileLoading)
    {
        // Null stands for no target, and relative strings stay relative URIs, so Kind can report
        // them as relative instead of failing to parse.
        var uri = target is null ? null : new Uri(target, UriKind.RelativeOrAbsolute);

        // Per the cases, only the empty target and about:blank pass after load, and base64 inline
        // HTML passes only while loading; every other kind, web and file URLs included, is refused
        // both times.
        Assert.Equal(kind, UpdaterTrailerNavigation.Kind(uri));
        Assert.Equal(afterLoad, UpdaterTrailerNavigation.IsAllowed(uri, false));
        Assert.Equal(whileLoading, UpdaterTrailerNavigation.IsAllowed(uri, true));
    }

    [Fact]
    public void The_hand_over_encodes_only_a_valid_request_and_decodes_it_back()
    {
        var request = new UpdaterTrailerPlayback { Origin = Origin.AbsoluteUri, Language = "de", Trailers = [Trailer(1), Trailer(2)], Index = 1 };

        // A round trip through Encode and Decode must keep the origin, language, index and trailer
        // list.
        var decoded = UpdaterTrailerPlayback.Decode(request.Encode());

        Assert.Equal((request.Origin, "de", 1), (decoded.Origin, decoded.Language, decoded.Index));
        Assert.Equal(request.Trailers, decoded.Trailers);
        // Each change alone makes Encode throw: an http origin, the language xx, an index equal to
        // the count of two trailers, or seven trailers.
        Assert.Throws<ArgumentException>(() => (request with { Origin = "http://media.testportal.example/" }).Encode());
        Assert.Throws<ArgumentException>(() => (request with { Language = "xx" }).Encode());
        Assert.Throws<ArgumentException>(() => (request with { Index = 2 }).Encode());
        Assert.Throws<ArgumentException>(() => (request with { Trailers = Enumerable.Range(1, 7).Select(id => Trailer(id)).ToArray() }).Encode());
    }

    [Theory]
    [InlineData("{\"Origin\":\"https://media.testportal.example/\",\"Trailers\":[],\"Index\":0}")]
    public void Decoding_checks_the_request_again(string json)
    {
        // An empty trailer list is refused on decode even though the JSON is well formed, so
        // Decode does not rely on Encode having checked the request.
        Assert.Throws<ArgumentException>(() => UpdaterTrailerPlayback.Decode(Convert.ToBase64String(Encoding.UTF8.GetBytes(json))));
    }

    [Fact]
    public void Decoding_refuses_an_oversized_payload_before_reading_it()
    {
        // 16388 characters of 'A' are well-formed base64; the asserted message shows the payload
        // is refused for its size, not as malformed content.
        var oversized = new string('A', 16388);

        Assert.Equal("Invalid trailer request size.", Assert.Throws<ArgumentException>(() => UpdaterTrailerPlayback.Decode(oversized)).Message);
    }
}
