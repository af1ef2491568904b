namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>
/// A downloaded, verified and unpacked newer version of the updater. The archive is kept beside
/// the payload because every later check (activation, hand-off at start) verifies the unpacked
/// tree against it again.
/// </summary>
public sealed record PlaytestingSelfUpdateCandidate(
    PlaytestingSelfUpdateRelease Release,
    string ArchivePath,
    string PayloadRoot,
    string ExecutablePath);

/// <summary>
/// Checking comes first (value 0), so a default progress reads as "looking for a release".
/// </summary>
public enum PlaytestingSelfUpdateProgressKind
{
    Checking,
    Downloading,
    Verifying
}

/// <summary>
/// TotalBytes is the release's announced size; zero or less while it is not known.
/// </summary>
public sealed record PlaytestingSelfUpdateProgress(
    PlaytestingSelfUpdateProgressKind Kind,
    long CompletedBytes = 0,
    long TotalBytes = 0);
