/*
 * Holds the settings for an activation flow and checks them in one pass before use. Validate
 * throws an ArgumentException carrying an error code for the first failed group, in this order:
 * scope, versions, machine binding and identifiers. A timeout outside its range throws
 * ArgumentOutOfRangeException instead. Product version and platform are checked by calling
 * ArcVersionRange and ArcPlatform and treating their exceptions as invalid.
 */
using System.Text.RegularExpressions;

namespace Evvovel.Arc.Activation;

public sealed record ArcActivationFlowOptions(
    string Product,
    string Channel,
    string ProductVersion,
    string Platform,
    string ClientVersion,
    ArcMachineBinding MachineBinding,
    IReadOnlyCollection<string> RequiredAnyIdentifiers,
    bool RequireMachineBinding = true,
    TimeSpan? RequestTimeout = null)
{
    /// <summary>
    /// A null RequestTimeout becomes 15 seconds, which is inside the range that Validate checks.
    /// </summary>
    public TimeSpan EffectiveRequestTimeout => RequestTimeout ?? TimeSpan.FromSeconds(15);

    public void Validate()
    {
        if (!CanonicalLowerToken(Product, 64) || !CanonicalLowerToken(Channel, 64))
            throw new ArgumentException("ARC_ERR_ACTIVATION_FLOW_SCOPE_INVALID");
        if (!ValidProductVersion(ProductVersion) || !ValidPlatform(Platform) || string.IsNullOrEmpty(ClientVersion) ||
            !Regex.IsMatch(ClientVersion, "^[A-Za-z0-9][A-Za-z0-9._/+:-]{0,79}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("ARC_ERR_ACTIVATION_FLOW_VERSION_INVALID");
        if (RequireMachineBinding && MachineBinding.IsEmpty)
            throw new ArgumentException("ARC_ERR_ACTIVATION_FLOW_MACHINE_BINDING_REQUIRED");
        if (EffectiveRequestTimeout < TimeSpan.FromSeconds(1) || EffectiveRequestTimeout > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(RequestTimeout), "ARC activation timeout must be between 1 and 120 seconds.");
        // Each identifier must be 1 to 80 upper-case token characters, with no ordinal duplicates.
        // A null element is tested as an empty string and fails, while an empty collection passes.
        if (RequiredAnyIdentifiers is null || RequiredAnyIdentifiers.Any(static value =>
                !Regex.IsMatch(value ?? "", "^[A-Z0-9._-]{1,80}$", RegexOptions.CultureInvariant)) ||
            RequiredAnyIdentifiers.Distinct(StringComparer.Ordinal).Count() != RequiredAnyIdentifiers.Count)
            throw new ArgumentException("ARC_ERR_ACTIVATION_FLOW_IDENTIFIER_INVALID");
    }

    /// <summary>
    /// For example, "arc-pro" passes, while "Arc" and " arc" fail.
    /// </summary>
    private static bool CanonicalLowerToken(string value, int maxLength) =>
        value is { Length: > 0 } && value.Length <= maxLength && string.Equals(value, value.Trim().ToLowerInvariant(), StringComparison.Ordinal) &&
        Regex.IsMatch(value, "^[a-z0-9][a-z0-9._-]*$", RegexOptions.CultureInvariant);

    private static bool ValidPlatform(string value)
    {
        if (value is null) return false;
        // Other exception types are not caught and escape from Validate.
        try { ArcPlatform.Resolve(value); return true; } catch (Exception ex) when (ex is ArgumentException or PlatformNotSupportedException) { return false; }
    }

    private static bool ValidProductVersion(string? value) =>
        value is { Length: >= 1 and <= 80 } && string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        TryCompareProductVersion(value);

    private static bool TryCompareProductVersion(string value)
    {
        // Comparing the value with itself serves only to parse it.
        try { return ArcVersionRange.Compare(value, value) == 0; } catch (FormatException) { return false; }
    }
}
