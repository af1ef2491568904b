/*
 * Builds the updater's main window and keeps its controls in step with an UpdaterViewModel. The
 * constructor creates every control once, through the Build methods. Refresh then writes the view
 * model's current state into their text, visibility and enabled flags. View model changes may
 * arrive on other threads; an interlocked flag merges them into one Refresh posted to the UI
 * thread, while app update changes post RefreshUpdate on their own. Handlers call the view model's
 * async methods with the window's lifetime token, which is cancelled when the window closes. The
 * refreshing flag keeps selections made by Refresh from reaching SelectAsync or SelectBuildAsync.
 */
namespace Evvovel.Arc.Updater.AvaloniaHost;

using System.Diagnostics;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

/// <summary>
/// The updater's main window: the coordinator's slots on the left, the selected slot's snapshot
/// and its actions on the right. Every control is rebuilt from the view model in Refresh, which
/// runs on the UI thread after each change.
/// </summary>
public sealed class UpdaterWindow : UpdaterWindowBase
{
    /// <summary>
    /// Shared palette. The brushes are static, so they are created once and reused by every window
    /// instance.
    /// </summary>
    private static readonly IBrush Surface = new SolidColorBrush(Color.Parse("#0D1928"));
    private static readonly IBrush Raised = new SolidColorBrush(Color.Parse("#14263A"));
    private static readonly IBrush Edge = new SolidColorBrush(Color.Parse("#29465F"));
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#F3F8FC"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#9EB5C9"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#41CCFF"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#F6CF72"));
    private static readonly IBrush Error = new SolidColorBrush(Color.Parse("#FF7082"));
    /// <summary>
    /// A comma-separated family list, tried in order down to the generic monospace family. Used for
    /// the plan, error reference, paths and customization files.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, monospace");

    private readonly UpdaterViewModel viewModel;
    private readonly UpdaterTextCatalog texts;
    private readonly PlaytestingUpdaterLanguageManager? languageManager;
    private readonly IPlaytestingAppUpdateController? appUpdate;
    private readonly Func<Window, Task<string?>>? folderPicker;
    /// <summary>
    /// Every async call this window makes into the view model or update controller gets this token,
    /// so closing the window cancels work still in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Each of these controls is created once with the window and placed in the tree by the Build
    /// methods. Refresh only changes their content and visibility and never replaces them.
    /// </summary>
    private readonly TextBlock account = new() { Foreground = Text, FontSize = 13, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock accountDetail = new() { Foreground = Muted, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock slotTitle = new() { Foreground = Text, FontSize = 24, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock access = new() { Foreground = Accent, FontSize = 12, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock statusTitle = new() { Foreground = Text, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock statusMessage = new() { Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock installedVersion = new() { Foreground = Text, FontSize = 13 };
    private readonly TextBlock availableVersion = new() { Foreground = Text, FontSize = 13 };
    /// <summary>
    /// NoWrap keeps the padded action column of each plan line aligned, and MaxHeight stops a long
    /// plan from stretching the page.
    /// </summary>
    private readonly TextBox plan = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = Mono, FontSize = 12, MaxHeight = 150 };
    /// <summary>
    /// The range is 0 to 1, so viewModel.Progress is a fraction: 0.25 fills a quarter of the bar.
    /// </summary>
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 1, MinHeight = 6 };
    private readonly TextBlock progressText = new() { Foreground = Muted, FontSize = 12 };
    private readonly TextBlock activity = new() { Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Shown only while the view model has an error title key.
    /// </summary>
    private readonly Border errorCard = new() { BorderBrush = Error, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14) };
    private readonly TextBlock errorTitle = new() { Foreground = Error, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock errorMessage = new() { Foreground = Text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock errorCode = new() { Foreground = Muted, FontFamily = Mono, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock installDirectory = new() { Foreground = Text, FontFamily = Mono, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds the open-folder failure text, and is cleared to empty when opening succeeds.
    /// </summary>
    private readonly TextBlock pathStatus = new() { Foreground = Error, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel archive = new() { Spacing = 6 };
    private readonly ComboBox versions = new() { MinWidth = 240 };
    private readonly StackPanel customization = new() { Spacing = 8 };
    private readonly TextBlock customizationTitle = new() { Foreground = Warning, FontSize = 15, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock customizationHelp = new() { Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox customizationFiles = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = Mono, FontSize = 12, MaxHeight = 140 };
    private readonly StackPanel releaseNotes = new() { Spacing = 6 };
    private readonly TextBlock releaseNotesHeading = new() { Foreground = Text, FontSize = 15, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock releaseNotesText = new() { Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The store offer card. Refresh shows it only for a slot whose IsStoreOffer is true.
    /// </summary>
    private readonly Border offer = new() { Background = Raised, BorderBrush = Accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14) };
    private readonly TextBlock offerMessage = new() { Foreground = Text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock offerStatus = new() { Foreground = Error, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel advanced = new() { Spacing = 8 };
    private readonly TextBlock updateStatus = new() { Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Kept as a field so Refresh can hide the whole version row when no slot is selected.
    /// </summary>
    private readonly StackPanel versionRow = new() { Orientation = Orientation.Horizontal, Spacing = 28 };
    /// <summary>
    /// Assigned in BuildDetail. The constructor runs BuildDetail through BuildContent before the
    /// first Refresh reads this field.
    /// </summary>
    private Control pathSection = null!;
    /// <summary>
    /// True only while Refresh runs. The slot and version selection handlers check it, so
    /// selections Refresh sets itself are not sent back to the view model.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// An int so Interlocked can swap it: 1 while a Refresh is queued but not yet started, 0
    /// otherwise.
    /// </summary>
    private int refreshPosted;

    /// <summary>
    /// Convenience overload with no language manager, no app update controller and the system
    /// folder picker. The window then has no language selector and no update section.
    /// </summary>
    public UpdaterWindow(UpdaterViewModel viewModel, bool initializeOnOpen)
        : this(viewModel, initializeOnOpen, null, null)
    {
    }

    /// <param name="folderPicker">
    /// Replaces the system folder picker (as the login window's browser opener does); it returns
    /// the chosen folder or null.
    /// </param>
    public UpdaterWindow(
        UpdaterViewModel viewModel,
        bool initializeOnOpen,
        PlaytestingUpdaterLanguageManager? languageManager,
        IPlaytestingAppUpdateController? appUpdateController,
        Func<Window, Task<string?>>? folderPicker = null)
    {
        this.viewModel = viewModel;
        texts = viewModel.Texts;
        this.languageManager = languageManager;
        appUpdate = appUpdateController;
        this.folderPicker = folderPicker;
        // Uses the coordinator's display name, or the localized window title when that name is
        // empty.
        Title = viewModel.Coordinator.DisplayName.Length > 0 ? viewModel.Coordinator.DisplayName : T("app.window_title");
        Width = 1120;
        Height = 760;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Uses the same background as the login window.
        Background = PlaytestingLoginWindow.ScreenBackground();
        // Created before BuildContent because BuildDetail adds the trailer card to the detail
        // stack.
        TrailerCard = new UpdaterTrailerCard(texts);
        // Content is built before the first Refresh at the end of the constructor, since Refresh
        // reads fields that only BuildDetail assigns.
        Content = BuildContent();
        // The view model changes from observer callbacks too, which may run off the UI thread. One
        // refresh is queued at a time: it reads the current state, so the progress reports that
        // come before it runs need none of their own.
        viewModel.PropertyChanged += (_, _) =>
        {
            // Exchange returns the old value. Only the change that flips the flag from 0 to 1
            // posts a Refresh; later changes find 1 and do nothing. Refresh puts the flag back to
            // 0 as its first step, so a change made while it runs queues another. For example,
            // three progress reports before the dispatcher runs lead to a single Refresh.
            if (Interlocked.Exchange(ref refreshPosted, 1) == 0) Dispatcher.UIThread.Post(Refresh);
        };
        if (initializeOnOpen)
        {
            // Initialization waits for Opened, so the window first appears with the loading status
            // that Refresh shows while no slot is selected.
            Opened += async (_, _) => await viewModel.InitializeAsync(lifetime.Token);
        }
        if (appUpdate is not null)
        {
            // Unlike view model changes, each controller change posts its own RefreshUpdate.
            appUpdate.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshUpdate);
            Opened += async (_, _) => await appUpdate.StartAsync(lifetime.Token);
        }
        // As with the login window, this window owns the update controller and the trailer card.
        Closed += (_, _) =>
        {
            // The token is cancelled before anything is disposed, and the token source itself is
            // disposed last.
            lifetime.Cancel();
            TrailerCard.Dispose();
            appUpdate?.Dispose();
            lifetime.Dispose();
        };
        // Runs synchronously so the controls hold real content before the window is first shown.
        Refresh();
    }

    /// <summary>
    /// These members expose the same control instances that the Build methods lay out and Refresh
    /// updates.
    /// </summary>
    public UpdaterViewModel ViewModel => viewModel;
    public ListBox SlotList { get; } = new() { Background = Brushes.Transparent };
    public TextBlock StatusTitleBlock => statusTitle;
    public TextBlock StatusMessageBlock => statusMessage;
    public TextBlock InstalledVersionBlock => installedVersion;
    public TextBlock AvailableVersionBlock => availableVersion;
    public TextBox PlanList => plan;
    public ProgressBar ProgressIndicator => progress;
    public TextBlock ActivityBlock => activity;
    public TextBlock ErrorCodeBlock => errorCode;
    public TextBlock InstallDirectoryBlock => installDirectory;
    public TextBlock AccessBlock => access;
    public TextBlock AccountBlock => account;
    public ComboBox VersionSelector => versions;
    public Button MainActionButton { get; } = new();
    public Button RefreshButton { get; } = new();
    public Button ChooseFolderButton { get; } = new();
    public Button OpenFolderButton { get; } = new();
    public Button ResetCustomizationsButton { get; } = new();
    public Button UninstallButton { get; } = new();
    public Button ProductPageButton { get; } = new();
    public Button BuyButton { get; } = new();
    public Button CopyOfferLinkButton { get; } = new();
    public Button LogoutButton { get; } = new();
    public Button UpdateButton { get; } = new();
    public ComboBox LanguageSelector { get; } = new() { MinWidth = 132 };
    public UpdaterTrailerCard TrailerCard { get; }

    /// <summary>
    /// Looks up a catalog key and fills in its format arguments; for example,
    /// T("customization.title", 3) passes the count 3.
    /// </summary>
    private string T(string key, params object[] arguments) => texts.Resolve(key, arguments);

    private Control BuildContent()
    {
        // The header row sizes to its content, and the body takes all remaining height.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(24) };
        root.Children.Add(BuildHeader());
        // The sidebar is fixed at 270 units wide, and the detail panel gets the rest of the width.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("270,*"), ColumnSpacing = 18 };
        Grid.SetRow(body, 1);
        body.Children.Add(BuildSidebar());
        var detail = new Border
        {
            Background = Surface, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18), Padding = new Thickness(22),
            Child = ScrollContent(BuildDetail())
        };
        Grid.SetColumn(detail, 1);
        body.Children.Add(detail);
        root.Children.Add(body);
        return root;
    }

    private Control BuildHeader()
    {
        // The title takes the star column; the account panel and language picker take columns 1
        // and 2 at their natural width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 20, Margin = new Thickness(4, 0, 4, 16) };
        header.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // The coordinator mode "local_fixture" selects the local label; any other mode
                    // shows the online label.
                    Text = T(viewModel.Coordinator.Mode == "local_fixture" ? "mode.local" : "mode.online").ToUpperInvariant(),
                    Foreground = Accent, FontSize = 12, FontWeight = FontWeight.Bold, LetterSpacing = 1.4
                },
                new TextBlock { Text = Title, Foreground = Text, FontSize = 26, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = T("app.subtitle"), Foreground = Muted, FontSize = 14 }
            }
        });
        var accountPanel = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top, Children = { account, accountDetail } };
        AutomationProperties.SetName(account, T("account.accessibility"));
        // RefreshAccount decides whether this button is visible, and Refresh disables it while
        // busy.
        ConfigureButton(LogoutButton, T("action.logout"), false);
        LogoutButton.HorizontalAlignment = HorizontalAlignment.Right;
        LogoutButton.Click += async (_, _) => await viewModel.LogoutAsync(lifetime.Token);
        accountPanel.Children.Add(LogoutButton);
        Grid.SetColumn(accountPanel, 1);
        header.Children.Add(accountPanel);
        if (languageManager is not null)
        {
            var language = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Top };
            language.Children.Add(new TextBlock { Text = T("language.label").ToUpperInvariant(), Foreground = Muted, FontSize = 9, FontWeight = FontWeight.Bold });
            LanguageSelector.ItemsSource = PlaytestingUpdaterLanguageManager.Options;
            // Matches the option by code. SelectedItem stays null when no option has the current
            // code.
            LanguageSelector.SelectedItem = PlaytestingUpdaterLanguageManager.Options.FirstOrDefault(option => option.Code == languageManager.CurrentCode);
            AutomationProperties.SetName(LanguageSelector, T("language.label"));
            // App rebuilds the window when the language manager reports the change.
            LanguageSelector.SelectionChanged += async (_, _) =>
            {
                // The code comparison keeps a reselection of the active language from calling
                // SetAsync. The initial SelectedItem above is assigned before this handler is
                // attached.
                if (LanguageSelector.SelectedItem is PlaytestingUpdaterLanguageOption option && option.Code != languageManager.CurrentCode)
                {
                    await languageManager.SetAsync(option.Code, lifetime.Token);
                }
            };
            language.Children.Add(LanguageSelector);
            Grid.SetColumn(language, 2);
            header.Children.Add(language);
        }
        return header;
    }

    private Control BuildSidebar()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = T("sidebar.installations").ToUpperInvariant(), Foreground = Muted, FontSize = 11, FontWeight = FontWeight.Bold });
        stack.Children.Add(new TextBlock { Text = T("sidebar.slot_help"), Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        SlotList.SelectionChanged += async (_, _) =>
        {
            // Only ListBoxItems created by RefreshSlots carry a string slot id in Tag; other
            // selections, including a cleared one, are ignored.
            if (!refreshing && SlotList.SelectedItem is ListBoxItem { Tag: string slotId })
            {
                await viewModel.SelectAsync(slotId, lifetime.Token);
            }
        };
        stack.Children.Add(SlotList);
        if (appUpdate is not null)
        {
            // This is only the starting label. RefreshUpdate then passes the button to
            // ShowAppUpdate on every change.
            ConfigureButton(UpdateButton, T("app_update.check"), false);
            UpdateButton.Click += async (_, _) =>
            {
                try
                {
                    // In the Ready state the click applies the downloaded update; in any other
                    // state it checks for one. Cancellation is swallowed only when the window's
                    // own lifetime was cancelled, and every other exception propagates.
                    if (appUpdate.State == PlaytestingAppUpdateState.Ready) await appUpdate.ApplyAsync(lifetime.Token);
                    else await appUpdate.CheckAsync(lifetime.Token);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
            };
            // The top border alone separates the update section from the slot list.
            stack.Children.Add(new Border
            {
                BorderBrush = Edge,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 12, 0, 0),
                Margin = new Thickness(0, 12, 0, 0),
                Child = new StackPanel { Spacing = 8, Children = { updateStatus, UpdateButton } }
            });
        }
        return new Border
        {
            Background = Surface, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18), Padding = new Thickness(14),
            Child = ScrollContent(stack)
        };
    }

    private Control BuildDetail()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(new StackPanel { Spacing = 4, Children = { slotTitle, access } });
        stack.Children.Add(new StackPanel { Spacing = 4, Children = { statusTitle, statusMessage } });
        versionRow.Children.Add(installedVersion);
        versionRow.Children.Add(availableVersion);
        stack.Children.Add(versionRow);
        plan.Background = Raised;
        stack.Children.Add(plan);
        stack.Children.Add(new StackPanel { Spacing = 4, Children = { progress, progressText } });

        // Starts without a label. Refresh sets the text from MainActionKey and hides the button
        // when that key is empty.
        ConfigureButton(MainActionButton, "", true);
        MainActionButton.MinWidth = 180;
        MainActionButton.Click += async (_, _) => await viewModel.RunMainActionAsync(lifetime.Token);
        ConfigureButton(RefreshButton, T("action.refresh"), false);
        RefreshButton.Click += async (_, _) => await viewModel.RefreshAsync(lifetime.Token);
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { MainActionButton, RefreshButton } });
        stack.Children.Add(activity);

        errorCard.Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                errorTitle,
                errorMessage,
                new TextBlock { Text = T("error.details.title"), Foreground = Muted, FontSize = 12, FontWeight = FontWeight.SemiBold },
                errorCode
            }
        };
        stack.Children.Add(errorCard);

        ConfigureButton(ChooseFolderButton, T("path.choose"), false);
        ChooseFolderButton.Click += async (_, _) => await ChooseFolderAsync();
        ConfigureButton(OpenFolderButton, T("path.open"), false);
        OpenFolderButton.Click += (_, _) =>
        {
            // Success needs a selected slot, an existing install directory and a successful
            // OpenExternal. Success clears any earlier failure text; any other outcome shows the
            // failure message.
            pathStatus.Text = viewModel.Selected is { } selected && Directory.Exists(selected.InstallDirectory) && OpenExternal(selected.InstallDirectory)
                ? "" : T("path.open_failed");
        };
        // Stored so Refresh can hide the whole path section while no slot is selected.
        stack.Children.Add(pathSection = Section(T("path.heading"),
            installDirectory,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { ChooseFolderButton, OpenFolderButton } },
            pathStatus));

        archive.Children.Add(new TextBlock { Text = T("archive.title"), Foreground = Text, FontSize = 15, FontWeight = FontWeight.SemiBold });
        archive.Children.Add(new TextBlock { Text = T("archive.help"), Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        AutomationProperties.SetName(versions, T("archive.accessibility"));
        versions.SelectionChanged += async (_, _) =>
        {
            // Skips the call when the view model already has that artifact selected, so choosing
            // the current build again does nothing.
            if (!refreshing && versions.SelectedItem is ArcUpdaterVersionChoice choice && viewModel.Selected?.SelectedArtifactId != choice.ArtifactId)
            {
                await viewModel.SelectBuildAsync(choice.ArtifactId, lifetime.Token);
            }
        };
        archive.Children.Add(versions);
        stack.Children.Add(archive);

        ConfigureButton(ResetCustomizationsButton, T("customization.reset.action"), false);
        AutomationProperties.SetName(ResetCustomizationsButton, T("customization.reset.accessibility"));
        ResetCustomizationsButton.Click += async (_, _) => await ConfirmResetAsync();
        customizationFiles.Background = Raised;
        AutomationProperties.SetName(customizationFiles, T("customization.files"));
        customization.Children.Add(customizationTitle);
        customization.Children.Add(customizationHelp);
        customization.Children.Add(customizationFiles);
        customization.Children.Add(ResetCustomizationsButton);
        stack.Children.Add(customization);

        releaseNotes.Children.Add(releaseNotesHeading);
        releaseNotes.Children.Add(releaseNotesText);
        stack.Children.Add(releaseNotes);
        ConfigureButton(ProductPageButton, T("product.website"), false);
        ProductPageButton.Click += (_, _) =>
        {
            // Opens only a non-empty homepage address. A failure to open leaves no message, unlike
            // the buy and open-folder buttons.
            if (viewModel.Selected is { HomepageUrl.Length: > 0 } selected) OpenExternal(selected.HomepageUrl);
        };
        stack.Children.Add(ProductPageButton);

        ConfigureButton(BuyButton, T("offer.buy").ToUpperInvariant(), true);
        BuyButton.Click += (_, _) =>
        {
            // Shows the failure text when there is no purchase address or the desktop could not
            // open it, and clears it on success.
            offerStatus.Text = viewModel.Selected is { PurchaseUrl.Length: > 0 } selected && OpenExternal(selected.PurchaseUrl)
                ? "" : T("offer.browser_failed");
        };
        ConfigureButton(CopyOfferLinkButton, T("offer.copy_link"), false);
        CopyOfferLinkButton.Click += async (_, _) =>
        {
            try
            {
                // With no clipboard available the click does nothing. Any exception from writing
                // to the clipboard shows the same failure text the buy button uses.
                if (viewModel.Selected is { PurchaseUrl.Length: > 0 } selected && Clipboard is not null)
                    await Clipboard.SetTextAsync(selected.PurchaseUrl);
            }
            catch (Exception)
            {
                offerStatus.Text = T("offer.browser_failed");
            }
        };
        offer.Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = T("offer.title"), Foreground = Accent, FontSize = 15, FontWeight = FontWeight.SemiBold },
                offerMessage,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { BuyButton, CopyOfferLinkButton } },
                offerStatus
            }
        };
        stack.Children.Add(offer);
        stack.Children.Add(TrailerCard);

        ConfigureButton(UninstallButton, T("uninstall.action"), false);
        // ConfigureButton adds the secondary style class, so it is swapped here for the danger
        // class.
        UninstallButton.Classes.Remove("launcher-secondary");
        UninstallButton.Classes.Add("launcher-danger");
        AutomationProperties.SetName(UninstallButton, T("uninstall.accessibility"));
        UninstallButton.Click += async (_, _) => await ConfirmUninstallAsync();
        advanced.Children.Add(new TextBlock { Text = T("advanced.title"), Foreground = Text, FontSize = 15, FontWeight = FontWeight.SemiBold });
        advanced.Children.Add(new TextBlock { Text = T("advanced.help"), Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        advanced.Children.Add(UninstallButton);
        stack.Children.Add(advanced);
        return stack;
    }

    /// <summary>
    /// Builds a heading followed by the given children in the order passed.
    /// </summary>
    private static Control Section(string heading, params Control[] children)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(new TextBlock { Text = heading, Foreground = Text, FontSize = 15, FontWeight = FontWeight.SemiBold });
        foreach (var child in children) section.Children.Add(child);
        return section;
    }

    /// <summary>
    /// An injected folder picker takes precedence over the system one. A cancelled dialog, a folder
    /// without a local path, or a blank result leaves the install directory unchanged.
    /// </summary>
    private async Task ChooseFolderAsync()
    {
        string? chosen;
        if (folderPicker is not null)
        {
            chosen = await folderPicker(this);
        }
        else
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = T("path.picker_title"),
                AllowMultiple = false
            });
            // TryGetLocalPath can return null for a folder with no local file-system path, and
            // that is treated the same as cancelling.
            chosen = folders.Count == 0 ? null : folders[0].TryGetLocalPath();
        }
        if (!string.IsNullOrWhiteSpace(chosen))
        {
            await viewModel.ChangeInstallDirectoryAsync(chosen, lifetime.Token);
        }
    }

    private async Task ConfirmResetAsync()
    {
        // Nothing happens without a selected slot. Only a dialog result of true goes on to reset
        // the customizations.
        if (viewModel.Selected is not { } selected) return;
        var dialog = new UpdaterCustomizationResetConfirmationWindow(selected.DisplayName, selected.Customizations, texts);
        ConfigureDialog(dialog, this);
        if (await dialog.ShowDialog<bool>(this))
        {
            await viewModel.ResetCustomizationsAsync(lifetime.Token);
        }
    }

    private async Task ConfirmUninstallAsync()
    {
        // Same pattern as the reset: the slot's name and install directory go to the confirmation
        // dialog, and only true uninstalls.
        if (viewModel.Selected is not { } selected) return;
        var dialog = new UpdaterUninstallConfirmationWindow(selected.DisplayName, selected.InstallDirectory, texts);
        ConfigureDialog(dialog, this);
        if (await dialog.ShowDialog<bool>(this))
        {
            await viewModel.UninstallAsync(lifetime.Token);
        }
    }

    /// <summary>Hands a folder or web address to the desktop; false when nothing could open it.</summary>
    private static bool OpenExternal(string target)
    {
        try
        {
            // UseShellExecute passes the folder or web address to the desktop's associated
            // handler. Process.Start returns null when no new process is started, and that also
            // reports false here.
            return Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }) is not null;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types are mapped to false; any other exception propagates
            // to the caller.
            return false;
        }
    }

    /// <summary>Rebuilds every control's state from the view model.</summary>
    private void Refresh()
    {
        // The flag is cleared first, so a change that arrives during this refresh posts another
        // one rather than being lost.
        Interlocked.Exchange(ref refreshPosted, 0);
        refreshing = true;
        try
        {
            RefreshSlots();
            var selected = viewModel.Selected;
            var busy = viewModel.IsBusy;
            RefreshAccount();
            slotTitle.Text = selected?.DisplayName ?? "";
            // Forms a key from the slot's access kind; a kind of "beta" gives "access.beta". The
            // label appears only when the kind is non-empty and the catalog defines that key.
            var accessKey = "access." + (selected?.AccessKind ?? "");
            access.IsVisible = selected is { AccessKind.Length: > 0 } && UpdaterTextCatalog.Keys.Contains(accessKey, StringComparer.Ordinal);
            access.Text = access.IsVisible ? T("access.label", T(accessKey)) : "";

            // Without a selected slot the loading title is shown with no message. Otherwise the
            // view model maps the slot's state to a title key and message key.
            var (titleKey, messageKey) = selected is null ? ("status.loading.title", "") : UpdaterViewModel.StatusKeys(selected);
            statusTitle.Text = T(titleKey);
            statusMessage.Text = messageKey.Length == 0 ? "" : T(messageKey);
            statusMessage.IsVisible = messageKey.Length > 0;
            // A slot that could not be inspected has no phase to tell; the error card explains it.
            statusTitle.IsVisible = selected is null ? busy : !viewModel.InspectionFailed(selected.Id);
            // The message is never shown under a hidden title.
            statusMessage.IsVisible &= statusTitle.IsVisible;
            installedVersion.Text = T("version.installed") + ": " +
                (selected is { InstalledVersion.Length: > 0 } ? selected.InstalledVersion : T("installation.not_installed"));
            availableVersion.Text = T("version.available") + ": " + (selected?.AvailableVersion ?? "");
            availableVersion.IsVisible = selected is { AvailableVersion.Length: > 0 };
            // Each plan line is the action padded on the right to 16 characters, a space, then the
            // path. The action "copy" therefore becomes "copy" plus 12 spaces, then the space and
            // path, which keeps the path column aligned.
            plan.Text = selected is null ? "" : string.Join(Environment.NewLine, selected.Plan.Select(line => $"{line.Action,-16} {line.Path}"));
            plan.IsVisible = selected is { Plan.Count: > 0 };

            progress.IsVisible = progressText.IsVisible = busy;
            // The bar spins when the view model shows no progress or the value is still 0 or
            // below, and switches to a filled bar at the first positive value.
            progress.IsIndeterminate = !viewModel.ShowsProgress || viewModel.Progress <= 0;
            progress.Value = viewModel.Progress;
            progressText.Text = viewModel.ProgressText;
            var mainKey = viewModel.MainActionKey;
            // The label is uppercased, and an empty key hides the button.
            MainActionButton.Content = mainKey.Length == 0 ? "" : T(mainKey).ToUpperInvariant();
            MainActionButton.IsVisible = mainKey.Length > 0;
            activity.Text = viewModel.Activity;

            errorCard.IsVisible = viewModel.ErrorTitleKey.Length > 0;
            errorTitle.Text = errorCard.IsVisible ? T(viewModel.ErrorTitleKey) : "";
            errorMessage.Text = viewModel.ErrorMessage;
            // The error reference is the catalog's format with the view model's error code filled
            // in.
            errorCode.Text = errorCard.IsVisible ? T("error.details.reference", viewModel.ErrorCode) : "";

            // Without a slot (none listed, or the library could not load) only the status, Check
            // again and the error stay.
            versionRow.IsVisible = pathSection.IsVisible = selected is not null;
            installDirectory.Text = selected?.InstallDirectory ?? "";
            // Array.Empty always returns the same instance, so with no slot the reference check
            // below does not reassign the list on every refresh.
            var choices = selected?.AvailableVersions ?? Array.Empty<ArcUpdaterVersionChoice>();
            // ItemsSource is replaced only when the slot supplies a different list object; an
            // unchanged list stays bound.
            if (!ReferenceEquals(versions.ItemsSource, choices)) versions.ItemsSource = choices;
            // Selects the choice whose artifact id matches the slot's, or null when none matches.
            // The refreshing flag keeps this from calling SelectBuildAsync.
            versions.SelectedItem = choices.FirstOrDefault(choice => choice.ArtifactId == selected?.SelectedArtifactId);
            // The archive picker appears only when there are at least two builds to choose
            // between.
            archive.IsVisible = choices.Count > 1;

            var customizations = selected?.Customizations ?? Array.Empty<ArcUpdaterCustomizationLine>();
            customization.IsVisible = customizations.Count > 0;
            customizationTitle.Text = T("customization.title", customizations.Count);
            // The status "needs_attention" picks the blocking help text; every other status uses
            // the preserved wording.
            customizationHelp.Text = T(selected?.Status == "needs_attention" ? "customization.help_blocking" : "customization.help_preserved");
            customizationFiles.Text = string.Join(Environment.NewLine, customizations.Select(item =>
                $"{T($"customization.kind.{item.Kind.ToString().ToLowerInvariant()}")}  {item.Path}"));
            // Comparing to true treats a missing slot the same as false.
            ResetCustomizationsButton.IsVisible = selected?.CanResetCustomizations == true;

            releaseNotes.IsVisible = selected is { ReleaseNotes.Length: > 0 };
            releaseNotesHeading.Text = T("release_notes.heading", selected?.AvailableVersion ?? "");
            releaseNotesText.Text = selected?.ReleaseNotes ?? "";
            ProductPageButton.IsVisible = selected is { HomepageUrl.Length: > 0 };
            offer.IsVisible = selected is { IsStoreOffer: true };
            // With no signed-in account the username argument is an empty string.
            offerMessage.Text = T("offer.message", viewModel.Coordinator.Account?.Username ?? "", selected?.OfferPlatforms ?? "");
            BuyButton.IsVisible = CopyOfferLinkButton.IsVisible = selected is { PurchaseUrl.Length: > 0 };
            TrailerCard.Present(selected, false);
            // Uninstall appears only when the coordinator allows it and the slot has an installed
            // build number above 0.
            advanced.IsVisible = viewModel.Coordinator.CanUninstall && selected is { InstalledBuild: > 0 };

            // These buttons are disabled while busy. The open-folder, product page, buy, copy link
            // and update buttons stay enabled.
            foreach (var button in new[] { MainActionButton, RefreshButton, ChooseFolderButton, ResetCustomizationsButton, UninstallButton, LogoutButton })
            {
                button.IsEnabled = !busy;
            }
            versions.IsEnabled = SlotList.IsEnabled = !busy;
            // The update section is also refreshed on every full refresh, not only on controller
            // changes.
            RefreshUpdate();
        }
        finally
        {
            // Cleared in finally, so an exception partway through cannot leave the selection
            // handlers suppressed.
            refreshing = false;
        }
    }

    /// <summary>The account can change with PrepareAsync and LogoutAsync, so it is read on each refresh.</summary>
    private void RefreshAccount()
    {
        // Read once, so every field below comes from the same account value.
        var accountSnapshot = viewModel.Coordinator.Account;
        // The local mode signs nobody in, so it names itself instead of an account.
        account.Text = accountSnapshot is null ? T("account.local")
            : accountSnapshot.DisplayName.Length > 0 ? accountSnapshot.DisplayName : accountSnapshot.Username;
        accountDetail.Text = accountSnapshot is null ? T("account.local_access")
            : accountSnapshot.AuthType == "arc" ? T("account.arc_access") : accountSnapshot.Username;
        // Hidden only when logout is possible but no account is present. A signed-in user, or a
        // mode without logout, shows the panel.
        account.IsVisible = accountDetail.IsVisible = accountSnapshot is not null || !viewModel.Coordinator.CanLogout;
        LogoutButton.IsVisible = viewModel.Coordinator.CanLogout;
    }

    private void RefreshSlots()
    {
        // The existing items are reused when the slot ids are unchanged; only their content is
        // rebuilt below.
        var items = SlotList.Items.OfType<ListBoxItem>().ToList();
        // Rebuilds the items when the count differs or any id differs at the same position. Slots
        // [a, b] against items [a, c] rebuild, while an identical order keeps the items.
        if (items.Count != viewModel.SlotIds.Count || items.Select(item => item.Tag as string).Where((id, index) => id != viewModel.SlotIds[index]).Any())
        {
            SlotList.Items.Clear();
            foreach (var id in viewModel.SlotIds)
            {
                SlotList.Items.Add(new ListBoxItem { Tag = id, Padding = new Thickness(10, 8) });
            }
            items = SlotList.Items.OfType<ListBoxItem>().ToList();
        }
        foreach (var item in items)
        {
            // Tag always holds a string here, because only this method creates the items.
            var id = (string)item.Tag!;
            var snapshot = viewModel.Snapshot(id);
            var stateKey = viewModel.SlotStateKey(id);
            item.Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = snapshot.DisplayName, Foreground = Text, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = stateKey.Length == 0 ? "" : T(stateKey), Foreground = stateKey == "slot.state.error" ? Error : Muted, FontSize = 12 }
                }
            };
            AutomationProperties.SetName(item, T("slot.accessibility", snapshot.DisplayName));
        }
        // Matches the selected id without regard to case. No match clears the selection, and the
        // refreshing flag stops SelectAsync from running.
        SlotList.SelectedItem = items.FirstOrDefault(item => string.Equals(item.Tag as string, viewModel.SelectedId, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshUpdate()
    {
        // Without an update controller the window has no update section to fill in.
        if (appUpdate is null) return;
        PlaytestingLoginWindow.ShowAppUpdate(appUpdate, texts, updateStatus, UpdateButton);
    }

    private static void ConfigureButton(Button button, string label, bool primary)
    {
        button.Content = label;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.FontSize = 12;
        button.Padding = new Thickness(17, 11);
        // The style class chooses the look; the uninstall button replaces its class afterwards.
        button.Classes.Add(primary ? "launcher-primary" : "launcher-secondary");
    }
}
