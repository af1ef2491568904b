/*
 * Shows a confirmation dialog for removing one managed playtesting app, then runs the removal off
 * the UI thread and switches the dialog to a result or an error state. The constructor builds the
 * text blocks and two buttons from catalog keys and passes them to DialogContent; Confirm starts
 * UninstallAsync and Cancel closes the window. UninstallAsync uses a running flag and disabled
 * buttons to stop a second removal starting while one is in flight. A small Grid extension sets a
 * control's row and returns the same control for chaining.
 */
namespace Evvovel.Arc.Updater.AvaloniaHost;

using System.Runtime.InteropServices;
using Evvovel.Arc.Updater.Playtesting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

public sealed class PlaytestingUninstallWindow : UpdaterWindowBase
{
    private readonly PlaytestingManagedAppManager manager;
    private readonly PlaytestingManagedAppRecord app;
    private readonly UpdaterTextCatalog texts;
    /// <summary>
    /// Set while an uninstall is in flight; UninstallAsync checks it to ignore re-entry and clears
    /// it in its finally block.
    /// </summary>
    private bool running;

    public PlaytestingUninstallWindow(
        PlaytestingManagedAppManager manager,
        PlaytestingManagedAppRecord app,
        UpdaterTextCatalog texts)
    {
        this.manager = manager;
        this.app = app;
        this.texts = texts;
        // Catalog keys are resolved with the app's display name or install directory as arguments,
        // so each label names the app being removed.
        Title = texts.Resolve("uninstall.window_title", app.DisplayName);
        Width = 720;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        HeadingBlock = new TextBlock
        {
            Text = texts.Resolve("uninstall.heading", app.DisplayName),
            FontSize = 26.0,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        BodyBlock = new TextBlock
        {
            Text = texts.Resolve("uninstall.body"),
            FontSize = 15.0,
            LineHeight = 23.0,
            TextWrapping = TextWrapping.Wrap,
        };
        LocationBlock = new TextBlock
        {
            Text = texts.Resolve("uninstall.location", app.InstallDirectory),
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 13.0,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#9CAFC8")),
        };
        StatusBlock = new TextBlock
        {
            Text = "",
            MinHeight = 48.0,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#D8E6F7")),
        };
        ConfirmButton = new Button
        {
            Content = texts.Resolve("uninstall.action").ToUpperInvariant(),
            MinWidth = 150.0,
            MinHeight = 42.0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#A62035")),
            BorderBrush = new SolidColorBrush(Color.Parse("#FF7082")),
            Foreground = Brushes.White,
        };
        ConfirmButton.Classes.Add("launcher-danger");
        // UninstallAsync catches every exception itself, so awaiting it inside this async handler
        // does not throw back into the click event.
        ConfirmButton.Click += async (_, _) => await UninstallAsync();
        CancelButton = new Button
        {
            Content = texts.Resolve("uninstall.cancel").ToUpperInvariant(),
            MinWidth = 120.0,
            MinHeight = 42.0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        CancelButton.Classes.Add("launcher-secondary");
        // This button is disabled for the duration of a run, so it cannot close the window
        // mid-uninstall.
        CancelButton.Click += (_, _) => Close();

        Content = DialogContent(
            new[] { HeadingBlock, BodyBlock, LocationBlock, StatusBlock },
            CancelButton,
            ConfirmButton);
    }

    public TextBlock HeadingBlock { get; }
    public TextBlock BodyBlock { get; }
    public TextBlock LocationBlock { get; }
    public TextBlock StatusBlock { get; }
    public Button ConfirmButton { get; }
    public Button CancelButton { get; }

    public async Task UninstallAsync(CancellationToken cancellationToken = default)
    {
        // A second call, for example from a double click, returns at once instead of starting
        // another removal.
        if (running)
        {
            return;
        }

        running = true;
        ConfirmButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        // Resets the status colour in case an earlier failed attempt left the error colour in
        // place.
        StatusBlock.Foreground = new SolidColorBrush(Color.Parse("#D8E6F7"));
        StatusBlock.Text = texts.Resolve("uninstall.running");
        try
        {
            // Task.Run moves the manager call off the UI thread, and the await resumes on the UI
            // context so the control updates below are made there; the token goes to both calls,
            // so a token cancelled before the task starts skips the uninstall.
            var result = await Task.Run(
                () => manager.UninstallAsync(app.SlotId, cancellationToken),
                cancellationToken);
            HeadingBlock.Text = texts.Resolve("uninstall.success_title", app.DisplayName);
            // Both messages include the removed file count; when the install directory still
            // exists, the preserved variant also shows its path.
            BodyBlock.Text = result.InstallDirectoryRemains
                ? texts.Resolve("uninstall.success_preserved", result.RemovedFiles, app.InstallDirectory)
                : texts.Resolve("uninstall.success_clean", result.RemovedFiles);
            StatusBlock.Text = "";
            // Hiding Confirm stops a finished uninstall being triggered again, leaving the
            // relabelled Cancel button as the way out.
            ConfirmButton.IsVisible = false;
            CancelButton.Content = texts.Resolve("action.close").ToUpperInvariant();
            CancelButton.IsEnabled = true;
        }
        catch (Exception)
        {
            // Any failure, including cancellation, lands here; heading and body keep their
            // confirmation text and both buttons are re-enabled so the user can retry or leave.
            StatusBlock.Foreground = new SolidColorBrush(Color.Parse("#FF9AAA"));
            StatusBlock.Text = texts.Resolve("uninstall.error");
            ConfirmButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
        finally
        {
            // Cleared on both success and failure, so a later call is accepted again.
            running = false;
        }
    }
}

internal static class UninstallGridExtensions
{
    /// <summary>
    /// Sets the attached Grid.Row value and returns the control unchanged, so it can be used inline
    /// inside an initializer or an array.
    /// </summary>
    public static T WithGridRow<T>(this T control, int row)
        where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }
}
