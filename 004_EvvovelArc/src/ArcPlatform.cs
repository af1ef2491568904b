using System.Runtime.InteropServices;

namespace Evvovel.Arc;

/// <summary>
/// Canonical ARC platform tokens, the same five that the desktop updater ships builds for.
/// </summary>
public static class ArcPlatform
{
    private static readonly string[] Canonical = ["windows-x64", "macos-arm64", "macos-x64", "linux-x64", "linux-arm64"];

    /// <summary>
    /// A blank value means the running host. A given value must already be one of the canonical
    /// tokens: it is never lower-cased or trimmed, so the server sees exactly what was checked.
    /// </summary>
    public static string Resolve(string? platform)
    {
        if (string.IsNullOrWhiteSpace(platform)) return Current();
        if (Array.IndexOf(Canonical, platform) < 0)
            throw new ArgumentException("ARC platform identifiers must be canonical lower-case tokens.", nameof(platform));
        return platform;
    }

    private static string Current()
    {
        var system = OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "macos"
            : OperatingSystem.IsLinux() ? "linux"
            : throw new PlatformNotSupportedException("This operating system is not supported by ARC.");
        var cpu = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => throw new PlatformNotSupportedException("This processor is not supported by ARC."),
        };
        var token = system + "-" + cpu;
        // Windows on Arm has no canonical token.
        return Array.IndexOf(Canonical, token) >= 0 ? token : throw new PlatformNotSupportedException("This operating-system and processor combination is not supported by ARC.");
    }
}
