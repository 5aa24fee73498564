using System.IO;
using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// 项目文件夹里的「项目说明」（<c>.swork/instructions.md</c>，你定的）与「项目记忆」（<c>.swork/memory.md</c>，
/// 对话中记的）：建项目时铺好说明文件，每轮对话把两者带给小鲸。读写规则与 <see cref="ProjectMemoryBoard"/> 同一份。
/// </summary>
public static class ProjectMemoryStore
{
    /// <summary>
    /// 铺一份说明文件：已有就不动（用户写过的东西不覆盖）。goal 写在「项目目标」下，
    /// instructions 每行一条写在「项目说明」下（面板「加一条」也加在这一节）。
    /// </summary>
    public static void ScaffoldInstructions(string folder, string goal = "", string instructions = "")
    {
        var path = ProjectMemoryBoard.InstructionsPath(folder);
        try
        {
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var sb = new StringBuilder();
            sb.Append("# 项目说明书\n\n");
            sb.Append("<!-- 这里写的每一条，本项目每个会话开场都会带给小鲸。一行一条；# 开头的标题和这样的注释不算。 -->\n\n");
            sb.Append("## 项目目标\n\n");
            if (goal.Trim().Length > 0) sb.Append("- ").Append(goal.Trim().Replace("\r", "").Replace("\n", " ")).Append('\n');
            sb.Append("\n## 项目说明\n\n");
            foreach (var line in instructions.Replace("\r", "").Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("* ", StringComparison.Ordinal)) t = t[2..].Trim();
                if (t.Length > 0) sb.Append("- ").Append(t).Append('\n');
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[ProjectMemory] 生成项目说明失败 folder={folder} err={ex.Message}");
        }
    }

    /// <summary>对话中记下一条项目记忆：带时间戳接在 memory.md 末尾（一行一条，<see cref="ProjectMemoryBoard.LoadNotes"/> 读的格式）。</summary>
    public static void AppendNote(string folder, string text)
    {
        var path = ProjectMemoryBoard.MemoryPath(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var lead = File.Exists(path) && !File.ReadAllText(path).EndsWith('\n') ? "\n" : "";
        File.AppendAllText(path, $"{lead}- [{DateTime.Now:yyyy-MM-dd HH:mm}] {text.Trim().Replace("\r", "").Replace("\n", " ")}\n", new UTF8Encoding(false));
    }

    /// <summary>进 stable_context 的「项目说明 + 项目记忆」段；两者都空时返回 null。</summary>
    public static string? Context(string folder)
    {
        var rules = ProjectMemoryBoard.LoadRules(folder);
        var notes = ProjectMemoryBoard.LoadNotes(folder);
        if (rules.Count == 0 && notes.Count == 0) return null;
        var lines = new List<string>();
        if (rules.Count > 0)
        {
            lines.Add("## 项目说明（用户定的，本项目里一律照做）");
            lines.Add("");
            lines.AddRange(rules.Select(r => "- " + r.Text));
        }
        if (notes.Count > 0)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add("## 项目记忆（之前对话中记下的，可能过时；与用户当下说的冲突时以当下为准）");
            lines.Add("");
            lines.AddRange(notes.Select(n => string.IsNullOrEmpty(n.Stamp) ? "- " + n.Text : $"- [{n.Stamp}] {n.Text}"));
        }
        return string.Join("\n", lines);
    }
}
