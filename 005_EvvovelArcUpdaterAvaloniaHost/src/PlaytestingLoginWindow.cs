/*
 * Runs the sign-in screen that must succeed before the updater continues. On open, InitializeAsync
 * tries a local library restore, asks the server which sign-in methods it offers, and then tries
 * to restore a saved session. If none of these succeeds, the user picks username and password, a
 * browser device code, or an ARC license exchange, and success always ends in Complete, which
 * raises Authenticated. The flows share the busy, completed, hasError, attempt, lastAttempt and
 * pendingBrowserUri fields, and Refresh turns them into the visibility and enabled state of every
 * control, so each state change is followed by a Refresh. An optional app-update controller drives
 * a separate row, and closing the window cancels all pending work through one lifetime token.
 */
using System.Threading;
using Evvovel.Arc.Activation;
using Evvovel.Arc.Activation.AvaloniaHost;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>
/// Sealed window that owns the login controls and the three sign-in flows; it signals success only
/// through the Authenticated event.
/// </summary>
public sealed class PlaytestingLoginWindow : UpdaterWindowBase
{
    /// <summary>
    /// Shared palette used by BuildContent, ConfigureButton and ShowError; Error is applied only
    /// while hasError holds, because Refresh resets status to Text otherwise.
    /// </summary>
    private static readonly IBrush Surface = new SolidColorBrush(Color.Parse("#0D1928"));
    private static readonly IBrush Raised = new SolidColorBrush(Color.Parse("#14263A"));
    private static readonly IBrush Border = new SolidColorBrush(Color.Parse("#29465F"));
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#F3F8FC"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#9EB5C9"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#41CCFF"));
    private static readonly IBrush Error = new SolidColorBrush(Color.Parse("#FF7082"));

    private readonly PlaytestingUpdaterConfiguration configuration;
    private readonly PlaytestingLauncherClient client;
    private readonly PlaytestingLauncherSessionManager sessions;
    private readonly PlaytestingArcCredentialResolver arcCredentials;
    private readonly PlaytestingUpdaterLanguageManager languageManager;
    private readonly UpdaterTextCatalog texts;
    private readonly bool allowLocalLibrary;
    /// <summary>
    /// Parent token for every async call in the window; the Closed handler cancels it before
    /// disposing it, and each per-attempt source is linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly StackPanel actions = new() { Spacing = 10 };
    private readonly TextBlock status = new();
    private readonly TextBlock deviceCode = new();
    private readonly ProgressBar progress = new();
    private readonly Button account = new();
    private readonly Button openBrowser = new();
    private readonly Button retry = new();
    private readonly TextBox username = new();
    private readonly TextBox password = new();
    private readonly Button browserAccount = new();
    private readonly Button cancel = new();
    private readonly Button copyLink = new();
    private readonly Button accountHelp = new();
    private readonly TextBox browserLink = new();
    private readonly TextBlock updateStatus = new();
    private readonly Button updateAction = new();
    private readonly IPlaytestingAppUpdateController? appUpdate;
    /// <summary>
    /// Linked source of the account or browser flow in progress, and null otherwise; the Cancel
    /// button cancels it, and Refresh shows Cancel only while it is set, so the initialize and ARC
    /// flows cannot be cancelled from the UI.
    /// </summary>
    private CancellationTokenSource? attempt;
    /// <summary>
    /// True once the browser could not be opened for the current link, so that polling keeps
    /// showing the "browser unavailable" text instead of "waiting".
    /// </summary>
    private bool browserFailed;
    private readonly Func<Uri, bool>? browserOpener;
    private readonly ComboBox languageSelector = new();
    private bool busy;
    private bool completed;
    private bool hasError;
    /// <summary>
    /// One of "initialize", "native", "browser" or "arc"; Retry re-runs the browser flow for
    /// "browser" and InitializeAsync otherwise, and Refresh hides Retry for "native".
    /// </summary>
    private string lastAttempt = "initialize";
    /// <summary>
    /// Link the user still needs to open; while it is set and the window is not completed, Refresh
    /// shows the open-browser button, the copy button and the read-only link box.
    /// </summary>
    private Uri? pendingBrowserUri;
    /// <summary>
    /// Sanitized code of the last failure from ShowError; the help button reads it to choose which
    /// page to open.
    /// </summary>
    private string lastErrorCode = "";

    public PlaytestingLoginWindow(
        PlaytestingUpdaterConfiguration configuration,
        PlaytestingLauncherClient client,
        PlaytestingLauncherSessionManager sessions,
        PlaytestingArcCredentialResolver arcCredentials,
        bool initializeOnOpen = true,
        PlaytestingUpdaterLanguageManager? languageManager = null,
        bool allowLocalLibrary = true,
        IPlaytestingAppUpdateController? appUpdateController = null,
        Func<Uri, bool>? browserOpener = null)
    {
        this.configuration = configuration;
        this.client = client;
        this.sessions = sessions;
        this.arcCredentials = arcCredentials;
        this.allowLocalLibrary = allowLocalLibrary;
        appUpdate = appUpdateController;
        this.browserOpener = browserOpener;
        this.languageManager = languageManager ?? new PlaytestingUpdaterLanguageManager(configuration);
        // Every label is resolved against the language code current at construction, and
        // BuildContent builds the texts once, so the catalog must exist before BuildContent runs.
        texts = new UpdaterTextCatalog(this.languageManager.CurrentCode);
        Title = configuration.DisplayName;
        Width = 800;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = ScreenBackground();
        Content = BuildContent();
        // Set after BuildContent, which only styles the status block and does not give it text.
        status.Text = T("login.preparing");
        if (initializeOnOpen)
        {
            // With initializeOnOpen false nothing checks for a session automatically, and the
            // caller has to drive the window.
            Opened += async (_, _) => await InitializeAsync();
        }
        if (appUpdate is not null)
        {
            // The Changed handler is posted to the UI thread, so RefreshUpdate always touches
            // controls from the dispatcher.
            appUpdate.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshUpdate);
            Opened += async (_, _) => await appUpdate.StartAsync(lifetime.Token);
        }
        // Clears the typed password and cancels the attempt before the lifetime source, which is
        // disposed last because the attempt is linked to it.
        Closed += (_, _) =>
        {
            password.Text = "";
            attempt?.Cancel();
            lifetime.Cancel();
            appUpdate?.Dispose();
            lifetime.Dispose();
        };
        // First pass with busy and completed both false enables the inputs and hides progress,
        // Cancel, Retry and the link controls.
        Refresh();
    }

    /// <summary>
    /// Raised at most once, because Complete sets completed before posting it.
    /// </summary>
    public event Action? Authenticated;
    /// <summary>
    /// These properties expose the internal controls and flags read-only.
    /// </summary>
    public Button AccountButton => account;
    public TextBlock StatusBlock => status;
    public TextBlock DeviceCodeBlock => deviceCode;
    public Button OpenBrowserButton => openBrowser;
    public Button BrowserAccountButton => browserAccount;
    public Button CancelButton => cancel;
    public Button CopyLinkButton => copyLink;
    public Button UpdateButton => updateAction;
    public TextBox UsernameInput => username;
    public TextBox PasswordInput => password;
    public bool IsAuthenticating => busy;
    public string LastErrorCode => lastErrorCode;
    public ComboBox LanguageSelector => languageSelector;

    /// <summary>
    /// Looks up a localized text by key and passes the format arguments to the catalog.
    /// </summary>
    private string T(string key, params object[] arguments) => texts.Resolve(key, arguments);

    /// <summary>
    /// Builds a header with the title and language picker, and below it a card with status, fields,
    /// device code, progress, the action buttons, a privacy note and the optional update row; it
    /// also wires every click handler.
    /// </summary>
    private Control BuildContent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(24) };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 20, Margin = new Thickness(4, 0, 4, 16) };
        header.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "TESTPORTAL.EXAMPLE", Foreground = Accent, FontSize = 13, FontWeight = FontWeight.Bold, LetterSpacing = 1.4 },
                new TextBlock { Text = configuration.DisplayName, Foreground = Text, FontSize = 26, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = T("login.intro"), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap }
            }
        });
        var language = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Top };
        language.Children.Add(new TextBlock { Text = T("language.label").ToUpperInvariant(), Foreground = Muted, FontSize = 9, FontWeight = FontWeight.Bold });
        languageSelector.ItemsSource = PlaytestingUpdaterLanguageManager.Options;
        // First throws if the current code is missing from Options; the handler is attached
        // afterwards, so this initial selection does not call SetAsync.
        languageSelector.SelectedItem = PlaytestingUpdaterLanguageManager.Options.First(option => option.Code == languageManager.CurrentCode);
        languageSelector.MinWidth = 132;
        AutomationProperties.SetName(languageSelector, T("language.label"));
        languageSelector.SelectionChanged += async (_, _) =>
        {
            // SetAsync runs only for a real change to a different code; the labels in this window
            // stay in the language the catalog was created with.
            if (languageSelector.SelectedItem is PlaytestingUpdaterLanguageOption option && option.Code != languageManager.CurrentCode)
            {
                await languageManager.SetAsync(option.Code, lifetime.Token);
            }
        };
        language.Children.Add(languageSelector);
        Grid.SetColumn(language, 1);
        header.Children.Add(language);
        root.Children.Add(header);

        var card = new Avalonia.Controls.Border { Background = Surface, BorderBrush = Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(20) };
        Grid.SetRow(card, 1);
        var stack = new StackPanel { Spacing = 12, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(new TextBlock { Text = T("login.heading").ToUpperInvariant(), Foreground = Muted, FontSize = 11, FontWeight = FontWeight.Bold });
        status.Foreground = Text;
        status.FontSize = 17;
        status.FontWeight = FontWeight.SemiBold;
        status.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(status);

        // Adds a label and then the styled input to the card; the username is capped at 320
        // characters and the password at 4096.
        void AddField(TextBox input, string key)
        {
            stack.Children.Add(new TextBlock { Text = T(key), Foreground = Text, FontSize = 13 });
            input.Background = Raised;
            input.Foreground = Text;
            input.BorderBrush = Border;
            input.MinHeight = 44;
            input.Padding = new Thickness(12, 9);
            input.MaxLength = input == username ? 320 : 4096;
            AutomationProperties.SetName(input, T(key));
            stack.Children.Add(input);
        }

        AddField(username, "login.username");
        password.PasswordChar = '●';
        AddField(password, "login.password");
        password.KeyDown += async (_, e) =>
        {
            // Pressing Enter in the password box starts account sign-in unless work is already
            // running; marking the key handled stops further processing of it.
            if (e.Key == Key.Return && !busy)
            {
                e.Handled = true;
                await BeginAccountAsync();
            }
        };
        deviceCode.Foreground = Accent;
        deviceCode.FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
        deviceCode.FontSize = 28;
        deviceCode.FontWeight = FontWeight.Bold;
        deviceCode.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetName(deviceCode, T("login.device_code_accessibility"));
        stack.Children.Add(deviceCode);
        // The bar is indeterminate, and Refresh shows it only while busy and not completed.
        progress.IsIndeterminate = true;
        progress.Foreground = Accent;
        progress.MinHeight = 5;
        stack.Children.Add(progress);

        ConfigureButton(account, T("login.account").ToUpperInvariant(), true);
        account.Click += async (_, _) => await BeginAccountAsync();
        actions.Children.Add(account);
        ConfigureButton(browserAccount, T("login.browser_alternative"), false);
        browserAccount.Click += async (_, _) => await BeginBrowserAsync();
        actions.Children.Add(browserAccount);
        ConfigureButton(openBrowser, T("login.browser").ToUpperInvariant(), false);
        // Opens the pending link again and picks the status from two facts: with no attempt
        // running, failure gives copy_failed and success gives choose; during an attempt, failure
        // gives browser_unavailable and success gives waiting.
        openBrowser.Click += (_, _) =>
        {
            browserFailed = !OpenPendingBrowser();
            status.Text = T(attempt is null ? (browserFailed ? "login.copy_failed" : "login.choose")
                : browserFailed ? "login.browser_unavailable" : "login.waiting");
            Refresh();
        };
        openBrowser.IsVisible = false;
        actions.Children.Add(openBrowser);
        // Adds one button per configured ARC profile; the "arc" tag lets InitializeAsync find
        // these buttons later and toggle them together.
        foreach (var profile in configuration.ArcProfiles)
        {
            var button = new Button { Tag = "arc" };
            ConfigureButton(button, T("login.arc", profile.DisplayName).ToUpperInvariant(), false);
            button.Click += async (_, _) => await BeginArcAsync(profile);
            actions.Children.Add(button);
        }
        ConfigureButton(retry, T("login.retry").ToUpperInvariant(), false);
        // Replays the last flow: a browser attempt restarts the device flow, and anything else
        // reruns the full initialization.
        retry.Click += async (_, _) => await (lastAttempt == "browser" ? BeginBrowserAsync() : InitializeAsync());
        actions.Children.Add(retry);
        ConfigureButton(cancel, T("login.cancel"), false);
        // Only the account and browser flows set attempt, so this does nothing at other times.
        cancel.Click += (_, _) => attempt?.Cancel();
        actions.Children.Add(cancel);

        // A read-only box that shows the link, so the user can select it by hand if copying fails.
        browserLink.IsReadOnly = true;
        browserLink.TextWrapping = TextWrapping.Wrap;
        browserLink.Foreground = Text;
        browserLink.Background = Raised;
        browserLink.Padding = new Thickness(10);
        AutomationProperties.SetName(browserLink, T("login.copy_link"));
        actions.Children.Add(browserLink);
        ConfigureButton(copyLink, T("login.copy_link"), false);
        copyLink.Click += async (_, _) =>
        {
            try
            {
                // Copies only when a link is pending and a clipboard is available; otherwise, or
                // on any exception, the status shows copy_failed.
                if (pendingBrowserUri is not null && Clipboard is not null)
                {
                    await Clipboard.SetTextAsync(pendingBrowserUri.AbsoluteUri);
                    // The label stays "copied" until the help button or a new browser attempt
                    // resets it.
                    copyLink.Content = T("login.link_copied");
                }
                else
                {
                    status.Text = T("login.copy_failed");
                }
            }
            catch (Exception)
            {
                status.Text = T("login.copy_failed");
            }
        };
        actions.Children.Add(copyLink);
        ConfigureButton(accountHelp, T("login.help"), false);
        accountHelp.Click += (_, _) =>
        {
            copyLink.Content = T("login.copy_link");
            // Builds a root-relative path, so any path in BaseUri is replaced: language "en" gives
            // /en/forgot-password on the same host, and it gives /en/login only when the last
            // failure asked for account verification.
            pendingBrowserUri = new Uri(client.BaseUri, $"/{languageManager.CurrentCode}/{(hasError && lastErrorCode == "account_verification_required" ? "login" : "forgot-password")}");
            // Sets pendingBrowserUri first, so after a failed open Refresh still shows the link to
            // copy.
            browserFailed = !OpenPendingBrowser();
            if (browserFailed)
            {
                status.Text = T("login.copy_failed");
            }
            Refresh();
        };
        actions.Children.Add(accountHelp);
        stack.Children.Add(actions);
        stack.Children.Add(new Avalonia.Controls.Border
        {
            Background = Raised,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = new TextBlock { Text = T("login.privacy"), Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap }
        });
        // The update row exists only when a controller was supplied; RefreshUpdate returns early
        // otherwise.
        if (appUpdate is not null)
        {
            updateStatus.Foreground = Muted;
            updateStatus.TextWrapping = TextWrapping.Wrap;
            updateStatus.FontSize = 12;
            ConfigureButton(updateAction, T("app_update.check"), false);
            updateAction.Click += async (_, _) =>
            {
                try
                {
                    // A Ready update is applied, and any other state starts a new check.
                    if (appUpdate.State == PlaytestingAppUpdateState.Ready)
                    {
                        await appUpdate.ApplyAsync(lifetime.Token);
                    }
                    else
                    {
                        await appUpdate.CheckAsync(lifetime.Token);
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
            };
            stack.Children.Add(new Avalonia.Controls.Border
            {
                BorderBrush = Border,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 12, 0, 0),
                Child = new StackPanel { Spacing = 8, Children = { updateStatus, updateAction } }
            });
            RefreshUpdate();
        }
        // Horizontal scrolling is disabled so long texts wrap instead of widening the card.
        card.Child = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(card);
        return root;
    }

    private async Task InitializeAsync()
    {
        // Every flow starts with this guard, so a second click while busy, or after success, is
        // ignored.
        if (busy || completed)
        {
            return;
        }
        SetBusy(true, T("login.checking"));
        lastAttempt = "initialize";
        try
        {
            // The local library path is tried first and, when it succeeds, finishes without any
            // server call.
            if (allowLocalLibrary
                && await new ArcPlaytestingUpdaterCoordinator(configuration, client, sessions, languageManager).RestoreLocalAsync(lifetime.Token))
            {
                Complete(); return;
            }
            var capabilities = await client.CapabilitiesAsync(lifetime.Token);
            // Only methods offered by both server and configuration count; with server methods
            // {playtesting_account, arc_license} and a configuration of {arc_license}, only the
            // ARC buttons stay visible.
            var methods = capabilities.AuthMethods.Intersect(configuration.AuthMethods, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
            // The password sign-in and the browser sign-in belong to the same playtesting_account
            // method, so they are shown or hidden together.
            account.IsVisible = browserAccount.IsVisible = methods.Contains("playtesting_account");
            foreach (var arc in actions.Children.OfType<Button>().Where(button => button.Tag as string == "arc"))
            {
                arc.IsVisible = methods.Contains("arc_license");
            }
            // The session restore runs after the buttons are configured, so a failed restore
            // leaves the right choices on screen.
            if (await sessions.TryRestoreAsync(lifetime.Token) is not null)
            {
                Complete(); return;
            }
            status.Text = T("login.choose");
            deviceCode.Text = "";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            // Leaves busy mode but keeps the current status text, which may be an error from
            // ShowError; SetBusy(false) keeps hasError, so the error color stays.
            if (!completed)
            {
                SetBusy(false, status.Text ?? T("login.required"));
            }
        }
    }

    private async Task BeginAccountAsync()
    {
        if (busy || completed)
        {
            return;
        }
        lastAttempt = "native";
        // Clearing the link hides any leftover browser controls from an earlier device attempt.
        pendingBrowserUri = null;
        // The linked source lets both Cancel and window close stop the sign-in.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        attempt = operation;
        SetBusy(true, T("login.checking"));
        try
        {
            // The password is read and the box cleared before the network call, so the text does
            // not stay on screen after success, failure or cancellation.
            var clientPassword = password.Text ?? "";
            password.Text = "";
            var session = await client.SignInAsync(
                username.Text ?? "",
                clientPassword,
                configuration.EffectiveDeviceName,
                configuration.Platform,
                configuration.ClientVersion,
                operation.Token);
            await sessions.UseAccountSessionAsync(session, operation.Token);
            Complete();
        }
        catch (OperationCanceledException) { status.Text = T("login.canceled"); }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            // Cleared before SetBusy so that Refresh hides Cancel.
            attempt = null;
            if (!completed)
            {
                SetBusy(false, status.Text ?? T("login.required"));
                // Returns focus to the emptied password box for another try.
                password.Focus();
            }
        }
    }

    private async Task BeginBrowserAsync()
    {
        if (busy || completed)
        {
            return;
        }
        SetBusy(true, T("login.request_code"));
        lastAttempt = "browser";
        browserFailed = false;
        copyLink.Content = T("login.copy_link");
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        attempt = operation;
        // SetBusy refreshed before attempt was set, so this pass is needed to show Cancel.
        Refresh();
        try
        {
            var device = await client.BeginDeviceAuthorizationAsync(
                configuration.EffectiveDeviceName,
                configuration.Platform,
                configuration.ClientVersion,
                languageManager.CurrentCode,
                operation.Token);
            deviceCode.Text = device.UserCode;
            status.Text = T("login.confirm");
            // The browser opens only when SafeBrowserUri accepts the verification link; otherwise
            // no link is offered and the user works from the displayed code.
            if (PlaytestingLauncherClient.SafeBrowserUri(device.VerificationUriComplete, out var browserUri))
            {
                pendingBrowserUri = browserUri;
                if (!OpenPendingBrowser())
                {
                    browserFailed = true;
                    status.Text = T("login.browser_unavailable");
                }
                Refresh();
            }
            var session = await client.WaitForDeviceAuthorizationAsync(device, polling =>
            {
                // Rounds the retry delay up to whole seconds with a minimum of 1: 2.3 s shows 3
                // and 0 s shows 1; a failed browser open keeps its own message throughout.
                status.Text = browserFailed ? T("login.browser_unavailable")
                    : polling.Kind == PlaytestingDeviceAuthorizationProgressKind.NetworkRetryScheduled
                        ? T("login.network_retry", Math.Max(1, (int)Math.Ceiling(polling.NextAttemptIn.TotalSeconds)))
                        : T("login.waiting");
                Refresh();
            }, operation.Token);
            await sessions.UseAccountSessionAsync(session, operation.Token);
            Complete();
        }
        catch (OperationCanceledException) { status.Text = T("login.canceled"); }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            attempt = null;
            if (!completed)
            {
                // On failure or cancel the link is dropped, so the open and copy controls
                // disappear.
                pendingBrowserUri = null;
                SetBusy(false, status.Text ?? T("login.required"));
            }
        }
    }

    private async Task BeginArcAsync(PlaytestingArcProfile profile)
    {
        if (busy || completed)
        {
            return;
        }
        // This flow creates no attempt source, so it runs without a Cancel button and stops only
        // when the window closes.
        SetBusy(true, T("login.checking"));
        lastAttempt = "arc";
        try
        {
            var stored = await arcCredentials.FindAsync(profile.Product, profile.Channel, lifetime.Token);
            if (stored is null)
            {
                // Busy is lifted before the modal activation dialog opens.
                SetBusy(false, T("login.required"));
                if (!await ActivateArcAsync(profile))
                {
                    // Returning here still runs the finally block, which keeps this message as the
                    // status.
                    status.Text = T("login.failed", T("login.unexpected"));
                    return;
                }
                // After activation the store is searched again, because the dialog writes into the
                // same license directories.
                SetBusy(true, T("login.checking"));
                stored = await arcCredentials.FindAsync(profile.Product, profile.Channel, lifetime.Token);
            }
            if (stored is null)
            {
                // The code "arc_license_unavailable" contains none of the classifier words in
                // ShowError, so the user sees the generic unexpected text.
                throw new PlaytestingLauncherException("arc_license_unavailable", "ARC hat keine lokal verwendbare Lizenz gespeichert.");
            }
            var session = await client.ExchangeArcLicenseAsync(
                stored.License,
                stored.Machine,
                configuration.EffectiveDeviceName,
                configuration.Platform,
                configuration.ClientVersion,
                lifetime.Token);
            // The session is stored together with the profile's product and channel.
            await sessions.UseArcSessionAsync(session, profile.Product, profile.Channel, lifetime.Token);
            Complete();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            if (!completed)
            {
                SetBusy(false, status.Text ?? T("login.required"));
            }
        }
    }

    private async Task<bool> ActivateArcAsync(PlaytestingArcProfile profile)
    {
        // Builds an activation flow for the profile's server, machine and artifact directories;
        // the flow is disposed once the modal dialog returns.
        var machine = arcCredentials.Machine(profile);
        using var flow = new ArcActivationFlow(
            new ArcActivationFlowOptions(
                profile.Product,
                profile.Channel,
                profile.ProductVersion,
                configuration.Platform,
                configuration.ClientVersion,
                machine,
                profile.RequiredAnyIdentifiers,
                true,
                TimeSpan.FromSeconds(20)),
            new ArcClientActivationTransport(new ArcClient(null, profile.BaseUrl)),
            new ArcActivationDirectoryArtifactStore(
                arcCredentials.LicenseDirectory(profile),
                arcCredentials.ContentKeyDirectory(profile)));
        var model = new ActivationViewModel(
            flow,
            new ArcActivationTextCatalog(true),
            languageManager.CurrentCode,
            false,
            true);
        var window = new ActivationWindow(model, true);
        ConfigureDialog(window, this);
        var accepted = false;
        // Only exit code 0 counts as accepted; closing the dialog any other way leaves accepted
        // false.
        model.CloseRequested += exitCode =>
        {
            accepted = exitCode == 0;
            window.Close();
        };
        await window.ShowDialog(this);
        return accepted;
    }

    private void Complete()
    {
        // Idempotent, so the success steps and the event run once even if two paths complete.
        if (completed)
        {
            return;
        }
        completed = true;
        pendingBrowserUri = null;
        ToolTip.SetTip(status, null);
        status.Text = T("login.confirmed");
        deviceCode.Text = "";
        Refresh();
        // Posting lets the current handler and this Refresh finish before subscribers react.
        Dispatcher.UIThread.Post(() => Authenticated?.Invoke());
    }

    /// <summary>
    /// Entering busy mode clears the error flag so Refresh restores the normal color; leaving it
    /// keeps the flag.
    /// </summary>
    private void SetBusy(bool value, string message)
    {
        busy = value;
        if (value)
        {
            hasError = false;
        }
        status.Text = message;
        ToolTip.SetTip(status, null);
        Refresh();
    }

    private void ShowError(Exception exception)
    {
        // Takes the code from either known exception type and falls back to launcher_unexpected.
        var rawCode = (exception as PlaytestingLauncherException)?.Code
            ?? (exception as ArcUpdateException)?.Code ?? "launcher_unexpected";
        // Keeps ASCII letters, digits, '-', '.' and '_' and at most 80 characters, so "rate
        // limited!" becomes "ratelimited".
        var code = new string(rawCode.Where(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_').Take(80).ToArray());
        lastErrorCode = code;
        PlaytestingDiagnostics.Record(configuration, "login", code,
            (exception as PlaytestingLauncherException)?.RequestId);
        var upperCode = code.ToUpperInvariant();
        // Generic classification by substring: "http_timeout" counts as a network failure, and
        // "session_expired" or any code containing AUTH counts as a session failure.
        var networkFailure = upperCode.Contains("NETWORK", StringComparison.Ordinal)
            || upperCode.Contains("HTTP", StringComparison.Ordinal)
            || upperCode.Contains("TIMEOUT", StringComparison.Ordinal);
        var text = networkFailure ? T("error.network")
            : upperCode.Contains("SESSION", StringComparison.Ordinal) || upperCode.Contains("AUTH", StringComparison.Ordinal)
                ? T("error.session") : T("login.unexpected");
        text = code switch
        {
            "account_login_invalid" => T("login.credentials_invalid"),
            "account_verification_required" => T("login.verification_required"),
            "rate_limited" => T("login.rate_limited", Math.Max(1, (int)Math.Ceiling(
                ((exception as PlaytestingLauncherException)?.RetryAfterSeconds ?? 60) / 60.0))),
            "device_authorization_expired" => T("login.code_expired"),
            "device_authorization_denied" => T("login.code_denied"),
            _ => text
        };
        status.Text = T("login.failed", text);
        ToolTip.SetTip(status, null);
        // No Refresh runs here; the caller's finally calls SetBusy(false), whose Refresh sees
        // hasError set and keeps the error color.
        status.Foreground = Error;
        hasError = true;
        deviceCode.Text = "";
    }

    private bool OpenPendingBrowser()
    {
        if (pendingBrowserUri is null)
        {
            return false;
        }
        try
        {
            // An injected opener replaces the shell launch; otherwise the link is opened through
            // the operating system shell.
            if (browserOpener is not null)
            {
                return browserOpener(pendingBrowserUri);
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = pendingBrowserUri.AbsoluteUri,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            PlaytestingDiagnostics.Record(configuration, "browser-open", exception.GetType().Name);
            return false;
        }
    }

    private void Refresh()
    {
        progress.IsVisible = busy && !completed;
        // Disables every action button while busy; the later lines re-enable the open, copy and
        // Cancel buttons, so their order after this loop matters.
        foreach (var button in actions.Children.OfType<Button>())
        {
            button.IsEnabled = !busy && !completed;
        }
        // These stay usable during the browser wait, even though busy is true.
        openBrowser.IsVisible = pendingBrowserUri is not null && !completed;
        openBrowser.IsEnabled = pendingBrowserUri is not null && !completed;
        copyLink.IsVisible = browserLink.IsVisible = openBrowser.IsVisible;
        copyLink.IsEnabled = openBrowser.IsEnabled;
        browserLink.Text = pendingBrowserUri?.AbsoluteUri ?? "";
        deviceCode.IsVisible = !string.IsNullOrWhiteSpace(deviceCode.Text);
        cancel.IsVisible = busy && attempt is not null;
        cancel.IsEnabled = cancel.IsVisible;
        username.IsEnabled = password.IsEnabled = !busy && !completed;
        // Failed password attempts show no Retry, because the user retypes and presses the account
        // button again.
        retry.IsVisible = !busy && !completed && hasError && lastAttempt != "native";
        languageSelector.IsEnabled = !busy && !completed;
        // The normal color is restored only when no error is being displayed.
        if (!hasError)
        {
            status.Foreground = Text;
        }
    }

    private void RefreshUpdate()
    {
        if (appUpdate is null)
        {
            return;
        }
        // The same routine drives the update row of the later updater window.
        ShowAppUpdate(appUpdate, texts, updateStatus, updateAction);
    }

    /// <summary>The dark gradient behind the login window, and behind UpdaterWindow after it.</summary>
    internal static LinearGradientBrush ScreenBackground() => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.Parse("#050C14"), 0),
            new GradientStop(Color.Parse("#0B2236"), 0.52),
            new GradientStop(Color.Parse("#07121D"), 1)
        }
    };

    /// <summary>The app-update row's text and button for the controller's state, here and in UpdaterWindow.</summary>
    internal static void ShowAppUpdate(IPlaytestingAppUpdateController appUpdate, UpdaterTextCatalog texts,
        TextBlock updateStatus, Button updateAction)
    {
        // Maps the state to a text key; Idle, Available and any unlisted state all show the
        // "check" text.
        var stateKey = appUpdate.State switch
        {
            PlaytestingAppUpdateState.Checking => "app_update.checking",
            PlaytestingAppUpdateState.Downloading => "app_update.downloading",
            PlaytestingAppUpdateState.Verifying => "app_update.verifying",
            PlaytestingAppUpdateState.Ready => "app_update.ready",
            PlaytestingAppUpdateState.Applying => "app_update.applying",
            PlaytestingAppUpdateState.Failed => "app_update.failed",
            PlaytestingAppUpdateState.UpToDate => "app_update.current",
            _ => "app_update.check"
        };
        // Joins the current version and the state text; the available version is passed to every
        // state text as its argument.
        updateStatus.Text = texts.Resolve("app_update.version", appUpdate.CurrentVersion)
            + " · " + texts.Resolve(stateKey, appUpdate.AvailableVersion);
        updateAction.Content = texts.Resolve(appUpdate.State == PlaytestingAppUpdateState.Ready ? "app_update.apply" : "app_update.check");
        // The button is enabled only in settled states and stays disabled while Checking,
        // Downloading, Verifying or Applying.
        updateAction.IsEnabled = appUpdate.State is PlaytestingAppUpdateState.Idle or PlaytestingAppUpdateState.Available
            or PlaytestingAppUpdateState.Ready or PlaytestingAppUpdateState.Failed or PlaytestingAppUpdateState.UpToDate;
    }

    /// <summary>
    /// Gives every button the same layout; a primary button gets the accent fill, dark text and a
    /// border matching its fill.
    /// </summary>
    private static void ConfigureButton(Button button, string label, bool primary)
    {
        button.Content = label;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.FontWeight = FontWeight.SemiBold;
        button.FontSize = 12;
        button.Padding = new Thickness(17, 12);
        button.CornerRadius = new CornerRadius(9);
        button.Background = primary ? Accent : Raised;
        button.Foreground = primary ? new SolidColorBrush(Color.Parse("#031018")) : Text;
        button.BorderBrush = primary ? button.Background : Border;
        button.BorderThickness = new Thickness(1);
        button.Classes.Add(primary ? "launcher-primary" : "launcher-secondary");
    }
}
