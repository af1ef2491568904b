/*
 * Starts the built updater as a separate trailer-player process and checks how
 * UpdaterTrailerProcess runs it. A real player reports ready, is ended when the card's token is
 * cancelled, and leaves no profile folder behind. A plain shell command that prints the ready line
 * and exits 0 counts as played. A player started with arguments it cannot accept exits with 65.
 * Player builds the start info for these runs and gives each one this test's own XDG_DATA_HOME, so
 * the diagnostics log can be read afterwards.
 */
using System.Diagnostics;
using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// The updater started as `--trailer-player`, a process of its own as the card starts it. The page needs
/// WebKitGTK (libwebkit2gtk-4.1-0) and an X display: the test run's own, else one from xvfb-run.
/// </summary>
public sealed class TrailerPlayerTests : IDisposable
{
    // The player's diagnostics go to XDG_DATA_HOME, here a folder of this test's own.
    private readonly string data = Directory.CreateTempSubdirectory("trailer-data-").FullName;

    public void Dispose() => Directory.Delete(data, true);

    private string Log => Path.Combine(data, "Evvovel", "Playtesting Updater", "diagnostics.log");

    /// <summary>
    /// Without DISPLAY the command becomes xvfb-run -a dotnet ..., so the player gets an X server
    /// of its own; passing the assembly path makes dotnet run the built updater.
    /// </summary>
    private ProcessStartInfo Player(params string[] args)
    {
        var display = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 };
        var start = new ProcessStartInfo(display ? "dotnet" : "xvfb-run");
        if (!display) { start.ArgumentList.Add("-a"); start.ArgumentList.Add("dotnet"); }
        start.ArgumentList.Add(typeof(UpdaterTrailerProcess).Assembly.Location);
        start.ArgumentList.Add("--trailer-player");
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = data;
        // Test machines have no D-Bus session bus. Without an address libdbus forks dbus-launch from
        // Avalonia's UI thread, which can hang there while WebKit starts; an address with no bus
        // behind it fails at once.
        start.Environment["DBUS_SESSION_BUS_ADDRESS"] = "unix:path=" + Path.Combine(data, "no-session-bus");
        return start;
    }

    [Fact]
    public async Task Play_starts_the_player_which_shows_the_page_and_ends_when_the_card_lets_go()
    {
        var request = new UpdaterTrailerPlayback { Origin = "https://media.testportal.example/", Trailers = [TrailerRuleTests.Trailer(11)] };
        var profile = "";
        var ready = new TaskCompletionSource();
        using var card = new CancellationTokenSource();

        // The factory receives the encoded payload and a profile folder, and the folder is kept in
        // profile so the test can later check that it was deleted. The ready-received diagnostic
        // code completes ready.
        var run = UpdaterTrailerProcess.RunAsync(request, (payload, root) => Player(payload, profile = root), TimeSpan.FromSeconds(60), card.Token,
            (code, _) => { if (code == "ready-received") ready.TrySetResult(); });
        await Task.WhenAny(ready.Task, run).WaitAsync(TimeSpan.FromSeconds(90), TestContext.Current.CancellationToken);
        // On failure the player's own log becomes the assertion message, since it is the only
        // record of what the child process did.
        Assert.True(ready.Task.IsCompleted, File.Exists(Log) ? File.ReadAllText(Log) : "the player wrote no diagnostics");
        card.Cancel();

        // Cancelling the card's token makes RunAsync end with a cancellation exception rather than
        // a result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(Directory.Exists(profile));
        var trace = File.ReadAllText(Log);
        Assert.Contains("trailer-start document-dom-ready", trace);
        Assert.Contains("trailer-start parent-disconnected", trace);
    }

    [Fact]
    public async Task A_player_that_exits_0_has_played_though_a_process_it_started_still_holds_its_output()
    {
        var request = new UpdaterTrailerPlayback { Origin = "https://media.testportal.example/", Trailers = [TrailerRuleTests.Trailer(11)] };
        // sleep 5 runs in the background and keeps the output pipe open after sh exits 0, yet
        // RunAsync must still report the trailer as played.
        var start = new ProcessStartInfo("sh") { ArgumentList = { "-c", "echo PLAYTESTING_TRAILER_READY; sleep 5 & exit 0" } };

        Assert.True(await UpdaterTrailerProcess.RunAsync(request, (_, _) => start, TimeSpan.FromSeconds(60), TestContext.Current.CancellationToken));
    }

    [Theory]
    [InlineData("arguments")]
    [InlineData("outside")]
    public async Task A_player_start_it_cannot_trust_exits_65(string fault)
    {
        var payload = new UpdaterTrailerPlayback { Origin = "https://media.testportal.example/", Trailers = [TrailerRuleTests.Trailer(11)] }.Encode();
        var name = "Playtesting-Trailer-" + Guid.NewGuid().ToString("N");
        // The arguments case omits the profile folder. The outside case puts a correctly named and
        // marked profile under a fresh temp folder instead of the system temp path. The player
        // must refuse both.
        var parent = fault == "outside" ? Directory.CreateTempSubdirectory("trailer-outside-").FullName : Path.GetTempPath();
        var profile = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
        File.WriteAllText(Path.Combine(profile, ".owned-player"), name);
        var start = fault == "arguments" ? Player(payload) : Player(payload, profile);
        // Input and output are redirected so the child gets pipes rather than the test's console.
        start.RedirectStandardInput = start.RedirectStandardOutput = true;

        using var process = Process.Start(start)!;
        await process.WaitForExitAsync(TestContext.Current.CancellationToken).WaitAsync(TimeSpan.FromSeconds(60));
        Directory.Delete(fault == "outside" ? parent : profile, true);

        Assert.Equal(65, process.ExitCode);
    }
}
