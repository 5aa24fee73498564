using System.Runtime.InteropServices;

namespace AIAssistantSetup;

/// <summary>
/// 最低系统要求：Windows 10 1809（内部版本 17763）及以上。
/// </summary>
internal static class OsRequirement
{
    internal const int MinimumBuild = 17763;

    public static bool IsSatisfied =>
        OperatingSystem.IsWindows() && IsSupportedBuild(Environment.OSVersion.Version.Build);

    internal static bool IsSupportedBuild(int build) => build >= MinimumBuild;

    public static string CurrentDescription =>
        $"{RuntimeInformation.OSDescription} (build {Environment.OSVersion.Version.Build})";

    public static string FailureMessage =>
        $"SWork 需要 Windows 10 1809（内部版本 {MinimumBuild}）或更高版本。\n\n当前系统：{CurrentDescription}\n\n请升级系统后重新运行安装程序。";
}
