/*
 * Maps the running operating system and process architecture to a platform token such as
 * "linux-arm64", and rejects any combination outside the five supported tokens. The other methods
 * answer questions about a token: whether a product build can run on it, whether it ships as an
 * archive, and where the executable sits inside that archive.
 */
using System.Runtime.InteropServices;

namespace Evvovel.Arc.Updater.Playtesting;

public static class PlaytestingDesktopPlatform
{
    public static string Current =>
        FromRuntime(RuntimeSystem(), RuntimeInformation.ProcessArchitecture);
    public static string FromRuntime(string system, Architecture architecture)
    {
        // Any architecture other than X64 or Arm64 becomes "unsupported", so the check below
        // fails. Windows on Arm64 also throws, because "windows-arm64" is not in the supported
        // list.
        string cpu = architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => "unsupported",
        };
        string platform = system + "-" + cpu;
        if (!IsSupported(platform))
            throw new PlatformNotSupportedException(
                "This desktop platform is not supported.");
        return platform;
    }
    public static bool CanRunProduct(
        string runtimePlatform,
        string productPlatform) =>
        string.Equals(
            runtimePlatform,
            productPlatform,
            StringComparison.Ordinal) ||
        productPlatform == "macos-universal" &&
        (runtimePlatform is "macos-arm64" or "macos-x64");
    public static bool IsSupported(string platform) =>
        platform is "windows-x64" or "macos-arm64" or "macos-x64" or
            "linux-x64" or "linux-arm64";
    /// <summary>
    /// Every supported token except "windows-x64" is delivered as an archive.
    /// </summary>
    public static bool IsArchive(string platform) =>
        platform is "macos-arm64" or "macos-x64" or "linux-x64" or "linux-arm64";
    /// <summary>
    /// Gives the executable's path relative to the extracted archive root. Windows has no archive
    /// entry point here and throws.
    /// </summary>
    public static string PackageEntryPoint(string platform) => platform switch
    {
        "macos-arm64" or "macos-x64" =>
            "Playtesting Updater.app/Contents/MacOS/Playtesting-Updater",
        "linux-x64" or "linux-arm64" =>
            "Playtesting-Updater/Playtesting-Updater",
        _ => throw new PlatformNotSupportedException(
            "This platform does not use a desktop archive."),
    };
    private static string RuntimeSystem() =>
        OperatingSystem.IsWindows() ? "windows" :
            OperatingSystem.IsMacOS() ? "macos" :
            OperatingSystem.IsLinux() ? "linux" :
            "unsupported";
}
