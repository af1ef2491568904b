namespace Evvovel.Arc.Updater.AvaloniaHost;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>
/// Common base of every updater window: the dark launcher look, the button classes the windows
/// add (launcher-primary, launcher-secondary, launcher-danger) and the dialog layout helpers.
/// Not abstract, because the startup error window is built from it directly.
/// </summary>
public class UpdaterWindowBase : Window
{
    private static readonly Color Accent = Color.Parse("#41CCFF");
    private static readonly Color Raised = Color.Parse("#14263A");
    private static readonly Color Edge = Color.Parse("#29465F");
    private static readonly Color Text = Color.Parse("#F3F8FC");
    private static readonly Color Danger = Color.Parse("#A62035");
    private static readonly Color DangerEdge = Color.Parse("#FF7082");

    public UpdaterWindowBase()
    {
        Background = new SolidColorBrush(Color.Parse("#07121D"));
        MinWidth = 420;
        MinHeight = 260;
        // The windows are built in code, so the classes they add get their looks from styles
        // written here rather than from a XAML resource dictionary.
        Styles.Add(ButtonStyle("launcher-primary", Accent, Accent, Color.Parse("#031018")));
        Styles.Add(ButtonStyle("launcher-secondary", Raised, Edge, Text));
        Styles.Add(ButtonStyle("launcher-danger", Danger, DangerEdge, Colors.White));
    }

    /// <summary>
    /// Wraps content in a vertical scroller so long texts and small windows never cut controls off;
    /// horizontal scrolling is off so wrapping text keeps the window's width.
    /// </summary>
    public static Control ScrollContent(Control content) => new ScrollViewer
    {
        Content = content,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// <summary>
    /// Lays out a dialog: the body stacked in a scroller, the buttons in one right-aligned row
    /// below it that always stays visible.
    /// </summary>
    protected static Control DialogContent(IReadOnlyList<Control> body, params Button[] buttons)
    {
        var stack = new StackPanel { Spacing = 14 };
        foreach (var control in body)
        {
            stack.Children.Add(control);
        }
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        foreach (var button in buttons)
        {
            row.Children.Add(button);
        }
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        layout.Children.Add(ScrollContent(stack));
        Grid.SetRow(row, 1);
        layout.Children.Add(row);
        return new Border { Padding = new Thickness(24), Child = layout };
    }

    /// <summary>
    /// Prepares a window to open as a modal dialog over its owner: centred on it, out of the task
    /// bar, and in the owner's theme.
    /// </summary>
    public static void ConfigureDialog(Window dialog, Window owner)
    {
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.ShowInTaskbar = false;
        dialog.RequestedThemeVariant = owner.ActualThemeVariant;
        dialog.Icon ??= owner.Icon;
    }

    private static Style ButtonStyle(string className, Color background, Color border, Color foreground)
    {
        var style = new Style(selector => selector.OfType<Button>().Class(className))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(background)),
                new Setter(TemplatedControl.BorderBrushProperty, new SolidColorBrush(border)),
                new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(foreground)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            },
        };
        // Fluent paints hover and press on the template's presenter; without these the buttons
        // would flash the theme's grey over the launcher colours.
        style.Children.Add(new Style(selector => selector.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(background, 0.82)),
                new Setter(ContentPresenter.BorderBrushProperty, new SolidColorBrush(border)),
                new Setter(ContentPresenter.ForegroundProperty, new SolidColorBrush(foreground)),
            },
        });
        style.Children.Add(new Style(selector => selector.Nesting().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(background, 0.64)) },
        });
        style.Children.Add(new Style(selector => selector.Nesting().Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.OpacityProperty, 0.45) },
        });
        return style;
    }
}
