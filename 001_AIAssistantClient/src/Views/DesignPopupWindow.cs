/*
 * Shows one popup window per page key and reuses it while it is visible. Open works out the window
 * key, then either brings a visible registered window to the front or drops a hidden stale entry,
 * and builds, registers and shows a new window. Each window hosts its own web control, can pass
 * that control's events on to another control, and closes itself on sign-out. When it closes,
 * OnClosed unhooks the sign-out handler, removes the registry entry and tears down the control.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 每个设计页面一扇独立窗口。
    /// </summary>
    public partial class DesignPopupWindow : System.Windows.Window
    {
        private readonly DesignWebControl _control;
        private readonly AppState _appState;
        /// <summary>
        /// Worked out once in the constructor, so OnClosed removes the same entry that Open
        /// registered.
        /// </summary>
        private readonly string _key;

        /// <summary>
        /// 同一个页面只开一扇：按窗口键登记开着的弹窗。（只在界面线程上用，不加锁。）
        /// </summary>
        private static readonly Dictionary<string, DesignPopupWindow> _open =
            new Dictionary<string, DesignPopupWindow>(StringComparer.Ordinal);

        private DesignPopupWindow(string url, ConfigManager config, ServerlessAPIClient api,
            AppState appState, DesignWebControl relayTo, EmbeddedWebSite site)
        {
            InitializeComponent();

            _key      = WindowKeyOf(site, url);
            _appState = appState;

            // 非设计站用站点自带的标题。
            if (!site.IsDesign) Title = site.NoticeTitleFallback;

            _control = new DesignWebControl(config, api, appState, site);
            _control.UseAsPopup(url);
            // 把本弹窗的事件转给指定的控件。
            relayTo?.RelayEventsFrom(_control);
            Host.Content = _control;

            // 登出时一起关掉
            _appState.AuthenticationChanged += OnAuthenticationChanged;
            Closed += OnClosed;
        }

        /// <summary>
        /// 入口：弹出一个独立设计窗口。
        /// 同一个页面只认一扇窗：开着的直接前置，别开第二扇。
        /// </summary>
        public static void Open(string url, ConfigManager config, ServerlessAPIClient api,
            AppState appState, DesignWebControl relayTo = null, EmbeddedWebSite site = null)
        {
            site ??= EmbeddedWebSite.Design;

            // 非设计站的窗口键带站前缀
            string key = WindowKeyOf(site, url);
            if (_open.TryGetValue(key, out var existing))
            {
                if (existing.IsVisible)
                {
                    if (existing.WindowState == System.Windows.WindowState.Minimized)
                        existing.WindowState = System.Windows.WindowState.Normal;
                    existing.Activate();
                    Logger.Info($"[DesignWeb] 前置已经开着的设计弹窗：{key}");
                    return;
                }
                // A registered window that is not visible is never reused; its entry is dropped
                // and a new window takes the key.
                _open.Remove(key);     // 不可见的旧窗口留在字典里 —— 现在划掉它
            }
            var popup = new DesignPopupWindow(url, config, api, appState, relayTo, site);
            _open[key] = popup;
            popup.Show();
            Logger.Info($"[DesignWeb] 打开设计弹窗：{key}（当前开着 {_open.Count} 扇）");
        }

        /// <summary>
        /// 页面键：绝对地址只取路径、去掉末尾「/」（空路径记为「/」），查询串不算；
        /// 不是绝对地址的原样返回。
        /// </summary>
        public static string KeyOf(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var u)
                ? (u.AbsolutePath.TrimEnd('/') is { Length: > 0 } p ? p : "/")
                : url ?? "";
        }

        /// <summary>
        /// 窗口键 = 站前缀 + 页面键。
        /// 设计站保持裸键。
        /// </summary>
        public static string WindowKeyOf(EmbeddedWebSite site, string url)
        {
            return site.IsDesign ? KeyOf(url) : $"{site.Key}:{KeyOf(url)}";
        }

        private void OnAuthenticationChanged(object sender, bool authenticated)
        {
            if (authenticated) return;
            // Posted to the window's dispatcher rather than closing inline inside the event
            // handler.
            Dispatcher.InvokeAsync(() =>
            {
                Logger.Info($"[DesignWeb] 本机登出，关掉设计弹窗：{_key}");
                Close();
            });
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Without this, AppState would keep a reference to the closed window and still call
            // its handler.
            _appState.AuthenticationChanged -= OnAuthenticationChanged;
            _open.Remove(_key);
            _control.Teardown();
        }
    }
}
