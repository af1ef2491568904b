namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// A private copy of samples/local in a temporary folder: the install folders must lie outside the
/// test's own output folder, and the tests rewrite the layout.
/// </summary>
public sealed class LocalSample : IDisposable
{
    public LocalSample()
    {
        Root = Directory.CreateTempSubdirectory("updater-local-").FullName;
        LauncherStandIn.CopyFolder(LauncherStandIn.FindSample("local"), Root);
    }

    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "arc_updater_runtime.json");
    public string LayoutPath => Path.Combine(Root, "slot_layout.json");

    public void Dispose() => Directory.Delete(Root, true);
}
