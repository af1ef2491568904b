namespace Evvovel.Arc.Updater;

/// <summary>Represents a directory or file path move applied by an update.</summary>
/// <param name="Source">The source path.</param>
/// <param name="Target">The target path.</param>
/// <param name="IsDirectory">A value indicating whether the moved item is a directory.</param>
public sealed record ArcUpdatePathRename(string Source, string Target, bool IsDirectory);
