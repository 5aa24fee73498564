/*
 * Shows an update banner driven by an UpdateCheckService and a ConfigManager. Attach stores both,
 * subscribes to the service's PropertyChanged and renders once. Each change queues Refresh on the
 * control's dispatcher, and Refresh rebuilds the whole banner from current service state, then
 * raises Refreshed. "Later" sets an in-memory snooze flag, while "Ignore" saves the staged version
 * into config so UpdateBannerDecision can hide it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>更新确认条（主页面与登录页两种变体）。
/// 稍后 = 本次隐藏；忽略此版本 = 记住该版本不再提示；立即安装/更新 = InstallUpdate(true)。
/// 登录页模式：下载中显示进度，就绪后显示「立即更新」。</summary>
public partial class UpdateBannerControl : UserControl {
    /// <summary>
    /// Null until Attach; RefreshCore keeps the control collapsed while it is null.
    /// </summary>
    private UpdateCheckService? _svc;
    private ConfigManager? _config;
    /// <summary>
    /// Held only in memory and passed to ShouldShow; nothing in this class clears it.
    /// </summary>
    private bool _snoozed;
    /// <summary>true = 登录页"下载更新"变体（文案/入口不同）；false = 主数字人页变体。</summary>
    public bool LoginPageMode { get; private set; }

    public UpdateBannerControl() {
        InitializeComponent();
    }

    public event EventHandler? Refreshed;

    /// <param name="loginPageMode">登录页模式：下载中显示流式进度、就绪出「立即更新」；
    /// 隐藏「稍后」「忽略此版本」按钮。</param>
    public void Attach(UpdateCheckService svc, ConfigManager config, bool loginPageMode = false) {
        // The mode is set before Refresh so the first render already uses the right variant.
        _svc = svc; _config = config; LoginPageMode = loginPageMode;
        svc.PropertyChanged += OnServiceChanged;
        Refresh();
    }

    private void OnServiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Queued onto the dispatcher because RefreshCore writes UI elements directly.
        Dispatcher.InvokeAsync(Refresh);
    }

    public void Refresh() {
        RefreshCore();
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshCore() {
        if (_svc == null) { Visibility = Visibility.Collapsed; return; }
        // Once ready, the staged version is shown; before that, the version being downloaded.
        var ver = _svc.UpdateReady ? _svc.StagedVersion : _svc.DownloadingVersion;
        // 下载后自动安装时的下载尾巴：与下载中画面同款（除进度钮外），防闪成就绪画面
        bool autoTail = _svc.AutoInstallAfterDownload && !_svc.UpdateReady;
        bool show = autoTail || (LoginPageMode
            ? UpdateBannerDecision.ShouldShowOnLoginPage(_svc.UpdateReady, _svc.IsDownloading, ver)
            : UpdateBannerDecision.ShouldShow(_svc.UpdateReady, ver, _config?.UpdateDismissedVersion, _snoozed));
        Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // Progress appears during the auto-install tail, or on the login page while downloading
        // and not yet ready.
        var showingProgress = autoTail || (LoginPageMode && !_svc.UpdateReady && _svc.IsDownloading);
        TbIcon.Text = showingProgress ? "⬇" : "✨";
        // The cast truncates: a progress of 0.457 becomes 45.7, then 45, so the title shows 45%.
        TbTitle.Text = autoTail ? $"{_svc.RevalidateNotice} {(int)(_svc.DownloadProgress * 100)}%"
            : showingProgress ? $"新版 {ver} 下载中 {(int)(_svc.DownloadProgress * 100)}%"
            : $"新版 {ver} 已就绪";
        BtnInstall.Visibility = showingProgress ? Visibility.Collapsed : Visibility.Visible;
        BtnInstall.Content = _svc.InstallButtonTitle(LoginPageMode ? "立即更新" : "立即安装并重启");
        BtnInstall.IsEnabled = !_svc.InstallBusy;
        BtnLater.Visibility = (LoginPageMode || autoTail) ? Visibility.Collapsed : Visibility.Visible;
        BtnDismiss.Visibility = (LoginPageMode || autoTail) ? Visibility.Collapsed : Visibility.Visible;
        PbDownload.Visibility = showingProgress ? Visibility.Visible : Visibility.Collapsed;
        PbDownload.Value = _svc.DownloadProgress;
        var notes = (LoginPageMode || showingProgress) ? "" : UpdateBannerDecision.BannerSummary(_svc.ReleaseNotes);
        // 在发布说明前加上"装了能看到什么"——用 UpdateCopy.DirectUpdate 的单一事实源。
        if (!LoginPageMode && !showingProgress && !string.IsNullOrWhiteSpace(ver)) {
            var extra = UpdateCopy.DirectUpdate(_svc.CurrentVersion, ver);
            // With both parts present, the DirectUpdate text goes on the first line and the
            // release summary follows after a newline.
            notes = notes.Length > 0 ? (extra + "\n" + notes) : extra;
        }
        TbNotes.Text = notes;
        TbNotes.Visibility = notes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        TbConsequence.Visibility = (LoginPageMode || showingProgress) ? Visibility.Collapsed : Visibility.Visible;
        var error = _svc.UpdateError;
        TbError.Text = error ?? "";
        TbError.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnInstall(object sender, RoutedEventArgs e) { _svc?.InstallUpdate(true); }

    private void OnLater(object sender, RoutedEventArgs e) {
        _snoozed = true;
        Refresh();
    }

    private void OnDismiss(object sender, RoutedEventArgs e) {
        if (_config != null) {
            var v = _svc?.StagedVersion;
            // A blank staged version is not stored, so the saved dismissed version stays as it
            // was.
            if (!string.IsNullOrWhiteSpace(v)) _config.UpdateDismissedVersion = v!;
        }
        Refresh();
    }
}
