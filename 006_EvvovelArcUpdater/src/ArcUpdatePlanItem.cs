/*
 * One planned update action for a path, with its policy mode, reason and hashes.
 */
namespace Evvovel.Arc.Updater;

public sealed record ArcUpdatePlanItem(
    string Path,
    ArcUpdateAction Action,
    ArcUpdatePolicyMode Policy,
    string Reason,
    ArcUpdateFile? TargetFile,
    string? CurrentSha256,
    string? BaselineSha256);
