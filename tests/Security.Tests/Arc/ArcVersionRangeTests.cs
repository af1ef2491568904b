using Evvovel.Arc;

namespace Security.Tests.Arc;

public sealed class ArcVersionRangeTests
{
    [Theory]
    [InlineData(" 1.0RC ", "1.0rc")]
    [InlineData(null, "")]
    public void CleanTrimsAndLowerCases(string? version, string expected) => Assert.Equal(expected, ArcVersionRange.Clean(version));

    [Theory]
    [InlineData("1..2")]
    [InlineData("1a2")]
    public void CleanRefusesNonCanonicalVersions(string version) => Assert.Throws<FormatException>(() => ArcVersionRange.Clean(version));

    /// <summary>
    /// 41 one-digit segments joined by dots make 81 characters, which is past what Clean accepts.
    /// </summary>
    [Fact]
    public void CleanRefusesOverlongVersions() => Assert.Throws<FormatException>(() => ArcVersionRange.Clean(string.Join('.', Enumerable.Repeat("1", 41))));

    /// <summary>
    /// "1.2" equals "1.2.0", so missing segments count as zero; "010" beats "9" because segments
    /// compare as numbers; a suffix sorts after the bare version.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("010", "9", 1)]
    [InlineData("1.0", "1.0a", -1)]
    public void CompareOrdersSegmentsNumericallyThenBySuffix(string left, string right, int expected)
    {
        Assert.Equal(expected, Math.Sign(ArcVersionRange.Compare(left, right)));
        // Swapping the operands must flip the sign, so the order is antisymmetric.
        Assert.Equal(-expected, Math.Sign(ArcVersionRange.Compare(right, left)));
    }

    /// <summary>
    /// Both bounds are inclusive and a null bound is open; an empty version is never allowed.
    /// </summary>
    [Theory]
    [InlineData("1.5", "1.0", "2.0", true)]
    [InlineData("0.9", "1.0", null, false)]
    [InlineData("2.0.1", null, "2.0", false)]
    [InlineData("", "1.0", null, false)]
    public void AllowsChecksInclusiveBounds(string version, string? min, string? max, bool expected)
        => Assert.Equal(expected, ArcVersionRange.Allows(version, min, max));
}
