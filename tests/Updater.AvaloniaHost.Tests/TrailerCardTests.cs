/*
 * Tests the trailer card in two settings. Inside an UpdaterWindow over a signed-in coordinator, it
 * should appear only for the slot that has trailers. On its own, it gets injected delegates for
 * fetching the poster and for playing. The play delegate records the request, completes a task
 * with its cancellation token and then waits forever, so the test can check that disposing the
 * card cancels that token and hides the card.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>The trailer card as UpdaterWindow joins it, and as it hands a trailer to the player.</summary>
public sealed class TrailerCardTests
{
    [AvaloniaFact]
    public async Task The_window_shows_the_card_for_the_slot_with_trailers_only()
    {
        await using var standIn = await LauncherStandIn.StartAsync();
        var coordinator = await standIn.SignedInCoordinatorAsync(TestContext.Current.CancellationToken);
        var window = new UpdaterWindow(new UpdaterViewModel(coordinator, new UpdaterTextCatalog("en")), true);
        window.Show();
        await Settle(window, "nightfall-standard-playtest");

        Assert.True(window.TrailerCard.IsVisible);
        // The text is searched among all of the card's TextBlocks, so the test does not depend on
        // which block holds the counter and duration.
        Assert.Contains("Trailer 1 / 1 · 1:14", window.TrailerCard.GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Text));

        // The second slot has no trailers, so selecting it must hide the card.
        window.SlotList.SelectedIndex = 1;
        await Settle(window, "emberline-deluxe-playtest");

        Assert.False(window.TrailerCard.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_card_loads_the_poster_from_the_media_origin_and_closing_it_ends_the_player()
    {
        var poster = Path.Combine(LauncherStandIn.FindSample("launcher-data"), "media", "site-assets", "image", "nightfall", "teaser.jpg");
        Uri? asked = null;
        UpdaterTrailerPlayback? handed = null;
        var playing = new TaskCompletionSource<CancellationToken>();
        var card = new UpdaterTrailerCard(new UpdaterTextCatalog("de"),
            (uri, token) => { asked = uri; return File.ReadAllBytesAsync(poster, token); },
            null,
            async (request, token) =>
            {
                handed = request;
                playing.SetResult(token);
                await Task.Delay(Timeout.Infinite, token);
                return true;
            });
        // A not-installed slot with two trailers that share one poster; the poster's relative path
        // is joined to MediaOrigin, as the asserted URI shows.
        var snapshot = new ArcUpdaterSlotSnapshot("nightfall", "Nightfall", "", "", "", "", 0, "", 0, "not_installed", false, false, 0, [], [], 0, false)
        {
            MediaOrigin = new Uri("https://media.testportal.example/"),
            Trailers = [TrailerRuleTests.Trailer(11), TrailerRuleTests.Trailer(12, "/site-assets/videos/nightfall/b.mp4")],
        };

        card.Present(snapshot, false);
        // Next moves to the second trailer, which is why the handed request below carries index 1
        // of 2 trailers.
        card.NextButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The poster fetch runs asynchronously; the short delay and one manual run of UI jobs let
        // its bytes reach the Image.
        await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();

        Assert.True(card.IsVisible);
        Assert.Equal(new Uri("https://media.testportal.example/site-assets/image/nightfall/teaser.jpg"), asked);
        Assert.NotNull(card.GetLogicalDescendants().OfType<Image>().Single().Source);

        card.PlayButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The five-second limit stops a play that never starts from hanging the test.
        var token = await playing.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(("https://media.testportal.example/", "de", 1, 2), (handed!.Origin, handed.Language, handed.Index, handed.Trailers.Count));
        Assert.True(card.IsPlayerActive);
        card.Dispose();
        Assert.True(token.IsCancellationRequested);
        Assert.False(card.IsVisible);
    }

    /// <summary>
    /// At least three rounds run before the check so the selection's posted refresh has begun; then
    /// it waits until the view model is idle on the wanted slot.
    /// </summary>
    private static Task Settle(UpdaterWindow window, string slotId) =>
        UiJobs.RunUntil(() => !window.ViewModel.IsBusy && window.ViewModel.SelectedId == slotId, 500, 3);
}
