/*
 * Describes one generated file for display, with a type key, title, link, source tool and optional
 * creation time. Every display property is computed on read from those fields, so nothing is
 * cached. KindLabel feeds DisplayTitle and SubLabel, and TimeLabel also feeds SubLabel. Unknown
 * kinds fall back to a generic file label and glyph.
 */
using System;

namespace AIAssistantClient.Models
{
    /// <summary>一条"成功生成的文件"：类型、标题、链接、来源工具和创建时间。</summary>
    public sealed record ArtifactItem(
        int Id,
        string Kind,
        string Title,
        string Url,
        string SourceTool,
        DateTime? CreatedAt)
    {
        /// <summary>中文名。未知 kind 显示为"文件"。</summary>
        public string KindLabel => Kind switch
        {
            "doc" => "文档",
            "sheet" => "表格",
            "base" => "多维表格",
            "wiki" => "知识库",
            "minutes" => "妙记",
            "image" => "图片",
            "video" => "视频",
            _ => "文件",
        };

        /// <summary>一枚图标；未知 kind 落到通用文件。</summary>
        public string Glyph => Kind switch
        {
            "video" => "\uE714", // video
            "doc" or "wiki" => "\uE8A5", // document
            "sheet" => "\uE80A", // table
            "base" => "\uE80A", // table (grid)
            "minutes" => "\uE720", // microphone
            "image" => "\uEB9F", // photo
            _ => "\uE723", // page
        };

        /// <summary>创建时间的可读写法：今天显示时刻，昨天显示"昨天"，更早显示月日。</summary>
        public string TimeLabel
        {
            get
            {
                // No time gives an empty label. A creation time of 09:05 today shows "09:05", and
                // any time yesterday shows "昨天". Anything else, including future dates, shows
                // month and day. Comparison is against the machine's DateTime.Today.
                if (CreatedAt is not { } at) return "";
                if (at.Date == DateTime.Today) return at.ToString("HH:mm");
                if (at.Date == DateTime.Today.AddDays(-1)) return "昨天";
                return $"{at.Month}月{at.Day}日";
            }
        }

        /// <summary>卡片标题兜底：没有标题时显示"未命名"加类型名。</summary>
        public string DisplayTitle =>
            string.IsNullOrEmpty(Title) ? $"未命名{KindLabel}" : Title;

        /// <summary>
        /// The " · " separator appears only when there is a time. For example, a sheet from
        /// yesterday reads "表格 · 昨天", and a sheet with no time reads just "表格".
        /// </summary>
        public string SubLabel => TimeLabel.Length == 0 ? KindLabel : $"{KindLabel} · {TimeLabel}";
    }
}
