using System.Threading.Tasks;
using System.Windows;

using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class MainWindow : Window
{
    private HandoffService? _handoff;

    /// <summary>
    /// swork:// 深链路由（宿主注册为 DeepLinkService.InProcessRouter）：窗口置前，
    /// 再把每种链接交给已有的对应入口；认不出的按页签名交给页签导航。
    /// </summary>
    public void RouteDeepLink(string url)
    {
        Logger.Info("[DeepLink] " + url.Split('?')[0]);
        BringSelfToFront();
        if (OfficeFileRoute.Parse(url) is { } officePath) { _ = OpenOfficeFromLinkAsync(officePath); return; }
        if (DeepLinkService.ParseIngest(url) is { } ingest) { _ingestService.Ingest(ingest.text ?? "", ingest.paths, IngestSource.UrlScheme); return; }
        if (DeepLinkService.ParsePptPrefill(url) is { } ppt)
        {
            if (ppt.text.Length > 0) _swissPptService.PendingInputDraft = ppt.text;
            if (ppt.outlineRef != null) _ = _swissPptService.FetchAndFillOutlineAsync(ppt.outlineRef);
            SelectTab(NavTab.Office);
            _officeControl?.NavigateTo("swiss_ppt");
            return;
        }
        if (DeepLinkService.ParseDataPrefill(url) is { } data) { _appState.PendingDataQuestion = data.text; SelectTab(NavTab.Data); return; }
        if (DeepLinkService.TryParseCloudDoc(url, out var docId)) { CloudDocWindow.Open(docId ?? "", _config, _cloudDocAuth); return; }
        if (DeepLinkService.ParseOpenSession(url) is { } sessionId) { _ = OpenSessionFromLinkAsync(sessionId); return; }
        if (DeepLinkService.ParseHandoff(url) is { } handoff)
        {
            _handoff ??= new HandoffService(_config)
            {
                OnNotice = text => Dispatcher.InvokeAsync(() => _appState.ShowBubble(text, BubbleType.Info, 4000)),
                OnOpenSession = OpenSessionFromLinkAsync,
            };
            _ = _handoff.HandoffAsync(handoff.from, handoff.reportIds);
            return;
        }
        if (DeepLinkService.TryParseAssets(url, out var assetsPath)) { OpenAssetLibraryWeb(assetsPath); return; }
        if (DeepLinkService.TryParseDesignWeb(url, out var designTarget)) { OpenDesignWeb(designTarget ?? new DesignNavTarget()); return; }
        if (PersonaWebRoute.FromDeepLink(url, out var unknownTab) is { } personaPath)
        {
            if (unknownTab != null) Logger.Info("[DeepLink] 分身页签认不出，回首页：" + unknownTab);
            OpenPersonaWeb(personaPath);
            return;
        }
        if (DeepLinkService.ParseReportAuth(url) is { } report)
        {
            ReportWindow.Open(ReportWindow.IsReportUrl(report, _config) ? report
                : $"{_config.ApiBaseUrl.TrimEnd('/')}/r/{Uri.EscapeDataString(report)}", _config, new CredentialManager(), this);
            return;
        }
        if (DeepLinkService.ParseTab(url) is { } tab) _appState.RequestNavigateToTab(tab);
    }

    private async Task OpenOfficeFromLinkAsync(string path)
    {
        try { await OpenOfficeFileFromChatSidePanelAsync(path); }
        catch (Exception ex)
        {
            Logger.Warn("[DeepLink] 打开文件失败：" + ex.Message);
            _appState.ShowBubble(ex.Message, BubbleType.Warning, 4000);
        }
    }

    /// <summary>按会话 id 打开历史会话；本地列表没有时先重拉一次。</summary>
    private async Task OpenSessionFromLinkAsync(string sessionId)
    {
        var conv = _convService.FindConversation(sessionId);
        if (conv == null)
        {
            await _convService.LoadConversationsAsync();
            conv = _convService.FindConversation(sessionId);
        }
        if (conv == null)
        {
            _appState.ShowBubble("找不到这个会话", BubbleType.Warning, 3000);
            return;
        }
        _convService.SwitchConversation(conv);
        OpenConversationFromSidebar(conv);
    }
}
