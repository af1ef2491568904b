using System.Text.RegularExpressions;

namespace Evvovel.Arc.Updater;

/// <summary>
/// Kleiner, eindeutiger Manifest-Glob. <c>*</c> bleibt innerhalb eines Pfadsegments,
/// <c>**</c> kann auch Verzeichnisgrenzen überschreiten.
/// </summary>
internal static class ArcGlob
{
    public static bool IsMatch(string path, string pattern)
    {
        var normalizedPath = ArcUpdatePaths.NormalizeRelative(path);
        var normalizedPattern = NormalizePattern(pattern);
        var expression = new System.Text.StringBuilder("^");
        for (var index = 0; index < normalizedPattern.Length; index++)
        {
            var character = normalizedPattern[index];
            if (character == '*')
            {
                if (index + 1 < normalizedPattern.Length && normalizedPattern[index + 1] == '*')
                {
                    expression.Append(".*");
                    // Skips the second star, so any run of stars is read as pairs, each pair
                    // becoming .* and a leftover single star becoming [^/]*.
                    index++;
                }
                else
                {
                    expression.Append("[^/]*");
                }
            }
            else if (character == '?')
            {
                expression.Append("[^/]");
            }
            else
            {
                // Escaping every literal character keeps dots, brackets and plus signs in file
                // names from acting as regex syntax.
                expression.Append(Regex.Escape(character.ToString()));
            }
        }
        expression.Append('$');
        return Regex.IsMatch(normalizedPath, expression.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Prüft und liefert das Präfix für ein festes Subtree-Muster wie data/**.</summary>
    public static string FreezePrefix(string pattern) =>
        FixedSubtreePrefix(pattern, "freeze_subtree_on_any_modification");

    /// <summary>Prüft und liefert das Präfix für ein festes Subtree-Muster wie data/**.</summary>
    public static string FixedSubtreePrefix(string pattern, string policyName)
    {
        var normalized = NormalizePattern(pattern);
        if (!normalized.EndsWith("/**", StringComparison.Ordinal) ||
            normalized[..^3].Contains('*') ||
            normalized[..^3].Contains('?'))
        {
            throw new ArcUpdateException("ARC_ERR_UPDATE_POLICY_INVALID", policyName  + " verlangt ein festes Muster wie data/**.");
        }
        return normalized[..^2];
    }

    public static string NormalizePattern(string pattern)
    {
        var normalized = (pattern ?? "").Trim().Replace('\\', '/');
        // Rejects empty input, absolute paths and any segment stepping up through "..", after
        // trimming and turning backslashes into slashes.
        if (normalized.Length == 0 || normalized.StartsWith('/') || normalized.Contains("../", StringComparison.Ordinal) || normalized.Contains("/..", StringComparison.Ordinal))
        {
            throw new ArcUpdateException("ARC_ERR_UPDATE_POLICY_INVALID", "Ungültiges Update-Pattern: " + pattern);
        }

        return normalized;
    }
}
