/*
 * Runs a child process that plays trailers in a native web view inside an Avalonia window, started
 * by a parent that redirects its standard input and output. Run checks the arguments and the
 * temporary profile folder, then starts the desktop lifetime; framework initialization builds the
 * window, and once the window has opened the browser is created, an HTML document is loaded from a
 * string, and playback begins when the page shows it is ready. The ready, closed and
 * documentLoading flags are shared by the event handlers, so playback starts at most once and a
 * failure shuts down only once. Navigation is filtered by UpdaterTrailerNavigation, and failures
 * record diagnostics and exit with code 65, while the file also defines the player window and an
 * uninstall confirmation dialog.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Evvovel.Arc.Activation;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Evvovel.Arc.Updater.AvaloniaHost;

public sealed class UpdaterTrailerPlayerApplication : Application
{
    /// <summary>
    /// Run sets these static fields before the application starts, and the instance code reads them
    /// later.
    /// </summary>
    private static UpdaterTrailerPlayback request = null!;
    private static string profileRoot = "";
    private static string attempt = "";
    private NativeWebView view = null!;
    private UpdaterTrailerPlayerWindow window = null!;
    /// <summary>
    /// Set once playback starts, and never cleared.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set when the window closes or a failure is handled, and checked by every handler before it
    /// acts.
    /// </summary>
    private bool closed;
    /// <summary>
    /// True from the call to NavigateToString until playback starts; only while it is true is
    /// inline HTML navigation allowed.
    /// </summary>
    private bool documentLoading;
    /// <summary>
    /// Records a step code under "trailer-start" with the attempt suffix, and swallows any
    /// exception so that diagnostics cannot stop the player.
    /// </summary>
    private static void Trace(string code)
    {
        try { PlaytestingDiagnostics.Record(PlaytestingUpdaterConfiguration.ProductionDefault(), "trailer-start", code, attempt); }
        catch (Exception) { }
    }
    public static int Run(string[] args)
    {
        try
        {
            // Needs exactly three arguments and both standard streams redirected; args[0] is not
            // read here.
            if (args.Length != 3 || !Console.IsInputRedirected || !Console.IsOutputRedirected) throw new ArgumentException("Invalid player entry point.");
            request = UpdaterTrailerPlayback.Decode(args[1]);
            profileRoot = Path.GetFullPath(args[2]);
            var token = Path.GetFileName(profileRoot);
            // The profile must sit directly in the temp folder, be named with the fixed prefix
            // plus 32 lowercase hex digits, and hold an ".owned-player" file whose whole text
            // equals that name. Any mismatch, or a failed read, throws and ends in exit code 65.
            if (!Regex.IsMatch(token, "^Playtesting-Trailer-[a-f0-9]{32}$") || Path.GetDirectoryName(profileRoot) != Path.TrimEndingDirectorySeparator(Path.GetTempPath()) || File.ReadAllText(Path.Combine(profileRoot, ".owned-player")) != token) throw new ArgumentException("Invalid player profile.");
            // Keeps the last 12 hex digits of the folder name to tag diagnostic records.
            attempt = token[^12..];
            Trace("version-0.7.15");
            // Returns when the main window closes or Shutdown is called, giving the exit code
            // passed to it.
            return AppBuilder.Configure<UpdaterTrailerPlayerApplication>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime([], ShutdownMode.OnMainWindowClose);
        }
        catch (Exception error)
        {
            PlaytestingDiagnostics.RecordUnexpected(PlaytestingUpdaterConfiguration.ProductionDefault(), "trailer-process", error);
            return 65;
        }
    }
    public override void Initialize()
    {
        Styles.Add(new FluentTheme(null));
        RequestedThemeVariant = ThemeVariant.Dark;
    }
    public override void OnFrameworkInitializationCompleted()
    {
        // Guards against starting without the desktop lifetime or without a decoded request from
        // Run.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop || request is null) throw new InvalidOperationException("Player lifetime unavailable.");
        // UI-thread exceptions are marked handled and sent to Fail, so the process exits with 65
        // instead of crashing.
        Dispatcher.UIThread.UnhandledException += (_, e) => { e.Handled = true; Fail(desktop, "trailer-native", e.Exception); };
        var texts = new UpdaterTextCatalog(request.Language);
        window = new UpdaterTrailerPlayerWindow(texts);
        window.Opened += (_, _) =>
        {
            Trace("window-opened");
            // Browser setup waits until the window has opened and is posted at Loaded priority; it
            // is skipped if the window closed in the meantime.
            Dispatcher.UIThread.Post(() => { if (!closed) InitializeBrowser(desktop, texts); }, DispatcherPriority.Loaded);
        };
        window.Closed += (_, _) => { closed = true; Trace("window-closed"); };
        // On deactivation, calls pauseTrailer only if the page defines it, waits at most 3 seconds
        // and ignores any error.
        window.Deactivated += async (_, _) =>
        {
            if (view is not null && ready && !closed)
            {
                try { await view.InvokeScript("window.pauseTrailer?.(); true").WaitAsync(TimeSpan.FromSeconds(3)); }
                catch (Exception) { }
            }
        };
        desktop.MainWindow = window;
        // Waits on a background thread for a line, end of input or an error from the parent's
        // stdin; any of these shuts down with code 0 unless the window has already closed.
        _ = Task.Run(async () =>
        {
            try { await Console.In.ReadLineAsync(); }
            catch (Exception) { }
            Dispatcher.UIThread.Post(() => { if (!closed) { Trace("parent-disconnected"); desktop.Shutdown(0); } });
        });
        base.OnFrameworkInitializationCompleted();
    }
    private void InitializeBrowser(IClassicDesktopStyleApplicationLifetime desktop, UpdaterTextCatalog texts)
    {
        try
        {
            Trace("browser-initialize");
            // Picks WebView2 on Windows, WKWebView on macOS and WebKitGTK on any other system.
            var adapter = WebViewAdapterInfo.GetAdapterInfo(OperatingSystem.IsWindows() ? WebViewAdapterType.WebView2 : OperatingSystem.IsMacOS() ? WebViewAdapterType.WkWebView : WebViewAdapterType.WebKitGtk);
            if (!adapter.IsInstalled || !adapter.IsSupported) throw new InvalidOperationException("Trailer runtime unavailable.");
            // The document is built before the view exists, so a failure here is recorded as
            // "trailer-setup".
            var document = UpdaterTrailerDocument.Create(new Uri(request.Origin), request.Trailers, texts, request.Index);
            view = new NativeWebView { Background = new SolidColorBrush(Color.Parse("#0E1A27")), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch };
            // Turns dev tools off. WebView2 keeps its data in the profile's "browser" subfolder
            // and may autoplay without a gesture, while the Apple and GTK engines use
            // non-persistent storage.
            view.EnvironmentRequested += (_, e) =>
            {
                Trace("environment-" + e.GetType().Name);
                e.EnableDevTools = false;
                if (e is Avalonia.Platform.WindowsWebView2EnvironmentRequestedEventArgs windows)
                {
                    windows.UserDataFolder = Path.Combine(profileRoot, "browser"); windows.AllowSingleSignOnUsingOSPrimaryAccount = false; windows.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"; windows.Language = request.Language;
                }
                if (e is Avalonia.Platform.AppleWKWebViewEnvironmentRequestedEventArgs apple) apple.NonPersistentDataStore = true;
                if (e is Avalonia.Platform.GtkWebViewEnvironmentRequestedEventArgs gtk) gtk.EphemeralDataManager = true;
            };
            view.AdapterCreated += (_, _) =>
            {
                Trace("adapter-created");
                Dispatcher.UIThread.Post(() =>
                {
                    if (closed) return;
                    try
                    {
                        Trace($"document-requested-{(int)view.Bounds.Width}x{(int)view.Bounds.Height}");
                        // Set before navigating so that the inline HTML navigation passes the
                        // filter in NavigationStarted.
                        documentLoading = true;
                        view.NavigateToString(document, new Uri("about:blank"));
                    }
                    catch (Exception error) { Fail(desktop, "trailer-document", error); }
                }, DispatcherPriority.Loaded);
            };
            view.NavigationStarted += (_, e) =>
            {
                // Cancels any navigation the filter rejects and traces its kind either way.
                e.Cancel = !UpdaterTrailerNavigation.IsAllowed(e.Request, documentLoading);
                Trace((e.Cancel ? "navigation-blocked-" : "navigation-started-") + UpdaterTrailerNavigation.Kind(e.Request));
            };
            // Marking the request handled stops pop-up windows from opening.
            view.NewWindowRequested += (_, e) => e.Handled = true;
            view.WebMessageReceived += (_, e) =>
            {
                if (closed) return;
                // The page can ask to close, which shuts down with code 0.
                if (e.Body == "close") { desktop.Shutdown(0); return; }
                if (e.Body == UpdaterTrailerDocument.ReadyMessage) { Trace("document-dom-ready"); Dispatcher.UIThread.Post(() => _ = StartPlaybackAsync(desktop)); }
            };
            // Second route to playback: on success it probes for startTrailer, and the ready guard
            // in StartPlaybackAsync makes sure only the first of this route or the ready message
            // starts playback. A failed navigation while the document loads exits with 65 unless
            // playback has started.
            view.NavigationCompleted += async (_, e) =>
            {
                if (closed) return;
                Trace(e.IsSuccess ? "navigation-completed" : "navigation-failed");
                if (!e.IsSuccess)
                {
                    if (documentLoading) Dispatcher.UIThread.Post(() => { if (!closed && !ready) { Trace("document-failed"); closed = true; desktop.Shutdown(65); } });
                    return;
                }
                if (ready) return;
                try
                {
                    var observed = await view.InvokeScript("typeof window.startTrailer === 'function' ? 'ready' : 'loading'").WaitAsync(TimeSpan.FromSeconds(5));
                    if (observed?.Contains("ready", StringComparison.Ordinal) == true) Dispatcher.UIThread.Post(() => _ = StartPlaybackAsync(desktop));
                    else Trace("document-not-ready");
                }
                catch (Exception error) { if (!closed && !ready) Fail(desktop, "trailer-document", error); }
            };
            window.BrowserHost.Content = view;
            Trace("browser-attached");
        }
        catch (Exception error) { Fail(desktop, "trailer-setup", error); }
    }
    private async Task StartPlaybackAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Sets ready before the first await, so a second caller returns at once.
        if (ready || closed || view is null) return;
        ready = true;
        documentLoading = false;
        try
        {
            window.MarkReady();
            // Tells the parent over stdout that the player is ready; flushed so that the line is
            // sent at once.
            Console.Out.WriteLine("PLAYTESTING_TRAILER_READY");
            Console.Out.Flush();
            Trace("ready-sent");
            // A timeout after 5 seconds or a script error goes to Fail unless the window has
            // already closed.
            await view.InvokeScript("window.startTrailer(); true").WaitAsync(TimeSpan.FromSeconds(5));
            Trace("play-dispatched");
        }
        catch (Exception error) { if (!closed) Fail(desktop, "trailer-document", error); }
    }
    /// <summary>
    /// The first caller sets closed, records the error and exits with 65; later calls do nothing.
    /// </summary>
    private void Fail(IClassicDesktopStyleApplicationLifetime desktop, string step, Exception error)
    {
        if (closed) return;
        closed = true;
        PlaytestingDiagnostics.RecordUnexpected(PlaytestingUpdaterConfiguration.ProductionDefault(), step, error);
        desktop.Shutdown(65);
    }
}
public static class UpdaterTrailerNavigation
{
    public static bool IsAllowed(Uri? target, bool documentLoading) { var kind = Kind(target); return kind is "empty" or "blank" || (documentLoading && Kind(target) == "inline-html"); }
    /// <summary>
    /// Checks in order: null, relative, exactly about:blank in any case, then "data:text/html"
    /// alone or followed by ";" or ",", then the scheme. So "data:image/png;base64,..." gives
    /// "other-data" and "about:srcdoc" gives "other-about".
    /// </summary>
    public static string Kind(Uri? target) => target is null ? "empty" : !target.IsAbsoluteUri ? "relative" : target.OriginalString.Equals("about:blank", StringComparison.OrdinalIgnoreCase) ? "blank" : target.Scheme == "data" && (target.OriginalString.Equals("data:text/html", StringComparison.OrdinalIgnoreCase) || target.OriginalString.StartsWith("data:text/html;", StringComparison.OrdinalIgnoreCase) || target.OriginalString.StartsWith("data:text/html,", StringComparison.OrdinalIgnoreCase)) ? "inline-html" : target.Scheme switch { "data" => "other-data", "about" => "other-about", "http" or "https" => "web", "file" => "file", _ => "other" };
}
/// <summary>
/// A loading status row sized to its content sits above the browser host, which fills the rest;
/// MarkReady hides the status so the browser can take the space.
/// </summary>
public sealed class UpdaterTrailerPlayerWindow : UpdaterWindowBase
{
    public Border LoadingStatus { get; } = new() { Padding = new Thickness(16, 12) };
    public ContentControl BrowserHost { get; } = new() { HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch };
    public UpdaterTrailerPlayerWindow(UpdaterTextCatalog texts)
    {
        Title = texts.Resolve("trailer.title") + " · Playtesting"; Width = 900; Height = 570; Background = new SolidColorBrush(Color.Parse("#0E1A27"));
        LoadingStatus.Child = new TextBlock { Text = texts.Resolve("trailer.loading"), Foreground = new SolidColorBrush(Color.Parse("#F3F8FC")), TextWrapping = TextWrapping.Wrap };
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.Children.Add(LoadingStatus);
        Grid.SetRow(BrowserHost, 1);
        layout.Children.Add(BrowserHost);
        Content = layout;
    }
    public void MarkReady() => LoadingStatus.IsVisible = false;
}
public sealed class UpdaterUninstallConfirmationWindow : UpdaterWindowBase
{
    public TextBlock HeadingBlock { get; }
    public TextBlock BodyBlock { get; }
    public TextBlock LocationBlock { get; }
    public Button ConfirmButton { get; }
    public Button CancelButton { get; }
    /// <summary>
    /// Closes with true on confirm and false on cancel; that value is the result of showing the
    /// dialog. DialogContent gets the buttons with Cancel placed before Confirm.
    /// </summary>
    public UpdaterUninstallConfirmationWindow(string displayName, string installDirectory, UpdaterTextCatalog texts)
    {
        Title = texts.Resolve("uninstall.window_title", displayName);
        Width = 690;
        Height = 455;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        HeadingBlock = new TextBlock { Text = texts.Resolve("uninstall.heading", displayName), FontSize = 26, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        BodyBlock = new TextBlock { Text = texts.Resolve("uninstall.body"), FontSize = 15, LineHeight = 23, TextWrapping = TextWrapping.Wrap };
        LocationBlock = new TextBlock { Text = texts.Resolve("uninstall.location", installDirectory), FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#9CAFC8")) };
        ConfirmButton = new Button
        {
            Content = texts.Resolve("uninstall.action").ToUpperInvariant(),
            MinWidth = 150,
            MinHeight = 44,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#A62035")),
            BorderBrush = new SolidColorBrush(Color.Parse("#FF7082")),
            Foreground = Brushes.White
        };
        ConfirmButton.Classes.Add("launcher-danger");
        AutomationProperties.SetName(ConfirmButton, texts.Resolve("uninstall.accessibility"));
        ConfirmButton.Click += (_, _) => Close(true);
        CancelButton = new Button
        {
            Content = texts.Resolve("uninstall.cancel").ToUpperInvariant(),
            MinWidth = 120,
            MinHeight = 44,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };
        CancelButton.Classes.Add("launcher-secondary");
        CancelButton.Click += (_, _) => Close(false);
        Content = DialogContent([HeadingBlock, BodyBlock, LocationBlock], [CancelButton, ConfirmButton]);
    }
}
