using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AIAssistantClient.Services;

/// <summary>
/// 本机指纹：Windows 安装的 MachineGuid + 机器名，SHA-256 后取十六进制。同一台机器重装客户端不变。
/// </summary>
public static class HardwareFingerprint
{
    public static string Generate()
    {
        string? machineGuid = null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            Logger.Warn("[HardwareFingerprint] 读 MachineGuid 失败: " + ex.Message);
        }
        var raw = (machineGuid ?? "") + "|" + Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}
