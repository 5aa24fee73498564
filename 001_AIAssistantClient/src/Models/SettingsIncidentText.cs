/*
 * Maps incident kind strings to display titles for the settings health view.
 */
namespace AIAssistantClient.Models;

/// <summary>
/// Settings → 运行状况：故障 kind → 中文标题。
/// 未知 kind 以空格替换下划线后原样显示。
/// </summary>
public static class SettingsIncidentText
{
    /// <summary>
    /// Matching is exact and case-sensitive. Any other kind is shown with underscores turned into
    /// spaces, so "disk_full_error" displays as "disk full error".
    /// </summary>
    public static string Title(string raw) => raw switch
    {
        "uncaught_exception" => "程序异常退出",
        "startup_failed" => "应用启动失败",
        "update_check_failed" => "检查更新失败",
        "update_download_failed" => "更新下载失败",
        "download_exception" => "更新下载异常",
        "update_install_failed" => "更新安装失败",
        "installer_missing" => "安装包不见了",
        "script_start_failed" => "更新脚本启动失败",
        "websocket_connect_failed" => "云端连接失败",
        "websocket_reconnect_loop" => "云端反复重连",
        "reconnect_threshold_reached" => "云端重连次数超限",
        "api_code_non_zero" => "服务端返回错误",
        "go_agent_start_failed" => "本地服务启动失败",
        "go_agent_healthcheck_failed" => "本地服务无响应",
        "go_agent_crashed" => "本地服务异常退出",
        _ => raw.Replace('_', ' '),
    };
}
