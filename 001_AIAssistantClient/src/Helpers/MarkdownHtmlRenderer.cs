using System;
using Markdig;
using Markdig.Extensions.EmphasisExtras;

namespace AIAssistantClient.Helpers;

public static class MarkdownHtmlRenderer
{
    public static string RenderDocument(string markdown, bool darkMode)
    {
        var normalized = ChatLinkText.NormalizeBareLinks(markdown ?? string.Empty);
        var body = Markdown.ToHtml(normalized, Pipeline)
            .Replace("<a href=", "<a target=\"_blank\" rel=\"noopener\" href=", StringComparison.Ordinal);
        var bg = darkMode ? "#141413" : "#ffffff";
        var fg = darkMode ? "#f0f0ed" : "#15171c";
        var muted = darkMode ? "#a0a099" : "#676c78";
        var border = darkMode ? "#2e2e2b" : "#f1f2f4";
        var soft = darkMode ? "#191917" : "#f6f7f9";
        var link = darkMode ? "#7fa3f5" : "#2f62d0";
        return $"<!doctype html><html><head><meta charset=\"utf-8\">\r\n<base href=\"https://swork-preview.local/\">\r\n<style>\r\n{FontFaces}:root{{color-scheme:{(darkMode ? "dark" : "light")}}}\r\n*{{box-sizing:border-box}}html,body{{margin:0;background:{bg};color:{fg}}}\r\n/* 回落链与 WPF 侧的 App.UiFontFamily 逐项对齐：方圆体 → Segoe UI → 思源。\r\n   方圆体缺拉丁扩展(é ü ñ)交给 Segoe UI，缺繁体/生僻字/假名交给思源。 */\r\nbody{{padding:12px 16px 28px;font:400 14px/1.7 \"Alimama FangYuanTi Round\",\"Segoe UI\",\"Source Han Sans SC\",sans-serif;overflow-wrap:anywhere}}\r\nh1,h2,h3,h4{{line-height:1.35;margin:1.2em 0 .55em}}h1,h2{{font-weight:700}}h3,h4{{font-weight:700}}h1{{font-size:26px}}h2{{font-size:20px}}h3{{font-size:16px}}\r\nh1,h2{{padding-bottom:.35em;border-bottom:1px solid {border}}}p{{margin:0 0 1em}}a{{color:{link}}}\r\ntable{{border-collapse:collapse;display:block;max-width:100%;overflow:auto;margin:0 0 16px}}\r\nth,td{{border:1px solid {border};padding:6px 10px;text-align:left}}tr:nth-child(2n){{background:{soft}}}\r\ncode{{font-family:\"Geist Mono\",\"Cascadia Mono\",\"Consolas\",\"Source Han Sans SC\",monospace;background:{soft};padding:.15em .35em;border-radius:4px}}\r\npre{{background:{soft};border:1px solid {border};border-radius:6px;padding:12px;overflow:auto}}\r\npre code{{padding:0;background:transparent}}blockquote{{margin:0 0 16px;padding:0 1em;color:{muted};border-left:4px solid {border}}}\r\nimg{{max-width:100%;height:auto}}hr{{border:0;border-top:1px solid {border};margin:20px 0}}\r\n</style></head><body>{body}</body></html>";
    }

    /// <summary>随程序发的字体（Resources\Fonts，页面经 swork-assets.local 取）：字族、文件、格式、字重。
    /// @font-face 由它生成，CrashReporter 也按它查字体目录。</summary>
    internal static readonly (string Family, string File, string Format, int Weight)[] Fonts =
    [
        ("Alimama FangYuanTi Round", "AlimamaFangYuanTiRound-Regular.ttf", "truetype", 400),
        ("Alimama FangYuanTi Round", "AlimamaFangYuanTiRound-Medium.ttf", "truetype", 500),
        ("Alimama FangYuanTi Round", "AlimamaFangYuanTiRound-SemiBold.ttf", "truetype", 600),
        ("Alimama FangYuanTi Round", "AlimamaFangYuanTiRound-Bold.ttf", "truetype", 700),
        ("Source Han Sans SC", "SourceHanSansSC-Regular.otf", "opentype", 400),
        ("Source Han Sans SC", "SourceHanSansSC-Bold.otf", "opentype", 700),
    ];

    private static readonly string FontFaces = string.Concat(Fonts.Select(f =>
        $"@font-face{{font-family:\"{f.Family}\";src:url(\"https://swork-assets.local/{f.File}\") format(\"{f.Format}\");font-style:normal;font-weight:{f.Weight};font-display:swap}}\r\n"));

    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough | EmphasisExtraOptions.Superscript | EmphasisExtraOptions.Inserted | EmphasisExtraOptions.Marked)
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();
}
