/*
 * Carries an update between planning and applying it. The plan record derives its conflict and
 * download figures from its items. The state class is the persisted JSON record of an installed
 * slot, and its defaults double as the empty state. ArcUpdatePaths checks manifest-relative paths
 * for portability and against the updater's own reserved names. It maps them under an install
 * root, refusing escapes and symlinked or reparse-point components, and detects paths that differ
 * only in case.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Evvovel.Arc.Updater;

public sealed record ArcUpdatePlan(
	ArcUpdateManifest Manifest,
	ArcUpdateState PreviousState,
	string InstallDirectory,
	string StatePath,
	string EntryPointPath,
	IReadOnlyList<ArcUpdatePlanItem> Items)
{
	public IReadOnlyList<ArcUpdateCustomization> Customizations { get; init; } = [];
	/// <summary>
	/// Case-only renames of installed files and folders to the manifest's spelling, parents before
	/// children; the engine applies them before it writes any file.
	/// </summary>
	public IReadOnlyList<ArcUpdatePathRename> PathRenames { get; init; } = [];
	/// <summary>
	/// A frozen subtree counts as a conflict like a modified file, whether or not an earlier build
	/// is recorded.
	/// </summary>
	public bool HasConflicts => Items.Any(item => item.Action is ArcUpdateAction.PreserveModified or ArcUpdateAction.FreezeSubtree);
	/// <summary>
	/// Conflicts block only when the previous build is zero or negative, as in the state from
	/// ArcUpdateState.Empty(). With a recorded build above zero, the same conflicts leave this
	/// false.
	/// </summary>
	public bool HasBlockingConflicts => PreviousState.Build <= 0 && HasConflicts;
	public bool HasPreservedCustomizations => Customizations.Count > 0;
	/// <summary>
	/// Only Install and Update items transfer data, and an item with no TargetFile adds 0. For
	/// example, an Install of 100 bytes, an Update of 50 and a delete give 150.
	/// </summary>
	public long DownloadBytes => Items.Where(item => item.Action is ArcUpdateAction.Install or ArcUpdateAction.Update).Sum(item => item.TargetFile?.Size ?? 0);
}

public sealed record ArcUpdateResult(
	string Version,
	int Build,
	string Status,
	bool LaunchReady,
	string EntryPointPath,
	string? BackupDirectory,
	int Installed,
	int Updated,
	int Deleted,
	int Preserved,
	int Frozen);

/// <summary>
/// The default values (status "empty", build 0, working directory ".") are exactly what Empty()
/// returns.
/// </summary>
public sealed class ArcUpdateState
{
	[JsonPropertyName("schema")]
	public string Schema { get; init; } = "evvovel.arc.update-state/2";
	[JsonPropertyName("product")]
	public string Product { get; init; } = "";
	[JsonPropertyName("channel")]
	public string Channel { get; init; } = "";
	[JsonPropertyName("platform")]
	public string Platform { get; init; } = "";
	[JsonPropertyName("slot")]
	public string Slot { get; init; } = "";
	[JsonPropertyName("release_track")]
	public string ReleaseTrack { get; init; } = "";
	[JsonPropertyName("version")]
	public string Version { get; init; } = "";
	[JsonPropertyName("build")]
	public int Build { get; init; }
	[JsonPropertyName("security_floor")]
	public int SecurityFloor { get; init; }
	[JsonPropertyName("entry_point")]
	public string EntryPoint { get; init; } = "";
	[JsonPropertyName("working_directory")]
	public string WorkingDirectory { get; init; } = ".";
	/// <summary>
	/// Not written to JSON, so after deserialization it keeps its default of true whatever the file
	/// contains.
	/// </summary>
	[JsonIgnore]
	public bool HasWorkingDirectory { get; init; } = true;
	[JsonPropertyName("verified_at")]
	public string? VerifiedAt { get; init; }
	[JsonPropertyName("status")]
	public string Status { get; init; } = "empty";
	/// <summary>
	/// When constructed in code, keys compare case-insensitively, so "Bin/App.exe" and
	/// "bin/app.exe" address one baseline entry.
	/// </summary>
	[JsonPropertyName("baseline_sha256")]
	public Dictionary<string, string> BaselineSha256 { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	public static ArcUpdateState Empty() => new();
}

public interface IArcUpdateObserver
{
	/// <summary>
	/// The default body lets implementers skip download progress, and ArcNullUpdateObserver relies
	/// on that.
	/// </summary>
	ValueTask DownloadingAsync(long downloadedBytes, long totalBytes, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
	ValueTask StagingAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default);
	ValueTask BeforeApplyAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default);
}

public sealed class ArcNullUpdateObserver : IArcUpdateObserver
{
	/// <summary>
	/// The private constructor makes this shared instance the only one.
	/// </summary>
	public static ArcNullUpdateObserver Instance { get; } = new();
	private ArcNullUpdateObserver() { }

	public ValueTask StagingAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default)
		=> ValueTask.CompletedTask;

	public ValueTask BeforeApplyAsync(ArcUpdatePlanItem item, int index, int total, CancellationToken cancellationToken = default)
		=> ValueTask.CompletedTask;
}

public static class ArcUpdatePaths
{
	/// <summary>
	/// Matched case-insensitively, either as the whole path or as a prefix followed by '/'.
	/// </summary>
	private static readonly string[] ReservedRoots = [".arc-staging", ".arc-backup"];

	/// <summary>
	/// Paths that differ only in case name one file on Windows and macOS, so they collide on every
	/// platform; NormalizeRelative already folds Unicode spellings to NFC.
	/// </summary>
	public static readonly StringComparer CollisionComparer = StringComparer.OrdinalIgnoreCase;

	/// <summary>
	/// Records the spelling of the path and of each folder above it in spellings (which compares
	/// with CollisionComparer). The same spelling again is fine; another spelling throws errorCode.
	/// </summary>
	public static void RegisterPathSpelling(Dictionary<string, string> spellings, string path, string errorCode)
	{
		// Every prefix is registered, so folder spellings are checked too. "Bin/App.exe" records
		// "Bin" and then "Bin/App.exe". A later "bin/x.dll" finds the key "bin" holding "Bin" and
		// throws, because the two differ ordinally.
		string[] segments = path.Split('/');
		for (int count = 1; count <= segments.Length; count++)
		{
			string spelling = string.Join('/', segments.Take(count));
			if (!spellings.TryAdd(spelling, spelling) && !string.Equals(spellings[spelling], spelling, StringComparison.Ordinal))
				throw new ArcUpdateException(errorCode, $"Kollidierende Schreibweisen: {spellings[spelling]} und {spelling}");
		}
	}

	public static string NormalizeRelative(string value, bool allowCurrentDirectory = false)
	{
		// A null value becomes "", backslashes become '/', and NFC folds composed and decomposed
		// forms into one spelling.
		string path = (value ?? "").Trim().Replace('\\', '/').Normalize(NormalizationForm.FormC);
		// Only callers that opt in, such as for a working directory, may name the root itself;
		// elsewhere "" and "." are rejected.
		if (allowCurrentDirectory && (path == "" || path == ".")) return ".";
		// The drive-letter regex catches "C:..." on non-Windows systems, where Path.IsPathRooted
		// does not treat it as rooted.
		if (path.Length == 0 || path.StartsWith('/') || Path.IsPathRooted(path) || System.Text.RegularExpressions.Regex.IsMatch(path, "^[A-Za-z]:"))
			throw new ArcUpdateException("ARC_ERR_INVALID_PATH", $"Ungültiger relativer Pfad: {value}");
		string[] segments = path.Split('/');
		// Empty segments reject "a//b" and a trailing '/', and ".." segments keep the path from
		// climbing out of the root.
		if (segments.Any(segment => segment.Length == 0 || segment == "." || segment == ".." || segment.Contains('\0')))
			throw new ArcUpdateException("ARC_ERR_INVALID_PATH", $"Ungültiger relativer Pfad: {value}");
		foreach (string segment in segments)
		{
			// Windows drops trailing spaces and dots from names, so "dir." would alias "dir".
			if (!string.Equals(segment, segment.TrimEnd(' ', '.'), StringComparison.Ordinal))
				throw new ArcUpdateException("ARC_ERR_INVALID_PATH", $"Windows-inkompatibler Pfad: {value}");
			if (segment.Any(character => character < 32 || "<>:\"|?*".Contains(character)) || IsReservedWindowsName(segment))
				throw new ArcUpdateException("ARC_ERR_INVALID_PATH", $"Nicht portabler oder reservierter Dateiname: {value}");
		}
		// Der Updater besitzt diese Ebenen selbst. Ein Manifest darf sie weder überschreiben noch löschen.
		if (path.Equals(".arc-state.json", StringComparison.OrdinalIgnoreCase)
			|| ReservedRoots.Any(root => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)))
			throw new ArcUpdateException("ARC_ERR_RESERVED_PATH", $"Der Pfad ist für den Updater reserviert: {value}");
		// The segments are unchanged, so this is the cleaned path with '/' separators.
		return string.Join('/', segments);
	}

	public static string Resolve(string root, string relativePath)
	{
		string normalized = NormalizeRelative(relativePath);
		// Trimming separators first makes the prefix test below add exactly one separator. That
		// way a sibling such as "/slot2" does not pass as being inside "/slot".
		string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string candidate = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
		// Case is ignored only on Windows.
		if (!candidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, PathComparison()))
			throw new ArcUpdateException("ARC_ERR_PATH_ESCAPE", $"Pfad verlässt den Installationsslot: {relativePath}");
		// The lexical check cannot see links, so each existing component is also checked on disk.
		EnsureNoReparsePoint(fullRoot, candidate);
		return candidate;
	}

	/// <summary>
	/// Walks from the root down to the candidate, checking the root and every intermediate
	/// component. Components that do not exist yet are skipped, so a path about to be created
	/// passes as long as its existing parents are plain.
	/// </summary>
	public static void EnsureNoReparsePoint(string root, string candidate)
	{
		string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string current = fullRoot;
		if (Exists(current) && IsReparsePoint(current))
			throw new ArcUpdateException("ARC_ERR_REPARSE_POINT", $"Der Installationsordner ist ein Symlink oder Reparse Point: {fullRoot}");
		foreach (string segment in Path.GetRelativePath(fullRoot, candidate).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
		{
			if (segment is "" or ".") continue;
			current = Path.Combine(current, segment);
			if (Exists(current) && IsReparsePoint(current))
				throw new ArcUpdateException("ARC_ERR_REPARSE_POINT", $"Symlink-/Reparse-Pfade werden nicht automatisch aktualisiert: {current}");
		}
	}

	/// <summary>
	/// Walks upward from the path itself to the filesystem root and rejects any existing component
	/// that is a link. It stops when GetDirectoryName returns null or empty at the root.
	/// </summary>
	public static void EnsureNoReparsePointAncestors(string path)
	{
		string current = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		while (!string.IsNullOrWhiteSpace(current))
		{
			if (Exists(current) && IsReparsePoint(current))
				throw new ArcUpdateException("ARC_ERR_REPARSE_POINT", $"Symlink-/Reparse-Pfade werden nicht automatisch verwendet: {current}");
			string? parent = Path.GetDirectoryName(current);
			if (string.IsNullOrWhiteSpace(parent) || parent.Equals(current, PathComparison())) break;
			current = parent;
		}
	}

	public static StringComparison PathComparison() => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
	/// <summary>
	/// True for the same folder as well as anything under it. Trailing separators are trimmed so
	/// "C:\a\" equals "C:\a".
	/// </summary>
	public static bool IsSameOrNested(string parent, string candidate)
	{
		string fullParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		string fullCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		return fullCandidate.Equals(fullParent, PathComparison()) || fullCandidate.StartsWith(fullParent + Path.DirectorySeparatorChar, PathComparison());
	}

	private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
	/// <summary>
	/// GetAttributes throws for a missing path, so every caller checks Exists first.
	/// </summary>
	private static bool IsReparsePoint(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

	private static bool IsReservedWindowsName(string segment)
	{
		// Only the part before the first dot counts, so "con.txt" and "COM1.log" are reserved.
		// "COM0" is not, because the digit must be 1 to 9.
		string name = segment.Split('.', 2)[0];
		return name.Equals("CON", StringComparison.OrdinalIgnoreCase)
			|| name.Equals("PRN", StringComparison.OrdinalIgnoreCase)
			|| name.Equals("AUX", StringComparison.OrdinalIgnoreCase)
			|| name.Equals("NUL", StringComparison.OrdinalIgnoreCase)
			|| (name.Length == 4 && (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && name[3] is > '0' and <= '9');
	}
}
