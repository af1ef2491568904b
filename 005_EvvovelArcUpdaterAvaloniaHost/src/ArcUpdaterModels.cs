using Evvovel.Arc.Updater;

namespace Evvovel.Arc.Updater.AvaloniaHost;

/// <summary>One planned update step: the path, the action taken on it, and the reason.</summary>
public sealed record ArcUpdaterPlanLine(string Path, ArcUpdateAction Action, string Reason);

/// <summary>How machine-local customization for a path is expected to be reconciled during install.</summary>
public sealed record ArcUpdaterCustomizationLine(string Path, ArcUpdateCustomizationKind Kind, ArcUpdatePolicyMode Policy);

/// <summary>What the updater knows about the signed-in account.</summary>
public sealed record ArcUpdaterAccountSnapshot(string AuthType, string DisplayName, string Username);

/// <summary>Authenticated feedback state for the build currently shown in the updater.</summary>
public sealed record ArcUpdaterBuildFeedback(long ArtifactId, string Version, int Rating, string Comment, DateTimeOffset? UpdatedAt)
{
    /// <summary>Server-provided public rating summary for this build.</summary>
    public ArcUpdaterRatingSummary? Summary { get; init; }
}

/// <summary>Aggregate public rating state for one build.</summary>
public sealed record ArcUpdaterRatingSummary(int Count, double Average, IReadOnlyList<int> Distribution);

/// <summary>Feedback state for one build together with its public rating summary.</summary>
public sealed record ArcUpdaterFeedbackOverview(ArcUpdaterBuildFeedback Feedback, ArcUpdaterRatingSummary Summary);

/// <summary>Selectable version entry shown by the updater's version picker.</summary>
public sealed record ArcUpdaterVersionChoice(long ArtifactId, string Version, long Build, bool IsCurrent, bool IsArchived, DateTimeOffset PublishedAt)
{
    /// <summary>Picker label, with date expected to be displayed as DD.MM.YYYY.</summary>
    public string DisplayLabel => IsCurrent ? Version : $"{Version} · {PublishedAt.LocalDateTime:dd.MM.yyyy}";

    /// <summary>
    /// The picker control shows each item through ToString, so this returns DisplayLabel. The
    /// current build shows only its version, and every other build appends its publish date.
    /// PublishedAt is converted to the machine's local time zone before formatting, so a build
    /// published late in the UTC day can show the next calendar date. For example, 23:30 UTC
    /// becomes the following day's date at UTC+2.
    /// </summary>
    public override string ToString() => DisplayLabel;
}
