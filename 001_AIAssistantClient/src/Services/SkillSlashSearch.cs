/*
 * Ranks skill items for the slash panel by testing a lowercased query against each name, its
 * pinyin syllable and initials strings, the raw skill name and the description. Pinyin builds both
 * strings once per name and caches them. Score maps the first matching rule to a fixed weight.
 * Match orders scored items by weight and then by usage, or by usage alone when the query is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 输入框 `/` 面板的纯搜索逻辑：拿点击上来的全文跑，不另起接口。
    /// 抽出来是为了单测 —— 测试是 src 这份，不能复刻。
    /// 当前能力：搜技能名（含全拼 / 首字母）、技能原名与描述。
    /// </summary>
    public static class SkillSlashSearch
    {
        /// <summary>汉字 → 全拼音节串 与 首字母串。
        /// 缓存：同一名称每个键入帧都会重算，按名称缓存结果。
        /// </summary>
        private static readonly Dictionary<string, (string Syllables, string Initials)> PinyinCache = new();

        public static (string Syllables, string Initials) Pinyin(string s)
        {
            // Results are kept per exact input string, so repeated keystrokes over the same names
            // reuse them.
            if (PinyinCache.TryGetValue(s, out var cached)) return cached;
            var syllables = new List<string>();
            var buf = new System.Text.StringBuilder();
            void FlushBuf() { if (buf.Length > 0) { syllables.Add(buf.ToString()); buf.Clear(); } }
            foreach (var ch in s)
            {
                // Separators end the current run of non-table characters and add nothing
                // themselves.
                if (ch is ' ' or ',' or '-' or '/' or '_' or '、' or '，') { FlushBuf(); continue; }
                var py = PinyinTable.Of(ch);
                // A character with a table entry first flushes any pending run, then adds its
                // syllable as its own entry. Characters without an entry are lowercased and
                // gathered into one run.
                if (py != null) { FlushBuf(); syllables.Add(py); }
                else buf.Append(char.ToLowerInvariant(ch));
            }
            FlushBuf();
            // Syllables are joined with no gaps, and initials take the first letter of each entry.
            // If the letters of "data-sync" have no table entries, the result is ("datasync",
            // "ds").
            var result = (string.Concat(syllables), new string(syllables.Where(x => x.Length > 0).Select(x => x[0]).ToArray()));
            PinyinCache[s] = result;
            return result;
        }

        /// <summary>返回 null 表示不匹配；数值越大越靠前。</summary>
        public static int? Score(SceneHallItem item, string q)
        {
            var name = item.Name.ToLowerInvariant();
            var (syl, ini) = Pinyin(item.Name);
            // Score expects q already trimmed and lowercased, as Match supplies it. Prefix matches
            // rank above contains matches, and within each group the order is name, then initials,
            // then syllables.
            if (name.StartsWith(q, StringComparison.Ordinal)) return 100;
            if (ini.StartsWith(q, StringComparison.Ordinal)) return 92;       // 首字母前缀
            if (syl.StartsWith(q, StringComparison.Ordinal)) return 90;       // 全拼音节前缀
            if (name.Contains(q, StringComparison.Ordinal)) return 80;
            if (ini.Contains(q, StringComparison.Ordinal)) return 70;
            if (syl.Contains(q, StringComparison.Ordinal)) return 68;
            if (item.Skill.ToLowerInvariant().Contains(q, StringComparison.Ordinal)) return 55;   // 搜技能原名
            if (item.Description.ToLowerInvariant().Contains(q, StringComparison.Ordinal)) return 30;
            return null;
        }

        /// <summary>空查询：用量由高到低（Top N）。</summary>
        public static List<SceneHallItem> Match(IEnumerable<SceneHallItem> items, string? query, int limit = 8)
        {
            // A null or whitespace-only query becomes empty and takes the usage-only branch.
            var q = (query ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0)
                return items.OrderByDescending(i => i.Usage).Take(limit).ToList();
            // Items scoring null are dropped. Equal scores are ordered by higher usage, and only
            // the first limit items are returned.
            return items.Select(i => (Item: i, Score: Score(i, q)))
                .Where(x => x.Score != null)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Item.Usage)
                .Take(limit)
                .Select(x => x.Item)
                .ToList();
        }
    }
}
