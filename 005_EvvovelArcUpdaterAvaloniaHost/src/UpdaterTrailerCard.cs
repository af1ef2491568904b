/*
 * Shows a trailer preview card for the selected slot snapshot. Present filters the snapshot's
 * trailers by offline state and origin, builds a change key, and resets and selects the first item
 * only when that key changes. Select wraps the index, cancels any playback and poster load, bumps
 * a generation counter and starts LoadPoster, which drops results whose generation no longer
 * matches. PlayAsync hands the chosen trailer and the text language to an injected player and
 * shows a failure strip if launch fails. An error in Present or Select calls Disable, after which
 * Present and PlayAsync do nothing; Dispose resets and hides the card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// Accepts only absolute HTTPS origins at the root path; user information, queries and fragments are rejected.
/// </summary>
public static class UpdaterTrailerAddress
{
    public static bool SafeOrigin(Uri? origin)
    {
        return origin is not null && origin.IsAbsoluteUri && origin.Scheme == Uri.UriSchemeHttps && origin.UserInfo.Length == 0
            && origin.AbsolutePath == "/" && origin.Query.Length == 0 && origin.Fragment.Length == 0;
    }
}

/// <summary>Only a manifest snapshot fetched as HTTPS by the selected Slot Source enters this preview.</summary>
public sealed class UpdaterTrailerCard : Border, IDisposable
{
    /// <summary>
    /// 2 MiB, or 2,097,152 bytes, is used both as the HTTP buffer limit in DownloadPoster and as
    /// the size check in LoadPoster.
    /// </summary>
    private const int MaximumPosterBytes = 2 * 1024 * 1024;
    private readonly UpdaterTextCatalog texts;
    /// <summary>
    /// The constructor fills these with DownloadPoster, UpdaterTrailerProcess.PlayAsync and a
    /// diagnostics recorder when the caller passes null.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task<byte[]>> posterLoader;
    private readonly Func<UpdaterTrailerPlayback, CancellationToken, Task<bool>> player;
    private readonly Action<Exception> report;
    private readonly Image picture = new() { Stretch = Stretch.UniformToFill };
    private readonly Border playBadge;
    private readonly TextBlock label = new() { FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock failure = new() { IsVisible = false, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 12, Foreground = Brushes.White, Background = new SolidColorBrush(Color.Parse("#0E1A27")), Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Bottom };
    /// <summary>
    /// Each is non-null only while its load or play runs. Cancel clears the field before
    /// cancelling, and the async methods clear it in finally only if it still holds their own
    /// source.
    /// </summary>
    private CancellationTokenSource? posterRequest, playback;
    private Bitmap? poster;
    private IReadOnlyList<PlaytestingLauncherTrailer> trailers = Array.Empty<PlaytestingLauncherTrailer>();
    private Uri? origin;
    /// <summary>
    /// Fingerprint of the last presented list; "" means nothing is shown.
    /// </summary>
    private string key = "";
    /// <summary>
    /// generation is raised by each Select and Reset so a poster that arrives late can tell it is
    /// stale.
    /// </summary>
    private int index, generation;
    /// <summary>
    /// Nothing in the class clears either flag once set.
    /// </summary>
    private bool disposed, disabled;

    public Button PlayButton { get; } = new()
    {
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0), Padding = new Thickness(0),
        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch
    };
    public Button PreviousButton { get; } = new()
    {
        Content = "‹", Width = 44, Height = 44, Padding = new Thickness(0), FontSize = 22,
        HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
    };
    public Button NextButton { get; } = new()
    {
        Content = "›", Width = 44, Height = 44, Padding = new Thickness(0), FontSize = 22,
        HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// True from the start of PlayAsync until its finally runs or Select or Reset cancels it.
    /// </summary>
    public bool IsPlayerActive { get { return playback is not null; } }
    public bool HasPlaybackError { get { return failure.IsVisible; } }
    public bool IsPlayIndicatorVisible { get { return playBadge.IsVisible; } }
    public int SelectedIndex { get { return index; } }

    public UpdaterTrailerCard(
        UpdaterTextCatalog texts,
        Func<Uri, CancellationToken, Task<byte[]>>? posterLoader = null,
        Action<Exception>? errorReporter = null,
        Func<UpdaterTrailerPlayback, CancellationToken, Task<bool>>? player = null)
    {
        this.texts = texts;
        this.posterLoader = posterLoader ?? DownloadPoster;
        this.player = player ?? UpdaterTrailerProcess.PlayAsync;
        report = errorReporter ?? (static error => PlaytestingDiagnostics.RecordUnexpected(PlaytestingUpdaterConfiguration.ProductionDefault(), "trailer-preview", error));
        Background = new SolidColorBrush(Color.Parse("#0E1A27"));
        BorderBrush = new SolidColorBrush(Color.Parse("#6F8FA8"));
        BorderThickness = new Thickness(1);
        Padding = new Thickness(1);
        Grid root = new() { RowDefinitions = new RowDefinitions("*,44") };
        Grid frame = new() { ClipToBounds = true };
        playBadge = new Border
        {
            IsVisible = false, Background = new SolidColorBrush(Color.Parse("#EE08131F")),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Width = 60, Height = 52,
            Child = new TextBlock { Text = "▶", Foreground = Brushes.White, FontSize = 27, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        PlayButton.Content = playBadge;
        PlayButton.Cursor = new Cursor(StandardCursorType.Hand);
        // The badge shows while the pointer is over the button or keyboard focus is inside it.
        PlayButton.PointerEntered += (_, _) => UpdateIndicator(true);
        PlayButton.PointerExited += (_, _) => UpdateIndicator(false);
        PlayButton.GotFocus += (_, _) => UpdateIndicator(true);
        // On focus loss the badge stays if the pointer is still over the button.
        PlayButton.LostFocus += (_, _) => UpdateIndicator(PlayButton.IsPointerOver);
        PlayButton.Click += async (_, _) => await PlayAsync();
        AutomationProperties.SetName(PlayButton, texts.Resolve("trailer.play"));
        AutomationProperties.SetName(this, texts.Resolve("trailer.title"));
        AutomationProperties.SetName(PreviousButton, texts.Resolve("trailer.previous"));
        AutomationProperties.SetName(NextButton, texts.Resolve("trailer.next"));
        frame.Children.Add(picture);
        frame.Children.Add(PlayButton);
        frame.Children.Add(failure);
        // Three columns of 44, star and 44 pixels; PreviousButton keeps the default column 0.
        Grid buttons = new() { ColumnDefinitions = new ColumnDefinitions("44,*,44"), ColumnSpacing = 2 };
        buttons.Children.Add(PreviousButton);
        buttons.Children.Add(label);
        buttons.Children.Add(NextButton);
        Grid.SetColumn(label, 1);
        Grid.SetColumn(NextButton, 2);
        // index - 1 can be -1; Select wraps it to the last trailer.
        PreviousButton.Click += (_, _) => Select(index - 1);
        NextButton.Click += (_, _) => Select(index + 1);
        root.Children.Add(frame);
        root.Children.Add(buttons);
        Grid.SetRow(buttons, 1);
        Child = root;
        // The card stays hidden until Present finds trailers.
        IsVisible = false;
        SetWidth(224);
    }

    public void SetWidth(double width)
    {
        Width = width;
        // The 4 covers border and padding on both sides, 9/16 keeps the frame at 16:9, and 48 is
        // the 44-pixel button row plus 4. For example, 224 gives 220 * 9 / 16 + 48 = 171.75.
        Height = (width - 4) * 9 / 16 + 48;
    }

    private void UpdateIndicator(bool hover)
    {
        playBadge.IsVisible = hover || PlayButton.IsKeyboardFocusWithin;
    }

    public void Present(ArcUpdaterSlotSnapshot? selected, bool offline)
    {
        if (disposed || disabled) return;
        try
        {
            // Trailers are offered only when online and the origin passes SafeOrigin; otherwise
            // the list is empty.
            IReadOnlyList<PlaytestingLauncherTrailer> items = offline || !UpdaterTrailerAddress.SafeOrigin(selected?.MediaOrigin)
                ? Array.Empty<PlaytestingLauncherTrailer>() : PlaytestingLauncherTrailer.SafeList(selected?.Trailers);
            // The key joins slot id, origin and every trailer field with newlines. An empty list
            // gives "", so a repeated empty presentation returns early without resetting.
            string next = items.Count == 0 ? "" : selected!.Id + "\n" + selected.MediaOrigin?.ToString() + "\n" +
                string.Join('\n', items.Select(t => $"{t.Id}|{t.VideoUrl}|{t.PosterUrl}|{t.DurationSeconds}"));
            // An unchanged key keeps the current selection, poster and running playback.
            if (key == next) return;
            Reset();
            key = next;
            trailers = items;
            origin = selected?.MediaOrigin;
            IsVisible = items.Count > 0;
            if (IsVisible) Select(0);
        }
        catch (Exception error) { Disable(error); }
    }

    private void Select(int value)
    {
        // Reset empties trailers, so after Disable or Dispose this returns at once.
        if (disposed || trailers.Count == 0 || origin is null) return;
        try
        {
            // Cancelling before raising generation makes any in-flight LoadPoster see either
            // cancellation or a generation mismatch.
            Cancel(ref playback);
            Cancel(ref posterRequest);
            generation++;
            // With 3 trailers, -1 becomes (-1 + 3) % 3 = 2 and 3 becomes 6 % 3 = 0. This holds
            // only for values of at least -Count, which the callers respect.
            index = (value + trailers.Count) % trailers.Count;
            failure.IsVisible = false;
            PlayButton.IsEnabled = true;
            picture.Source = null;
            poster?.Dispose();
            poster = null;
            var item = trailers[index];
            // A duration of 125 seconds renders as "2:05"; zero or less omits the duration.
            label.Text = $"{texts.Resolve("trailer.title")} {index + 1} / {trailers.Count}" +
                (item.DurationSeconds > 0 ? $" · {item.DurationSeconds / 60}:{item.DurationSeconds % 60:00}" : "");
            PreviousButton.IsVisible = NextButton.IsVisible = trailers.Count > 1;
            posterRequest = new CancellationTokenSource();
            // Not awaited. The poster URL is resolved against the origin; a bad URL throws here
            // and reaches Disable, while LoadPoster catches its own errors.
            _ = LoadPoster(new Uri(origin, item.PosterUrl), generation, posterRequest);
        }
        catch (Exception error) { Disable(error); }
    }

    /// <summary>Opens only the selected checked manifest item with the public installer language.</summary>
    public async Task PlayAsync()
    {
        // The playback check blocks a second click while a launch is pending.
        if (disposed || disabled || playback is not null || origin is null || trailers.Count == 0) return;
        CancellationTokenSource pending = new();
        try
        {
            // Set before the await so reentrant calls return at the guard above.
            playback = pending;
            PlayButton.IsEnabled = false;
            failure.IsVisible = false;
            bool launched;
            try
            {
                launched = await player(new UpdaterTrailerPlayback { Origin = origin.AbsoluteUri, Language = texts.Language, Trailers = trailers, Index = index }, pending.Token);
            }
            catch (OperationCanceledException) when (pending.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Report(error);
                if (!pending.IsCancellationRequested && !disposed) ShowPlaybackFailure();
                return;
            }
            // A player that returns false, when not cancelled, shows the failure strip.
            if (!pending.IsCancellationRequested && !disposed && !launched) ShowPlaybackFailure();
        }
        finally
        {
            // If Select or Reset already took the field, the button state belongs to the new
            // selection, so it is left alone.
            if (ReferenceEquals(playback, pending))
            {
                playback = null;
                if (!disposed) PlayButton.IsEnabled = true;
            }
            pending.Dispose();
        }
    }

    private void ShowPlaybackFailure()
    {
        failure.Text = texts.Resolve("trailer.failed");
        failure.IsVisible = true;
    }

    private async Task LoadPoster(Uri uri, int expected, CancellationTokenSource pending)
    {
        CancellationToken token = pending.Token;
        try
        {
            byte[] body = await posterLoader(uri, token);
            // A result for an older selection is discarded without touching the picture.
            if (token.IsCancellationRequested || disposed || generation != expected) return;
            // Empty or oversized bodies are rejected; the catch below reports them.
            if (body.Length is > MaximumPosterBytes or 0) throw new InvalidDataException("Invalid poster size.");
            using MemoryStream stream = new(body, false);
            // Decoded to 720 pixels wide; a decode failure is reported and the picture stays
            // empty.
            Bitmap bitmap = Bitmap.DecodeToWidth(stream, 720, BitmapInterpolationMode.HighQuality);
            poster = bitmap;
            picture.Source = bitmap;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { Report(error); }
        finally
        {
            // Clears the field only if no newer request has replaced it.
            if (ReferenceEquals(posterRequest, pending)) posterRequest = null;
            pending.Dispose();
        }
    }

    /// <summary>
    /// No redirects, no cookies and a 10-second timeout. A response over the buffer limit makes the
    /// call throw, which LoadPoster reports.
    /// </summary>
    private static async Task<byte[]> DownloadPoster(Uri uri, CancellationToken token)
    {
        using HttpClientHandler handler = new() { AllowAutoRedirect = false, UseCookies = false };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = MaximumPosterBytes };
        return await client.GetByteArrayAsync(uri, token);
    }

    private void Report(Exception error)
    {
        // Reporter failures are swallowed so error reporting cannot break the UI.
        try { report(error); }
        catch (Exception) { }
    }

    private void Cancel(ref CancellationTokenSource? value)
    {
        // The field is cleared before cancelling so the owner's finally block no longer sees it as
        // its own.
        CancellationTokenSource? source = value;
        value = null;
        try { source?.Cancel(); }
        catch (Exception error) { Report(error); }
    }

    private void Reset()
    {
        // Raising generation invalidates any poster still loading.
        generation++;
        Cancel(ref playback);
        Cancel(ref posterRequest);
        picture.Source = null;
        poster?.Dispose();
        poster = null;
        trailers = Array.Empty<PlaytestingLauncherTrailer>();
        // Clearing the key makes the next Present reload even if the content is unchanged.
        key = "";
        failure.IsVisible = false;
    }

    public void Disable(Exception error)
    {
        Report(error);
        // Set before Reset so a throwing Reset still leaves the card disabled.
        disabled = true;
        try { Reset(); }
        catch (Exception cleanup) { Report(cleanup); }
        IsVisible = false;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        try { Reset(); } catch (Exception error) { Report(error); }
        IsVisible = false;
    }
}
