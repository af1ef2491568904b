namespace Updater.AvaloniaHost.Tests;

/// <summary>
/// A private copy of samples/local in a temporary folder: the install folders must lie outside the
/// test's own output folder, and the tests rewrite the layout.
/// </summary>
public sealed class LocalSample : IDisposable
{
    public LocalSample()
    {
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "Security.slnx"))) repository = repository.Parent!;
        var source = Path.Combine(repository.FullName, "samples", "local");
        Root = Directory.CreateTempSubdirectory("updater-local-").FullName;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Root, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "arc_updater_runtime.json");
    public string LayoutPath => Path.Combine(Root, "slot_layout.json");

    public void Dispose() => Directory.Delete(Root, true);
}
