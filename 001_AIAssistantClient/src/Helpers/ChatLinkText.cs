/*
 * String helpers built on one boundary rule: the full-width ranges in IsUrlStopper, which
 * BareUrlPattern repeats as a negated character class. TrimSwallowed cuts a URL at the first such
 * character. NormalizeBareLinks walks Markdown line by line, skipping fenced blocks, inline code
 * and link targets, and wraps a bare http(s) link in angle brackets when full-width punctuation
 * touches it. SplitBareUrls breaks plain text into text runs and link runs.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace AIAssistantClient.Helpers
{
    /// <summary>
    /// 聊天里链接的处理（纯字符串、不碰 WPF，好测）：
    /// 遇到全角标点截断 URL、给紧贴全角标点的裸链接加 &lt;&gt; 围栏、把纯文本按裸链接切段。
    /// </summary>
    public static class ChatLinkText
    {
        private const string AsciiTail = ".,;:!?)]}\"'";

        /// <summary>
        /// 全角区：CJK 标点、全角拉丁标点 —— 裸 URL 在这里截断。
        /// </summary>
        public static bool IsUrlStopper(char c) =>
            (c >= 0x3000 && c <= 0x303F)     // 、。〈〉「」『』【】 … 〛
            || (c >= 0x2010 && c <= 0x203B)  // ‐ – — ‘ ’ “ ” … ※
            || (c >= 0xFF01 && c <= 0xFF0F)  // ！ … ／
            || (c >= 0xFF1A && c <= 0xFF20)  // ： … ＠
            || (c >= 0xFF3B && c <= 0xFF40)  // ［ … ｀
            || (c >= 0xFF5B && c <= 0xFF65); // ｛ … ･

        /// <summary>丢弃触发点之后的一切（连同它自己）。不挡就返回原值。</summary>
        public static string TrimSwallowed(string? url)
        {
            if (string.IsNullOrEmpty(url)) return url!;
            for (int i = 0; i < url.Length; i++)
            {
                if (IsUrlStopper(url[i])) return url.Substring(0, i);
            }
            return url;
        }

        /// <summary>
        /// 给紧贴全角标点的裸链接加上 `&lt;url&gt;` 围栏；
        /// 代码围栏（```…``` / ~~~…）、行内代码和 `](…)` 链接地址里的内容不动。
        /// </summary>
        public static string NormalizeBareLinks(string? text)
        {
            // Text without "://" cannot hold a link, so the line walk is skipped.
            if (string.IsNullOrEmpty(text) || !text.Contains("://"))
                return text!;

            // Splitting on '\n' leaves any '\r' at the line end, where char.IsWhiteSpace stops the
            // URL scan. Join then restores the original breaks.
            string[] lines = text.Split('\n');
            bool inFence = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // 围栏（```…``` / ~~~…）里的原文照发
                string lead = lines[i].TrimStart(' ', '\t');
                if (lead.StartsWith("```", StringComparison.Ordinal)
                    || lead.StartsWith("~~~", StringComparison.Ordinal))
                {
                    // Any line opening with ``` or ~~~ flips the state, whichever marker opened
                    // the fence. The marker lines themselves pass through untouched.
                    inFence = !inFence;
                    continue;
                }
                if (!inFence) lines[i] = NormalizeLine(lines[i]);
            }
            return string.Join("\n", lines);
        }

        /// <summary>逐字符处理一行；行内代码原样保留（不识别反引号转义）。</summary>
        private static string NormalizeLine(string line)
        {
            var sb = new StringBuilder(line.Length + 8);
            bool inCode = false;   // 行内代码里
            bool linkTail = false; // Markdown 链接地址 `](…)` 里

            int i = 0;
            while (i < line.Length)
            {
                char c = line[i];

                // Each backtick flips the state, so an unmatched one leaves the rest of the line
                // as it is.
                if (c == '`') { inCode = !inCode; sb.Append(c); i++; continue; }
                if (inCode) { sb.Append(c); i++; continue; }

                if (linkTail)
                {
                    // The link target ends at the first ')'.
                    if (c == ')') linkTail = false;
                    sb.Append(c);
                    i++;
                    continue;
                }

                // `](` 之后进地址区段，地址里的链接不挂 <>
                if (c == ']' && i + 1 < line.Length && line[i + 1] == '(')
                {
                    linkTail = true;
                    sb.Append("](");
                    i += 2;
                    continue;
                }

                // 已经在 '<' 之后的（围栏形）照发
                if ((StartsAt(line, i, "https://") || StartsAt(line, i, "http://"))
                    && (i == 0 || line[i - 1] != '<'))
                {
                    var urlEnd = i;
                    while (urlEnd < line.Length && !char.IsWhiteSpace(line[urlEnd])
                        && !IsUrlStopper(line[urlEnd])
                        && line[urlEnd] != '<' && line[urlEnd] != '>')
                    {
                        urlEnd++;
                    }

                    var url = line.Substring(i, urlEnd - i);

                    // 前后紧贴全角标点时加围栏，避免后续渲染把标点吞进链接
                    bool swallowed = urlEnd < line.Length && IsUrlStopper(line[urlEnd]);
                    bool precededByPunct = i > 0 && IsUrlStopper(line[i - 1]);
                    if ((swallowed || precededByPunct) && url.Length > "https://".Length)
                        sb.Append("<").Append(url).Append(">");
                    else
                        sb.Append(url);
                    // Jumping to urlEnd means characters inside the URL, such as a backtick or
                    // "](", are not examined again.
                    i = urlEnd;
                    continue;
                }

                sb.Append(c);
                i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// When the prefix runs past the end of s, only the shorter remainder is compared, and it
        /// compares unequal.
        /// </summary>
        private static bool StartsAt(string s, int at, string prefix) =>
            string.CompareOrdinal(s, at, prefix, 0, prefix.Length) == 0;

        /// <summary>
        /// 把一段纯文本按裸链接切成段：链接段的 Url 即其本身，其余部分 Url 为 null。
        /// 判定：http(s)、能过 IsWellFormedUriString、尾部标点丢弃同 <see cref="TrimSwallowed"/>。
        /// </summary>
        public static System.Collections.Generic.List<(string Text, string? Url)> SplitBareUrls(string? text)
        {
            var parts = new System.Collections.Generic.List<(string, string?)>();
            if (string.IsNullOrEmpty(text)) return parts;

            int last = 0;
            foreach (Match m in BareUrl.Matches(text))
            {
                var url = TrimSwallowed(m.Value).TrimEnd(AsciiTail.ToCharArray());
                // A match of 8 characters or fewer after trimming, or one that is not a
                // well-formed absolute URI, is skipped and stays inside the surrounding text.
                if (url.Length <= "https://".Length || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    continue;

                if (m.Index > last) parts.Add((text.Substring(last, m.Index - last), null));
                parts.Add((url, url)); // 裸链接的显示文本 = URL 本身
                last = m.Index + url.Length;
            }
            if (last < text.Length) parts.Add((text.Substring(last), null));
            return parts;
        }

        /// <summary>裸 URL：到空白或全角标点（<see cref="IsUrlStopper"/> 的区段）为止。</summary>
        internal const string BareUrlPattern = @"https?://[^\s\u3000-\u303F\u2010-\u203B\uFF01-\uFF0F\uFF1A-\uFF20\uFF3B-\uFF40\uFF5B-\uFF65]+";

        private static readonly System.Text.RegularExpressions.Regex BareUrl = new(
            BareUrlPattern,
            System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
