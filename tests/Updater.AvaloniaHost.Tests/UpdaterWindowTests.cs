/*
 * Runs the updater window in local mode against a sample configuration with two slots, main and
 * preview. The tests edit the slots' signed manifests on disk to cause different inspection
 * failures. Open builds a window over ArcLocalUpdaterCoordinator with an optional folder picker,
 * and Settle pumps UI jobs until the view model is idle with slots listed. Outcomes are read from
 * the window's controls and from the slot layout file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Evvovel.Arc.Updater;
using Evvovel.Arc.Updater.AvaloniaHost;

namespace Updater.AvaloniaHost.Tests;

/// <summary>The local mode's jobs, through UpdaterWindow over ArcLocalUpdaterCoordinator.</summary>
public sealed class UpdaterWindowTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh sample on disk, so edits to its manifests and layout stay within that
    /// test.
    /// </summary>
    private readonly LocalSample sample = new();

    public void Dispose() => sample.Dispose();

    /// <summary>
    /// The picker is injected so choosing a folder returns a fixed path without opening a dialog.
    /// </summary>
    private UpdaterWindow Open(Func<Window, Task<string?>>? folderPicker = null)
    {
        var coordinator = new ArcLocalUpdaterCoordinator(ArcUpdaterRuntimeConfiguration.Load(sample.ConfigPath));
        var window = new UpdaterWindow(new UpdaterViewModel(coordinator, new UpdaterTextCatalog("en")), true, null, null, folderPicker);
        window.Show();
        return window;
    }

    /// <summary>Lets the posted refreshes and the coordinator's file reads finish.</summary>
    private static Task Settle(UpdaterWindow window) =>
        UiJobs.RunUntil(() => !window.ViewModel.IsBusy && window.ViewModel.SlotIds.Count > 0, 400, 4);

    [AvaloniaFact]
    public async Task Lists_the_slots_and_shows_the_manifest_refusal_of_the_first()
    {
        var window = Open();
        await Settle(window);

        // Each list item's content is a StackPanel whose first child holds the slot's display
        // name.
        Assert.Equal(["Sample Game", "Sample Game Preview"], window.SlotList.Items.OfType<ListBoxItem>()
            .Select(item => ((TextBlock)((StackPanel)item.Content!).Children[0]).Text));
        Assert.Equal("main", window.ViewModel.SelectedId);
        // The shipped main manifest fails signature checking, so the first slot shows that code
        // and no main action.
        Assert.Equal("Reference: ARC_ERR_MANIFEST_SIGNATURE_INVALID", window.ErrorCodeBlock.Text);
        Assert.False(window.MainActionButton.IsVisible);
    }

    [AvaloniaFact]
    public async Task Selecting_a_slot_inspects_it()
    {
        var window = Open();
        await Settle(window);
        // The preview feed's manifest is swapped for one of another schema, so its inspection
        // fails differently from the first slot's.
        var manifest = Path.Combine(sample.Root, "feed", "preview", "manifest.signed.json");
        // The schema id is changed after the first settle, so only the later inspection of preview
        // sees the new manifest.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("evvovel.arc.manifest/1", "evvovel.arc.manifest/9"));

        window.SlotList.SelectedIndex = 1;
        await Settle(window);

        Assert.Equal("preview", window.ViewModel.SelectedId);
        Assert.Equal("status.inspection_failed.title", window.ViewModel.ErrorTitleKey);
        Assert.Equal("Reference: ARC_ERR_MANIFEST_SCHEMA_UNSUPPORTED", window.ErrorCodeBlock.Text);
        Assert.Equal(Path.Combine(sample.Root, "install", "preview"), window.InstallDirectoryBlock.Text);
    }

    [AvaloniaFact]
    public async Task Changing_the_install_folder_rewrites_the_layout()
    {
        var chosen = Path.Combine(sample.Root, "elsewhere", "main");
        var window = Open(_ => Task.FromResult<string?>(chosen));
        await Settle(window);

        window.ChooseFolderButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Settle(window);

        // The chosen folder must be written to the layout file, not only shown in the window.
        Assert.Equal(chosen, ArcSlotLayout.Load(sample.LayoutPath).RequireSlot("main").InstallDirectory);
        Assert.Equal(chosen, window.InstallDirectoryBlock.Text);
        // The sample's manifest still refuses, and that is the inspection's failure, not the folder's.
        Assert.Equal("status.inspection_failed.title", window.ViewModel.ErrorTitleKey);
    }

    [AvaloniaFact]
    public async Task Check_again_inspects_anew()
    {
        var window = Open();
        await Settle(window);
        var manifest = Path.Combine(sample.Root, "feed", "main", "manifest.signed.json");
        // Swapping the algorithm name turns the main slot's failure from signature to schema, so
        // the new code proves the refresh read the manifest again.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"Ed25519\"", "\"RS256\""));

        window.RefreshButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Settle(window);

        Assert.Equal("Reference: ARC_ERR_MANIFEST_SCHEMA_UNSUPPORTED", window.ErrorCodeBlock.Text);
    }
}
