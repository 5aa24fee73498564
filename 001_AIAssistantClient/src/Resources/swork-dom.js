// 页面提示：页面在 window.sworkTools 上挂了工具（名字 → 函数，函数的 description 为说明）时，
// 载入后把页面与工具清单报给客户端（sworkRegister），webview_call_tool 按这些名字调用。
(function () {
  window.addEventListener("load", function () {
    var tools = window.sworkTools;
    if (!tools || !window.chrome || !window.chrome.webview) return;
    window.chrome.webview.postMessage(JSON.stringify({
      type: "sworkRegister",
      page_id: location.pathname,
      title: document.title,
      tools: Object.keys(tools).map(function (name) {
        return { name: name, description: (tools[name] && tools[name].description) || "" };
      })
    }));
  });
})();
