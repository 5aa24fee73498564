/*
 * Builds identity header pairs for outgoing requests: the platform always, the build only when a
 * version is known, and the device ID only when it is non-empty. Apply adds these pairs to a
 * request, and its two-argument overload reads the version from this assembly.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace AIAssistantClient.Services;

/// <summary>
/// 客户端身份头：让服务端读得到"这是哪个版本的哪个平台"，以及发送请求的设备编号。
/// </summary>
public static class ClientIdentityHeaders
{
    public const string PlatformHeader = "X-Client-Platform";
    public const string BuildHeader = "X-Client-Build";
    public const string DeviceIdHeader = "X-Device-ID";
    public const string PlatformValue = "win";

    public static string? BuildValue(Version? ver) =>
        ver is null ? null : $"{ver.Major}.{ver.Minor}.{ver.Build}";

    /// <summary>
    /// 纯函数版，不碰进程程序集。单测可直接断言。
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> For(Version? ver, string? deviceId)
    {
        var list = new List<KeyValuePair<string, string>>
        {
            new(PlatformHeader, PlatformValue),
        };
        var build = BuildValue(ver);
        if (build is not null)
        {
            list.Add(new KeyValuePair<string, string>(BuildHeader, build));
        }

        if (!string.IsNullOrEmpty(deviceId))
        {
            list.Add(new KeyValuePair<string, string>(DeviceIdHeader, deviceId));
        }
        return list;
    }

    public static Version? CurrentVersion =>
        typeof(ClientIdentityHeaders).Assembly.GetName().Version;

    public static void Apply(HttpRequestMessage req, string? deviceId) =>
        Apply(req, CurrentVersion, deviceId);

    public static void Apply(HttpRequestMessage req, Version? ver, string? deviceId)
    {
        foreach (var (name, value) in For(ver, deviceId))
        {
            // Headers already set on the request win: they are neither overwritten nor duplicated.
            if (!req.Headers.Contains(name))
            {
                // This skips header format checks, and the boolean result is ignored.
                req.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }
}
