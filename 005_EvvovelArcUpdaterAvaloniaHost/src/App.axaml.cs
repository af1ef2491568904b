/*
 * Picks and opens the updater's first window once Avalonia has started in a desktop lifetime,
 * using launch options from UpdaterHostBootstrap. An uninstall launch opens an uninstall window
 * for one managed slot. A config detected as a local fixture opens an updater driven by a local
 * coordinator. Otherwise a client, session store, session manager and language manager are built
 * once and shared as the app switches between a login window and an updater window. Any startup
 * exception replaces all of this with a localized error window whose button shuts the app down.
 */
namespace Evvovel.Arc.Updater.AvaloniaHost;

using System.Diagnostics;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                // Throwing with an ARC_ERR_ message lets SafeErrorCode below report this key
                // instead of the generic start-failure code.
                var options = UpdaterHostBootstrap.LaunchOptions
                    ?? throw new InvalidOperationException("ARC_ERR_UPDATER_ARGUMENTS_INVALID");
                if (options.IsUninstall)
                {
                    var uninstallManager = PlaytestingManagedAppManager.CreatePlatformDefault(options.UninstallStateDirectory);
                    // This method is synchronous, so the async lookup is blocked on; a slot that
                    // is not found throws and ends in the error window.
                    var app = uninstallManager.FindAsync(options.UninstallSlotId!)
                        .GetAwaiter().GetResult()
                        ?? throw new PlaytestingLauncherException("managed_app_not_found", "Die verwaltete Installation wurde bereits entfernt.");
                    // Language comes from the uninstall state directory because no playtesting
                    // configuration is loaded on this path.
                    var language = PlaytestingUpdaterLanguageManager.ResolveForStateDirectory(options.UninstallStateDirectory);
                    desktop.MainWindow = new PlaytestingUninstallWindow(uninstallManager, app, new UpdaterTextCatalog(language));
                }
                else if (!options.UseEmbeddedPlaytestingDefault && UpdaterRuntimeConfigurationDetector.Detect(options.ConfigPath) ==
                         UpdaterRuntimeConfigurationKind.LocalFixture)
                {
                    var coordinator = new ArcLocalUpdaterCoordinator(ArcUpdaterRuntimeConfiguration.Load(options.ConfigPath));
                    desktop.MainWindow = new UpdaterWindow(new UpdaterViewModel(coordinator), true);
                }
                else
                {

                // The embedded default never reads ConfigPath; otherwise the file is loaded
                // synchronously, and a load failure falls through to the catch block.
                var configuration = options.UseEmbeddedPlaytestingDefault
                    ? PlaytestingUpdaterConfiguration.ProductionDefault()
                    : PlaytestingUpdaterConfiguration.LoadAsync(options.ConfigPath).GetAwaiter().GetResult();
                var client = new PlaytestingLauncherClient(configuration.BaseUrl);
                var sessionStore = new PlaytestingLauncherSessionStore(
                    configuration.SessionPath,
                    client.BaseUri,
                    configuration.Platform);
                var resolver = new PlaytestingArcCredentialResolver(configuration);
                // Passing resolver.FindAsync as a delegate means the session manager and the login
                // window use the same resolver instance.
                var sessions = new PlaytestingLauncherSessionManager(
                    client,
                    sessionStore,
                    configuration,
                    resolver.FindAsync);
                var language = new PlaytestingUpdaterLanguageManager(configuration);
                // active and activeSurface are captured by both local functions and the language
                // handler; they record the current window so a language change can rebuild the
                // same surface.
                Window? active = null;
                var activeSurface = "login";

                // Builds a fresh login window and makes it MainWindow. On the first call there is
                // no previous window, so nothing is shown here and the desktop lifetime shows
                // MainWindow itself; on later calls the new window is shown before the old one
                // closes, so a window stays open across the swap.
                void ShowAuthentication(bool allowLocalLibrary = true)
                {
                    var previous = active;
                    activeSurface = "login";
                    // An app-update controller is attached only for the embedded default; its last
                    // argument is false when this process is itself a self-update or bootstrap
                    // child.
                    var login = new PlaytestingLoginWindow(
                        configuration,
                        client,
                        sessions,
                        resolver,
                        initializeOnOpen: true,
                        language,
                        allowLocalLibrary: allowLocalLibrary,
                        appUpdateController: options.UseEmbeddedPlaytestingDefault
                            ? new PlaytestingAppUpdateController(
                                configuration,
                                () => desktop.Shutdown(0),
                                !options.IsSelfUpdateChild && !options.IsBootstrapChild)
                            : null);
                    // Each new login window subscribes ShowUpdater, so successful authentication
                    // swaps the surface to the updater.
                    login.Authenticated += ShowUpdater;
                    active = login;
                    desktop.MainWindow = login;
                    if (previous is not null)
                    {
                        login.Show();
                        previous.Close();
                    }
                }

                // Builds a new coordinator and view model on every call, so a rebuild after a
                // language change picks up language.CurrentCode.
                void ShowUpdater()
                {
                    var previous = active;
                    activeSurface = "updater";
                    var viewModel = new UpdaterViewModel(
                        new ArcPlaytestingUpdaterCoordinator(configuration, client, sessions, language),
                        new UpdaterTextCatalog(language.CurrentCode));
                    var selfUpdateController = options.UseEmbeddedPlaytestingDefault
                        ? new PlaytestingAppUpdateController(
                            configuration,
                            () => desktop.Shutdown(0),
                            !options.IsSelfUpdateChild && !options.IsBootstrapChild)
                        : null;
                    var updater = new UpdaterWindow(viewModel, true, language, selfUpdateController);
                    // Signing out returns to login with allowLocalLibrary set to false.
                    viewModel.SignedOut += () => ShowAuthentication(allowLocalLibrary: false);
                    active = updater;
                    desktop.MainWindow = updater;
                    updater.Show();
                    // Closing only after Show keeps at least one window open during the swap.
                    previous?.Close();
                }
                // The rebuild creates and closes windows, so it is posted to the UI thread; it
                // recreates whichever surface activeSurface names.
                language.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    if (activeSurface == "updater") ShowUpdater(); else ShowAuthentication();
                });
                // The launcher client is shared by every window built here, so it is disposed only
                // when the whole application exits.
                desktop.Exit += (_, _) => client.Dispose();
                ShowAuthentication();
                // At this point active is the first login window; the handshake waits until it has
                // opened and the posted Background work runs.
                if (options.UseEmbeddedPlaytestingDefault && active is not null)
                {
                    active.Opened += (_, _) => Dispatcher.UIThread.Post(
                        () =>
                        {
                            // Skips the handshake when there is no main window or it is not
                            // visible.
                            if (desktop.MainWindow?.IsVisible != true) return;
                            // A self-update or bootstrap child that cannot acknowledge through its
                            // acknowledgement path shuts down with exit code 65.
                            if ((options.IsSelfUpdateChild || options.IsBootstrapChild) &&
                                !PlaytestingSelfUpdateHandshake.TryAcknowledge(
                                    configuration,
                                    options.IsSelfUpdateChild
                                        ? options.SelfUpdateAcknowledgementPath
                                        : options.BootstrapAcknowledgementPath,
                                    "0.7.15"))
                            {
                                desktop.Shutdown(65);
                                return;
                            }

                            // Also runs for non-child launches; the parent process id passed is
                            // the self-update one for a self-update child, otherwise the bootstrap
                            // one.
                            PlaytestingSelfUpdateHandshake.RefreshManagedHostAfterParentExit(
                                configuration,
                                options.IsSelfUpdateChild
                                    ? options.SelfUpdateParentProcessId
                                    : options.BootstrapParentProcessId);
                        },
                        DispatcherPriority.Background);
                }
                }
            }
            catch (Exception exception)
            {
                // Only the sanitized code is traced, so message details such as paths stay out of
                // the trace output.
                var code = SafeErrorCode(exception);
                Trace.TraceError("Playtesting Updater startup failed: {0}", code);
                // No configuration is available here, so the language is resolved with "auto" from
                // the current UI culture name.
                var catalog = new UpdaterTextCatalog(
                    PlaytestingUpdaterLanguageManager.Resolve(
                        null,
                        "auto",
                        System.Globalization.CultureInfo.CurrentUICulture.Name));
                desktop.MainWindow = new UpdaterWindowBase
                {
                    Title = catalog.Resolve("app.window_title"),
                    Width = 680,
                    Height = 330,
                    Content = new Border
                    {
                        Padding = new Thickness(24),
                        Child = UpdaterWindowBase.ScrollContent(
                            new StackPanel
                            {
                                Spacing = 14,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = catalog.Resolve("startup.title"),
                                        FontSize = 24,
                                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    },
                                    new TextBlock
                                    {
                                        Text = catalog.Resolve("startup.body"),
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    },
                                    new Button
                                    {
                                        Content = catalog.Resolve("action.close").ToUpperInvariant(),
                                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                                        Command = new CloseCommand(() => desktop.Shutdown(64)),
                                    },
                                },
                            }),
                    },
                };
            }
        }
        // Reached after every branch, including the error window and non-desktop lifetimes.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Normalizes exceptions to stable catalogue keys and strips paths/details.</summary>
    private static string SafeErrorCode(Exception exception)
    {
        // ArcUpdateException supplies its own code; any other exception uses the message text
        // before the first colon, e.g. "ARC_ERR_FOO: detail" gives "ARC_ERR_FOO".
        var code = exception is ArcUpdateException arc
            ? arc.Code
            : (exception.Message ?? string.Empty).Split(':', StringSplitOptions.TrimEntries)[0];
        // Only codes starting with ARC_ERR_ are kept, filtered to ASCII letters, digits and
        // underscores, e.g. "ARC_ERR_A-B" becomes "ARC_ERR_AB"; a message such as "disk full"
        // yields ARC_ERR_UPDATER_START_FAILED.
        return code.StartsWith("ARC_ERR_", StringComparison.Ordinal)
            ? new string(code.Where(character => char.IsAsciiLetterOrDigit(character) || character == '_').ToArray())
            : "ARC_ERR_UPDATER_START_FAILED";
    }
}
