/*
 * Builds a confirmation dialog that lists the customizations about to be reset and reports the
 * user's choice through the window's close result. All visible text is resolved from the text
 * catalog, with the display name inserted into the heading. Confirm closes the window with true
 * and Cancel with false. The controls are exposed as read-only properties so callers can reach
 * them after construction.
 */
namespace Evvovel.Arc.Updater.AvaloniaHost;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;

public sealed class UpdaterCustomizationResetConfirmationWindow : UpdaterWindowBase
{
    /// <summary>
    /// An empty customizations list is accepted and leaves the file list blank, since joining no
    /// lines yields an empty string.
    /// </summary>
    public UpdaterCustomizationResetConfirmationWindow(
        string displayName,
        IReadOnlyList<ArcUpdaterCustomizationLine> customizations,
        UpdaterTextCatalog texts)
    {
        Title = texts.Resolve("customization.reset.window_title");
        Width = 760;
        Height = 560;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        HeadingBlock = new TextBlock
        {
            Text = texts.Resolve("customization.reset.heading", displayName),
            FontSize = 25,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        BodyBlock = new TextBlock
        {
            Text = texts.Resolve("customization.reset.body"),
            FontSize = 14,
            LineHeight = 21,
            TextWrapping = TextWrapping.Wrap
        };
        // Each customization becomes one line: the label resolved from key customization.kind plus
        // the kind's name in lowercase invariant form, then two spaces, then the path. NoWrap and
        // a monospace font keep each path on a single line.
        FileList = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 12,
            Height = 170,
            Text = string.Join(Environment.NewLine, customizations.Select(item =>
                $"{texts.Resolve($"customization.kind.{item.Kind.ToString().ToLowerInvariant()}")}  {item.Path}"))
        };
        AutomationProperties.SetName(FileList, texts.Resolve("customization.files"));
        BackupBlock = new TextBlock
        {
            Text = texts.Resolve("customization.reset.backup"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#F6CF72"))
        };
        // The confirm label is uppercased after it is resolved, so the catalog keeps its text in
        // normal case. The danger class and red brushes mark this as the destructive action.
        ConfirmButton = new Button
        {
            Content = texts.Resolve("customization.reset.confirm").ToUpperInvariant(),
            MinWidth = 190,
            MinHeight = 46,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#A62035")),
            BorderBrush = new SolidColorBrush(Color.Parse("#FF7082")),
            Foreground = Brushes.White
        };
        ConfirmButton.Classes.Add("launcher-danger");
        AutomationProperties.SetName(ConfirmButton, texts.Resolve("customization.reset.accessibility"));
        // Passing true to Close makes confirmation the dialog result, while Cancel passes false.
        ConfirmButton.Click += (_, _) => Close(true);
        CancelButton = new Button
        {
            Content = texts.Resolve("customization.reset.cancel").ToUpperInvariant(),
            MinWidth = 120,
            MinHeight = 46,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        CancelButton.Classes.Add("launcher-secondary");
        CancelButton.Click += (_, _) => Close(false);
        // Cancel comes before Confirm in the button array, which sets the order handed to the base
        // layout helper.
        Content = DialogContent(
            new Control[] { HeadingBlock, BodyBlock, FileList, BackupBlock },
            new Button[] { CancelButton, ConfirmButton });
    }

    public TextBlock HeadingBlock { get; }
    public TextBlock BodyBlock { get; }
    public TextBox FileList { get; }
    public TextBlock BackupBlock { get; }
    public Button ConfirmButton { get; }
    public Button CancelButton { get; }
}
