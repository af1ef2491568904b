/*
 * Parses and compares dotted product versions. `Clean` trims, lowercases, caps the length and
 * validates each segment as digits followed by optional lowercase letters. `Compare` pads the
 * shorter version with `"0"` segments, then compares each segment by its number and then by its
 * suffix. `Allows` applies optional inclusive bounds, treating an empty bound as absent.
 */
namespace Evvovel.Arc;

/// <summary>Cross-SDK compatible ARC product-version comparator.</summary>
public static class ArcVersionRange
{
    /// <summary>Canonicalizes and validates a public product version string.</summary>
    public static string Clean(string? version)
    {
        // Null and whitespace-only input become `""`, which `Allows` treats as "no version" or "no
        // bound".
        var cleaned = (version ?? "").Trim().ToLowerInvariant();
        if (cleaned.Length == 0) return "";
        // The 80-character limit applies after trimming.
        if (cleaned.Length > 80) throw new FormatException("ARC version is too long.");
        foreach (var segment in cleaned.Split('.'))
        {
            if (segment.Length == 0) throw new FormatException("ARC version segment is empty.");
            // Called only to validate; the parsed parts are discarded and the lowercased string is
            // returned.
            ParseSegment(segment);
        }
        return cleaned;
    }

    /// <summary>Compares dotted versions with numeric ordering and letter prerelease suffixes.</summary>
    public static int Compare(string left, string right)
    {
        var a = Clean(left).Split('.');
        var b = Clean(right).Split('.');
        var count = Math.Max(a.Length, b.Length);
        for (var index = 0; index < count; index++)
        {
            // Missing segments count as `"0"`, so `"1.2"` equals `"1.2.0"`, while `"1.2"` vs
            // `"1.2.1"` compares 0 with 1 and returns negative. Only the sign of the result is
            // meaningful.
            var result = CompareSegment(index < a.Length ? a[index] : "0", index < b.Length ? b[index] : "0");
            if (result != 0) return result;
        }
        return 0;
    }

    /// <summary>True when version is within optional inclusive min/max bounds.</summary>
    public static bool Allows(string version, string? min, string? max)
    {
        var cleaned = Clean(version);
        var cleanedMin = Clean(min);
        var cleanedMax = Clean(max);
        // An empty version passes only when both bounds are empty as well.
        if (cleaned.Length == 0) return cleanedMin.Length == 0 && cleanedMax.Length == 0;
        if (cleanedMin.Length > 0 && Compare(cleaned, cleanedMin) < 0) return false;
        if (cleanedMax.Length > 0 && Compare(cleaned, cleanedMax) > 0) return false;
        return true;
    }

    private static int CompareSegment(string left, string right)
    {
        var (leftNumber, leftSuffix) = ParseSegment(left);
        var (rightNumber, rightSuffix) = ParseSegment(right);
        var number = CompareNumberString(leftNumber, rightNumber);
        if (number != 0) return number;
        // The suffix is compared only when the numbers are equal. `"1a"` vs `"1"` compares `"a"`
        // with `""`, so `"1a"` sorts after `"1"`, and `"1a"` sorts before `"1b"`.
        return string.CompareOrdinal(leftSuffix, rightSuffix);
    }

    private static (string Number, string Suffix) ParseSegment(string segment)
    {
        var number = new System.Text.StringBuilder();
        var suffix = new System.Text.StringBuilder();
        var suffixStarted = false;
        foreach (var ch in segment)
        {
            // Once a letter appears, a later digit throws, so `"1a2"` is rejected. Uppercase
            // letters never reach here, because `Clean` lowercases first.
            if (char.IsDigit(ch) && !suffixStarted) number.Append(ch);
            else if (ch is >= 'a' and <= 'z') { suffixStarted = true; suffix.Append(ch); }
            else throw new FormatException("ARC version segment must be a number with an optional letter suffix.");
        }
        // A segment with no leading digits, such as `"a"`, has an empty number and is rejected.
        if (number.Length == 0) throw new FormatException("ARC version segment must start with a number.");
        return (number.ToString(), suffix.ToString());
    }

    private static int CompareNumberString(string left, string right)
    {
        // Numbers are compared as strings, so segments of any length work without integer
        // overflow.
        left = left.TrimStart('0');
        right = right.TrimStart('0');
        left = left.Length == 0 ? "0" : left;
        right = right.Length == 0 ? "0" : right;
        // After leading zeros are stripped, the longer digit string is the larger number: `"010"`
        // becomes `"10"`, which beats `"9"` on length. Equal lengths fall through to an ordinal
        // digit-by-digit comparison.
        if (left.Length != right.Length) return left.Length.CompareTo(right.Length);
        return string.CompareOrdinal(left, right);
    }
}
