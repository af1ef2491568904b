/*
 * Hosts a product-key activation screen whose content, texts and button states all come from an
 * ActivationViewModel. The window starts black, empty and ignoring input. Every view model
 * property change queues Refresh on the UI thread. Refresh either tears the surface down or builds
 * it once, attaches it and copies the current Presentation into long-lived field controls. One
 * CancellationTokenSource lasts as long as the window and is passed to each async view model call;
 * closing the window cancels it. Key-box edits go to the view model, which returns formatted text
 * that SetCodeText writes back under a flag so the edit is not handled twice.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Evvovel.Arc.Activation.AvaloniaHost;

public sealed class ActivationWindow : Window
{
    /// <summary>
    /// Background used while Presentation needs no interaction and Content is null, so the window
    /// shows nothing usable.
    /// </summary>
    private static readonly IBrush HiddenBrush = new SolidColorBrush(Colors.Black);
    private static readonly IBrush ActivationBackgroundBrush = CreateActivationBackground();
    private static readonly IBrush SurfaceBrush = new SolidColorBrush(Color.Parse("#101F31"));
    private static readonly IBrush SurfaceRaisedBrush = new SolidColorBrush(Color.Parse("#172B40"));
    private static readonly IBrush CardBorderBrush = new SolidColorBrush(Color.Parse("#36506B"));
    private static readonly IBrush AccentBrush = new SolidColorBrush(Color.Parse("#4BD8FF"));
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#3EE6A8"));
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.Parse("#FFC857"));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#FF7185"));
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.Parse("#A8BED3"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#F3F8FC"));

    /// <summary>
    /// Single source of every text, flag and state this window shows; the window only reads it and
    /// forwards user actions to it.
    /// </summary>
    private readonly ActivationViewModel viewModel;
    /// <summary>
    /// Token for InitializeAsync, ActivateAsync, RetryAsync and CheckStatusAsync; cancelled in
    /// Closing and disposed in Closed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock title = new();
    private readonly TextBlock subtitle = new();
    private readonly TextBlock statusIcon = new();
    private readonly TextBlock statusTitle = new();
    private readonly TextBlock statusMessage = new();
    private readonly TextBlock codeLabel = new();
    private readonly TextBlock inputMessage = new();
    private readonly TextBlock supportText = new();
    private readonly TextBlock networkText = new();
    private readonly TextBlock secureText = new();
    private readonly TextBlock reducedMotionText = new();
    private readonly TextBlock footer = new();
    private readonly Border statusCard = new();
    private readonly ProgressBar progress = new();
    private readonly ComboBox language = new();
    private readonly Button activate = new();
    private readonly Button retry = new();
    private readonly Button differentCode = new();
    private readonly Button checkStatus = new();
    private readonly Button copySupport = new();
    private readonly Button openSupport = new();
    private readonly Button continueButton = new();
    private readonly Button cancel = new();
    /// <summary>
    /// Null until the first ShowActivationSurface builds it; kept after hiding so later shows
    /// reattach the same tree instead of rebuilding.
    /// </summary>
    private Control? activationSurface;
    /// <summary>
    /// True only while SetCodeText assigns the key box, so OnCodeTextChanged ignores that
    /// assignment instead of sending the formatted text back to the view model.
    /// </summary>
    private bool updatingCode;
    /// <summary>
    /// Set by Continue, Cancel, Escape and CloseRequested; the Closing handler then skips its own
    /// viewModel.Cancel so a deliberate close is not also reported as a cancellation.
    /// </summary>
    private bool closingByAction;
    /// <summary>
    /// Flags that keep each handler subscribed at most once, however many Refresh calls show the
    /// surface.
    /// </summary>
    private bool keyboardActionsAttached;
    private bool codeInputHandlersAttached;

    /// <summary>
    /// Passing initializeOnOpen as false skips InitializeAsync on Opened, leaving the caller to
    /// drive the view model; the window still follows Presentation through Refresh.
    /// </summary>
    public ActivationWindow(ActivationViewModel viewModel, bool initializeOnOpen = true)
    {
        this.viewModel = viewModel;
        Title = viewModel.ProductDisplayName;
        Width = 920;
        Height = 700;
        MinWidth = 720;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Normal;
        WindowDecorations = WindowDecorations.Full;
        CanResize = true;
        Topmost = false;
        Background = HiddenBrush;
        Content = null;
        Focusable = false;
        IsHitTestVisible = false;

        // A MaxLength of 29 fits the placeholder's layout: five groups of five characters plus
        // four dashes, 25 + 4 = 29.
        CodeTextBox = new TextBox
        {
            MaxLength = 29,
            FontSize = 24,
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 58,
            Background = new SolidColorBrush(Color.Parse("#091521")),
            Foreground = TextBrush,
            BorderBrush = CardBorderBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            PlaceholderText = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE",
            TabIndex = 0
        };

        // Post queues Refresh on the UI thread whichever thread raises the event, so each change
        // gets its own Refresh after the current work finishes.
        viewModel.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        // Marks a close started by the view model, so the Closing handler that follows does not
        // call Cancel.
        viewModel.CloseRequested += _ => closingByAction = true;

        if (initializeOnOpen)
        {
            // Refresh runs before InitializeAsync so the window reflects the current Presentation
            // while initialization is still awaited.
            Opened += async (_, _) =>
            {
                Refresh();
                // This handler is async void, like the buttons' Click. A cancellation caused by
                // closing the window during initialization is swallowed here.
                try
                {
                    await viewModel.InitializeAsync(lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                }
            };
        }

        // Cancelling first lets pending view model calls stop; Cancel is only sent when the close
        // came from the window itself, for example its close button.
        Closing += (_, _) =>
        {
            lifetime.Cancel();
            if (!closingByAction)
            {
                viewModel.Cancel();
            }
        };

        // Disposal waits until Closed, after the Closing handler has already cancelled the token.
        Closed += (_, _) => lifetime.Dispose();
        // If Presentation already requires interaction, this first Refresh builds and shows the
        // surface before the window opens.
        Refresh();
    }

    public TextBox CodeTextBox { get; }
    public Button ActivateButton => activate;
    public Button RetryButton => retry;
    public Button ContinueButton => continueButton;
    public ComboBox LanguageSelector => language;
    public ProgressBar ProgressIndicator => progress;
    public TextBlock StatusTitleBlock => statusTitle;
    public TextBlock StatusIconBlock => statusIcon;
    public TextBlock CodeLabelBlock => codeLabel;
    public TextBlock FooterBlock => footer;
    public bool ReducedMotion => viewModel.ReduceMotion;
    /// <summary>
    /// False both before the surface is first built and after HideActivationSurface sets Content to
    /// null, even though the built tree is kept.
    /// </summary>
    public bool IsActivationSurfaceAttached => activationSurface is not null && ReferenceEquals(Content, activationSurface);
    /// <summary>
    /// True when either the window's key handler or the key box's handlers are subscribed.
    /// </summary>
    public bool HasKeyboardActionsAttached => keyboardActionsAttached || codeInputHandlersAttached;

    /// <summary>
    /// Diagonal gradient from the top-left to the bottom-right corner, shown only while the
    /// activation surface is attached.
    /// </summary>
    private static IBrush CreateActivationBackground() => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.Parse("#06111D"), 0),
            new GradientStop(Color.Parse("#102A40"), 0.55),
            new GradientStop(Color.Parse("#071722"), 1)
        }
    };

    /// <summary>
    /// Called once, from ShowActivationSurface, to arrange the field controls into a three-row
    /// grid: header, centered card, footer. Because the controls are fields styled here rather than
    /// new instances, Refresh can later update them directly.
    /// </summary>
    private Control BuildContent()
    {
        var root = new Grid { Margin = new Thickness(34), RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 20) };
        var titles = new StackPanel { Spacing = 5 };
        title.FontSize = 30;
        title.FontWeight = FontWeight.Bold;
        title.Foreground = TextBrush;
        subtitle.FontSize = 15;
        subtitle.Foreground = MutedBrush;
        subtitle.TextWrapping = TextWrapping.Wrap;
        titles.Children.Add(title);
        titles.Children.Add(subtitle);
        header.Children.Add(titles);

        // The selector sits in the header's second, auto-sized column; TabIndex 6 places it after
        // the key box (0) and the buttons (1 to 5).
        Grid.SetColumn(language, 1);
        language.MinWidth = 150;
        language.VerticalAlignment = VerticalAlignment.Center;
        language.TabIndex = 6;
        // Only an item carrying a string Tag reaches SetLocale; a null selection or an item
        // without such a tag is ignored.
        language.SelectionChanged += (_, _) =>
        {
            if (language.SelectedItem is ComboBoxItem item && item.Tag is string locale)
            {
                viewModel.SetLocale(locale);
            }
        };
        header.Children.Add(language);
        root.Children.Add(header);

        var card = new Border
        {
            Padding = new Thickness(28),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = SurfaceBrush,
            BorderBrush = CardBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20)
        };
        Grid.SetRow(card, 1);
        var content = new StackPanel { Spacing = 18 };
        statusCard.Background = SurfaceRaisedBrush;
        statusCard.BorderBrush = CardBorderBrush;
        statusCard.BorderThickness = new Thickness(1);
        statusCard.CornerRadius = new CornerRadius(14);
        statusCard.Padding = new Thickness(18);
        // A fixed 54-pixel column holds the status icon; the rest goes to the status title and
        // message.
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("54,*"), ColumnSpacing = 16 };
        statusIcon.FontSize = 30;
        statusIcon.FontWeight = FontWeight.Bold;
        statusIcon.HorizontalAlignment = HorizontalAlignment.Center;
        statusIcon.VerticalAlignment = VerticalAlignment.Center;
        statusGrid.Children.Add(statusIcon);
        var statusCopy = new StackPanel { Spacing = 5 };
        Grid.SetColumn(statusCopy, 1);
        statusTitle.FontSize = 20;
        statusTitle.FontWeight = FontWeight.SemiBold;
        statusTitle.Foreground = TextBrush;
        statusMessage.FontSize = 14;
        statusMessage.Foreground = MutedBrush;
        statusMessage.TextWrapping = TextWrapping.Wrap;
        statusMessage.MaxWidth = 600;
        statusCopy.Children.Add(statusTitle);
        statusCopy.Children.Add(statusMessage);
        statusGrid.Children.Add(statusCopy);
        statusCard.Child = statusGrid;
        content.Children.Add(statusCard);

        var input = new StackPanel { Spacing = 8 };
        codeLabel.FontSize = 14;
        codeLabel.FontWeight = FontWeight.SemiBold;
        codeLabel.Foreground = TextBrush;
        codeLabel.Name = "CodeLabel";
        // Placeholder accessible name; each Refresh replaces it with the view model's CodeLabel.
        AutomationProperties.SetName(CodeTextBox, "Product key");
        inputMessage.FontSize = 13;
        inputMessage.Foreground = MutedBrush;
        inputMessage.TextWrapping = TextWrapping.Wrap;
        input.Children.Add(codeLabel);
        input.Children.Add(CodeTextBox);
        input.Children.Add(inputMessage);
        content.Children.Add(input);

        progress.MinHeight = 5;
        progress.Foreground = AccentBrush;
        content.Children.Add(progress);

        // Status row with network state, verified-license note and reduced-motion note; Refresh
        // hides the last two when they do not apply.
        var status = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 18, LineSpacing = 8 };
        networkText.Foreground = MutedBrush;
        secureText.Foreground = MutedBrush;
        reducedMotionText.Foreground = MutedBrush;
        status.Children.Add(networkText);
        status.Children.Add(secureText);
        status.Children.Add(reducedMotionText);
        content.Children.Add(status);

        // Monospace font list for the support text, falling back in order to the generic monospace
        // family.
        supportText.FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
        supportText.FontSize = 12;
        supportText.Foreground = MutedBrush;
        content.Children.Add(supportText);

        // The four primary buttons share TabIndex 1; Refresh shows them according to the
        // Presentation's Can flags. Secondary buttons take indices 2 to 5.
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 10, LineSpacing = 10 };
        ConfigureButton(activate, true, 1, async () => await viewModel.ActivateAsync(lifetime.Token));
        ConfigureButton(retry, true, 1, async () => await viewModel.RetryAsync(lifetime.Token));
        ConfigureButton(checkStatus, true, 1, async () => await viewModel.CheckStatusAsync(lifetime.Token));
        // closingByAction is set before Continue, so if the view model then closes the window, the
        // Closing handler does not also cancel.
        ConfigureButton(continueButton, true, 1, () => { closingByAction = true; viewModel.Continue(); return Task.CompletedTask; });
        ConfigureButton(differentCode, false, 2, () => { viewModel.UseDifferentCode(); return Task.CompletedTask; });
        ConfigureButton(copySupport, false, 3, CopySupportIdAsync);
        ConfigureButton(openSupport, false, 4, () => { viewModel.OpenSupport(); return Task.CompletedTask; });
        ConfigureButton(cancel, false, 5, () => { closingByAction = true; viewModel.Cancel(); return Task.CompletedTask; });
        actions.Children.Add(activate);
        actions.Children.Add(retry);
        actions.Children.Add(checkStatus);
        actions.Children.Add(continueButton);
        actions.Children.Add(differentCode);
        actions.Children.Add(copySupport);
        actions.Children.Add(openSupport);
        actions.Children.Add(cancel);
        content.Children.Add(actions);

        card.Child = content;
        root.Children.Add(card);

        footer.Foreground = MutedBrush;
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        footer.Margin = new Thickness(0, 18, 0, 0);
        footer.FontSize = 12;
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>
    /// Styles a button as primary (accent fill) or secondary (raised surface with border) and runs
    /// its action on Click. An OperationCanceledException, such as one raised when the window
    /// closes mid-call and cancels lifetime, is swallowed; any other exception leaves the async
    /// void handler.
    /// </summary>
    private void ConfigureButton(Button button, bool isPrimary, int tabIndex, Func<Task> action)
    {
        button.MinHeight = 44;
        button.Padding = new Thickness(18, 9);
        button.CornerRadius = new CornerRadius(9);
        button.TabIndex = tabIndex;
        if (isPrimary)
        {
            button.Background = AccentBrush;
            button.Foreground = new SolidColorBrush(Color.Parse("#04111A"));
            button.FontWeight = FontWeight.SemiBold;
        }
        else
        {
            button.Background = SurfaceRaisedBrush;
            button.Foreground = TextBrush;
            button.BorderBrush = CardBorderBrush;
        }
        button.Click += async (_, _) =>
        {
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
            }
        };
    }

    /// <summary>
    /// When Presentation needs no interaction, it hides the surface and returns before touching any
    /// text. Otherwise it makes sure the surface is attached, copies the localized texts and
    /// Presentation flags onto the controls, then queues focus handling.
    /// </summary>
    private void Refresh()
    {
        var presentation = viewModel.Presentation;
        if (!presentation.RequiresUserInteraction)
        {
            HideActivationSurface();
            return;
        }

        ShowActivationSurface();
        Title = viewModel.Title;
        title.Text = viewModel.Title;
        subtitle.Text = viewModel.Subtitle;
        codeLabel.Text = viewModel.CodeLabel;
        AutomationProperties.SetName(CodeTextBox, viewModel.CodeLabel);
        statusTitle.Text = viewModel.StatusTitle;
        statusMessage.Text = viewModel.StatusMessage;
        inputMessage.Text = viewModel.InputMessage;
        supportText.Text = viewModel.SupportText;
        // A filled circle marks online and a hollow one offline, in front of the localized network
        // label.
        networkText.Text = (presentation.IsOnline ? "● " : "○ ") + viewModel.NetworkLabel;
        // The secure note is emptied and hidden unless a verified local license exists.
        secureText.Text = presentation.HasVerifiedLocalLicense ? "✓ " + viewModel.SecureLabel : "";
        secureText.IsVisible = presentation.HasVerifiedLocalLicense;
        reducedMotionText.Text = viewModel.ReducedMotionLabel;
        reducedMotionText.IsVisible = viewModel.ReduceMotion;
        footer.Text = viewModel.FooterSecurityLabel;
        progress.IsVisible = presentation.IsBusy;
        // Busy with reduced motion shows a still bar at 50 (not indeterminate); busy without it
        // animates with value 0; not busy hides the bar.
        progress.IsIndeterminate = presentation.IsBusy && !viewModel.ReduceMotion;
        progress.Value = viewModel.ReduceMotion && presentation.IsBusy ? 50 : 0;
        // Success-like states are green, Invalid and Denied red, Conflict and Revoked amber, and
        // every other state keeps the accent color for both icon and card border.
        IBrush accent = presentation.State switch
        {
            ArcActivationState.Succeeded or ArcActivationState.Continued => SuccessBrush,
            ArcActivationState.Invalid or ArcActivationState.Denied => ErrorBrush,
            ArcActivationState.Conflict or ArcActivationState.Revoked => WarningBrush,
            _ => AccentBrush
        };
        statusIcon.Foreground = accent;
        statusCard.BorderBrush = accent;
        // Busy states (Verifying, Submitting, ConflictChecking) share an ellipsis; states not
        // listed show a diamond.
        statusIcon.Text = presentation.State switch
        {
            ArcActivationState.Succeeded or ArcActivationState.Continued => "✓",
            ArcActivationState.Denied => "✕",
            ArcActivationState.Invalid => "!",
            ArcActivationState.Conflict => "↑",
            ArcActivationState.Revoked => "↻",
            ArcActivationState.Verifying or ArcActivationState.Submitting or ArcActivationState.ConflictChecking => "…",
            _ => "◇"
        };
        // SetCodeText returns early when the text already matches, so refreshes during typing do
        // not reset the caret.
        SetCodeText(presentation.DisplayCode);
        // The key box is locked while busy and is both disabled and hidden once activation has
        // succeeded or continued.
        CodeTextBox.IsEnabled = !presentation.IsBusy && presentation.State is not (ArcActivationState.Succeeded or ArcActivationState.Continued);
        CodeTextBox.IsVisible = presentation.State is not (ArcActivationState.Succeeded or ArcActivationState.Continued);
        // After success, a non-blank masked code takes the place of the input message under the
        // hidden key box.
        if (presentation.State is ArcActivationState.Succeeded or ArcActivationState.Continued && !string.IsNullOrWhiteSpace(presentation.MaskedCode))
        {
            inputMessage.Text = presentation.MaskedCode;
        }

        activate.Content = viewModel.ActivateLabel;
        retry.Content = viewModel.RetryLabel;
        differentCode.Content = viewModel.DifferentCodeLabel;
        checkStatus.Content = viewModel.CheckStatusLabel;
        copySupport.Content = viewModel.CopySupportLabel;
        openSupport.Content = viewModel.SupportLinkLabel;
        continueButton.Content = viewModel.ContinueLabel;
        cancel.Content = viewModel.CancelLabel;
        activate.IsVisible = presentation.CanActivate;
        retry.IsVisible = presentation.CanRetry;
        differentCode.IsVisible = presentation.CanUseDifferentCode;
        checkStatus.IsVisible = presentation.CanCheckStatus;
        copySupport.IsVisible = presentation.CanCopySupportId;
        // Support link is offered only when one exists and either a support ID can be copied or
        // the state is Conflict, Denied or Revoked.
        openSupport.IsVisible = viewModel.HasSupportLink && (presentation.CanCopySupportId || presentation.State is ArcActivationState.Conflict or ArcActivationState.Denied or ArcActivationState.Revoked);
        continueButton.IsVisible = presentation.CanContinue;
        cancel.IsVisible = presentation.CanCancel;
        // Activate and Retry stay visible but disabled while busy, so the layout does not jump
        // during a request.
        activate.IsEnabled = presentation.CanActivate && !presentation.IsBusy;
        retry.IsEnabled = presentation.CanRetry && !presentation.IsBusy;
        RefreshLanguageSelector();
        // Background priority runs ApplyFocus after the work already queued, once the updated
        // controls are in place.
        Dispatcher.UIThread.Post(ApplyFocus, DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds the items on every Refresh so labels follow the current locale; the selected item
    /// is the one whose tag matches Locale ordinally, or none if no tag matches.
    /// </summary>
    private void RefreshLanguageSelector()
    {
        language.IsVisible = viewModel.AllowLanguageSelection;
        var selectedLocale = viewModel.Locale;
        language.Items.Clear();
        ComboBoxItem? selectedItem = null;
        foreach (var locale in viewModel.Locales)
        {
            var item = new ComboBoxItem { Content = viewModel.LocaleLabel(locale), Tag = locale };
            language.Items.Add(item);
            if (string.Equals(locale, selectedLocale, StringComparison.Ordinal))
            {
                selectedItem = item;
            }
        }
        language.SelectedItem = selectedItem;
    }

    /// <summary>
    /// Rechecks interaction and attachment because the state may have changed between posting and
    /// running; focus targets not listed move no focus.
    /// </summary>
    private void ApplyFocus()
    {
        if (!viewModel.Presentation.RequiresUserInteraction || !IsActivationSurfaceAttached)
        {
            return;
        }

        switch (viewModel.Presentation.FocusTarget)
        {
            case ArcActivationFocusTarget.ProductKey:
                // A key box that already has focus is left alone, so the refresh after each edit
                // does not move the caret to the end.
                if (CodeTextBox.IsFocused)
                {
                    break;
                }
                CodeTextBox.Focus();
                // Focus placed programmatically puts the caret after the existing text, or at 0
                // when the box is empty.
                CodeTextBox.CaretIndex = CodeTextBox.Text?.Length ?? 0;
                break;
            case ArcActivationFocusTarget.Activate:
                activate.Focus();
                break;
            case ArcActivationFocusTarget.Retry:
                retry.Focus();
                break;
            case ArcActivationFocusTarget.Continue:
                continueButton.Focus();
                break;
        }
    }

    /// <summary>
    /// The caret position is worked out from the text before the view model sees the edit, because
    /// SetCodeText moves the caret to the end; Math.Min then keeps the restored caret within the
    /// formatted text.
    /// </summary>
    private void OnCodeTextChanged(object? sender, TextChangedEventArgs eventArgs)
    {
        // Ignores programmatic writes and edits made while no interaction is required.
        if (updatingCode || !viewModel.Presentation.RequiresUserInteraction)
        {
            return;
        }

        // The text before the caret, formatted on its own, ends where the same key characters end in
        // the formatted whole, so the caret stays there when dashes are added, dropped or moved,
        // instead of jumping to the end.
        var caret = ArcActivationCode.ParseInput("", (CodeTextBox.Text ?? string.Empty)[..CodeTextBox.CaretIndex]).Display.Length;
        viewModel.SetCodeInput(CodeTextBox.Text);
        SetCodeText(viewModel.CodeText);
        CodeTextBox.CaretIndex = Math.Min(CodeTextBox.Text?.Length ?? 0, caret);
    }

    /// <summary>
    /// Intercepts Ctrl+V so the whole clipboard text goes to the view model at once and is written
    /// back in its formatted form. Blank or missing clipboard text still consumes the key without
    /// changing the box.
    /// </summary>
    private async void OnCodeKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (!viewModel.Presentation.RequiresUserInteraction || !IsActivationSurfaceAttached)
        {
            return;
        }

        if (eventArgs.Key == Key.V && eventArgs.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Set before the first await, because the key event finishes its route as soon as this
            // handler awaits.
            eventArgs.Handled = true;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            var text = clipboard is null ? null : await clipboard.TryGetTextAsync();
            if (!string.IsNullOrWhiteSpace(text))
            {
                viewModel.SetCodeInput(text);
                SetCodeText(viewModel.CodeText);
                try
                {
                    // clipboard is non-null here because text is only non-blank when the clipboard
                    // was read; clearing it afterwards is best effort and any failure is ignored.
                    await clipboard!.SetTextAsync(string.Empty);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Window-level shortcuts active only while the surface is shown: Escape cancels when allowed,
    /// and Enter starts activation when it is allowed and nothing is busy.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (!viewModel.Presentation.RequiresUserInteraction || !IsActivationSurfaceAttached)
        {
            return;
        }

        if (eventArgs.Key == Key.Escape && viewModel.Presentation.CanCancel)
        {
            closingByAction = true;
            viewModel.Cancel();
            eventArgs.Handled = true;
        }
        else if (eventArgs.Key == Key.Enter && viewModel.Presentation.CanActivate && !viewModel.Presentation.IsBusy)
        {
            // The returned task is discarded, so this handler neither awaits the activation nor
            // catches its exceptions.
            _ = viewModel.ActivateAsync(lifetime.Token);
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Copies the current SupportId; with no clipboard available it does nothing.
    /// </summary>
    private async Task CopySupportIdAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(viewModel.Presentation.SupportId);
        }
    }

    /// <summary>
    /// Writes formatted text into the key box without triggering OnCodeTextChanged and puts the
    /// caret at the end; callers that need another caret position set it afterwards.
    /// </summary>
    private void SetCodeText(string value)
    {
        if (string.Equals(CodeTextBox.Text ?? string.Empty, value, StringComparison.Ordinal))
        {
            return;
        }

        updatingCode = true;
        CodeTextBox.Text = value;
        CodeTextBox.CaretIndex = value.Length;
        updatingCode = false;
    }

    /// <summary>
    /// Safe to call on every Refresh: the tree is built once, Content is only reassigned when it
    /// differs, and both handler sets are subscribed at most once.
    /// </summary>
    private void ShowActivationSurface()
    {
        activationSurface ??= BuildContent();
        if (!ReferenceEquals(Content, activationSurface))
        {
            Content = activationSurface;
        }
        Background = ActivationBackgroundBrush;
        Focusable = true;
        IsHitTestVisible = true;
        if (!keyboardActionsAttached)
        {
            KeyDown += OnWindowKeyDown;
            keyboardActionsAttached = true;
        }
        AttachCodeInputHandlers();
    }

    /// <summary>
    /// Unsubscribes the input handlers and clears focus before removing Content, so no key reaches
    /// the removed controls; the built tree stays in activationSurface for reuse.
    /// </summary>
    private void HideActivationSurface()
    {
        if (keyboardActionsAttached)
        {
            KeyDown -= OnWindowKeyDown;
            keyboardActionsAttached = false;
        }
        DetachCodeInputHandlers();
        TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
        Content = null;
        Focusable = false;
        IsHitTestVisible = false;
        Background = HiddenBrush;
        // Without the surface, the title falls back to the product name instead of the localized
        // activation title.
        Title = viewModel.ProductDisplayName;
    }

    /// <summary>
    /// The flag keeps repeated shows from adding the TextChanged and KeyDown handlers more than
    /// once.
    /// </summary>
    private void AttachCodeInputHandlers()
    {
        if (codeInputHandlersAttached)
        {
            return;
        }
        CodeTextBox.TextChanged += OnCodeTextChanged;
        CodeTextBox.KeyDown += OnCodeKeyDown;
        codeInputHandlersAttached = true;
    }

    /// <summary>
    /// Does nothing unless the handlers are attached, so it can be called on every hide.
    /// </summary>
    private void DetachCodeInputHandlers()
    {
        if (!codeInputHandlersAttached)
        {
            return;
        }
        CodeTextBox.TextChanged -= OnCodeTextChanged;
        CodeTextBox.KeyDown -= OnCodeKeyDown;
        codeInputHandlersAttached = false;
    }
}
