/*
 * Keeps one process-wide WebView2 reference behind a lock so any thread can read or replace it
 * atomically; the private constructor leaves Shared as the only instance.
 */
using System.Collections.Generic;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Registro global del WebView2 actual (chat web)
    /// </summary>
    public class WebViewRegistry
    {
        /// <summary>
        /// Unlike the view, this map is read and written without taking the lock.
        /// </summary>
        public Dictionary<string, object> CurrentPageConfig { get; set; }
        private WebView2 _currentWebView;
        private readonly object _lock = new object();
        private WebViewRegistry() { }

        public WebView2 CurrentWebView
        {
            get { lock (_lock) return _currentWebView; }
        }

        public void Register(WebView2 webView)
        {
            lock (_lock)
                _currentWebView = webView;
        }

        public static readonly WebViewRegistry Shared = new WebViewRegistry();
    }
}
