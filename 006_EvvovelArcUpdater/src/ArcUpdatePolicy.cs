/*
 * Maps paths to update policy through an ordered rule list: the first rule whose glob matches
 * decides both the mode and the managed state, and a default applies when none matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvovel.Arc.Updater;

public sealed class ArcUpdatePolicy
{
    public ArcUpdatePolicy(
        ArcUpdatePolicyMode defaultMode,
        IReadOnlyList<ArcUpdateRule>? rules = null)
    {
        DefaultMode = defaultMode;
        // A null rule list leaves every path on DefaultMode and managed.
        Rules = rules ?? Array.Empty<ArcUpdateRule>();
    }

    public ArcUpdatePolicyMode DefaultMode { get; }
    public IReadOnlyList<ArcUpdateRule> Rules { get; }

    public ArcUpdatePolicyMode ModeFor(string path)
    {
        foreach (var rule in Rules)
        {
            if (ArcGlob.IsMatch(path, rule.Pattern))
                return rule.Mode;
        }
        return DefaultMode;
    }

    public bool IsManaged(string path)
    {
        foreach (var rule in Rules)
        {
            if (ArcGlob.IsMatch(path, rule.Pattern))
                return rule.Managed;
        }
        // Paths that no rule matches count as managed.
        return true;
    }

    public bool IsUnmanagedDirectory(string path)
    {
        // Trailing slashes collapse to exactly one, so a directory given with or without a
        // trailing slash gets the same prefix test.
        var directory = ArcUpdatePaths.NormalizeRelative(path, false).TrimEnd('/') + "/";
        return Rules.Where(rule => !rule.Managed && rule.Pattern.EndsWith("/**", StringComparison.Ordinal))
            .Select(rule => ArcGlob.FixedSubtreePrefix(rule.Pattern, "managed=false"))
            .Any(prefix => directory.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<string> FreezePrefixes()
        => Rules.Where(rule => rule.Mode == ArcUpdatePolicyMode.FreezeSubtreeOnAnyModification)
            .Select(rule => ArcGlob.FreezePrefix(rule.Pattern))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
