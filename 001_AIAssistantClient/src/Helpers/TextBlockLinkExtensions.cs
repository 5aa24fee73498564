using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 让 WPF TextBlock 在保留纯文本显示的前提下，把其中出现的 http/https URL 变成可点击的
/// &lt;Hyperlink&gt;。
/// </summary>
public static class TextBlockLinkExtensions
{
    /// <summary>
    /// A URL runs until the next whitespace or full-width punctuation (as in
    /// <see cref="ChatLinkText.IsUrlStopper"/>), so trailing ASCII punctuation such as a full stop
    /// or closing bracket becomes part of the link.
    /// </summary>
    private static readonly Regex UrlRegex = new(ChatLinkText.BareUrlPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>文本里的 URL 会被自动转成 Hyperlink；每次变化先清空现有 Inlines。</summary>
    public static readonly DependencyProperty LinkAwareTextProperty =
        DependencyProperty.RegisterAttached(
            "LinkAwareText",
            typeof(string),
            typeof(TextBlockLinkExtensions),
            new PropertyMetadata(null, OnLinkAwareTextChanged));

    public static string? GetLinkAwareText(DependencyObject obj) => (string?)obj.GetValue(LinkAwareTextProperty);

    public static void SetLinkAwareText(DependencyObject obj, string? value) => obj.SetValue(LinkAwareTextProperty, value);

    private static void OnLinkAwareTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock) return;

        // 每次绑定值变化都整体重建 Inlines。
        textBlock.Inlines.Clear();
        // A null value clears the text block and shows nothing.
        var text = e.NewValue as string ?? "";
        if (text.Length == 0) return;

        var lastIndex = 0;
        foreach (Match match in UrlRegex.Matches(text))
        {
            if (match.Index > lastIndex)
                textBlock.Inlines.Add(new Run(text.Substring(lastIndex, match.Index - lastIndex)));

            var link = new Hyperlink(new Run(match.Value));
            // Text that matches the pattern but is not a valid absolute URI still shows as a
            // hyperlink, but without a navigation target.
            if (Uri.TryCreate(match.Value, UriKind.Absolute, out var uri))
            {
                link.NavigateUri = uri;
                link.RequestNavigate += (_, args) =>
                {
                    ExternalLink.Open(args.Uri.AbsoluteUri);
                    args.Handled = true;   // 自己打开浏览器，不让 WPF 再导航一次
                };
            }
            textBlock.Inlines.Add(link);

            // Text between and after matches is kept as plain Runs, so the displayed text equals
            // the input exactly.
            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < text.Length)
            textBlock.Inlines.Add(new Run(text.Substring(lastIndex)));
    }
}
