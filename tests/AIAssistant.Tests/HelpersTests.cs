using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class HelpersTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("helperstest").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string rel, string text)
    {
        var p = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    private static SceneHallItem Skill(string name, int usage = 0) => new(
        "id-" + name, "skill_" + usage, name, "", "", "", "", "", false, false, usage, 0,
        Array.Empty<SceneInput>(), false, "", "", "", "", "", Array.Empty<SceneParam>(), "", "", "", false,
        Array.Empty<SceneSlot>());

    // ---------- 斜杠技能：拼音搜索 ----------

    [Fact]
    public void Slash_search_finds_skills_by_pinyin_initials_and_full_pinyin()
    {
        var items = new[] { Skill("写周报", 5), Skill("数据分析", 1), Skill("绿色海报", 2) };
        Assert.Equal("数据分析", SkillSlashSearch.Match(items, "sjfx").Single().Name);
        Assert.Equal("写周报", SkillSlashSearch.Match(items, "ZhouBao").Single().Name);
        // ü is typed as v.
        Assert.Equal("绿色海报", SkillSlashSearch.Match(items, "lvse").Single().Name);
        Assert.Equal(("shujufenxi", "sjfx"), SkillSlashSearch.Pinyin("数据分析"));
        Assert.Null(PinyinTable.Of('a'));
    }

    // ---------- 本机义体文件夹的收件规则 ----------

    [Fact]
    public void Persona_scan_keeps_ordinary_files_reports_too_large_and_drops_temp_and_pruned()
    {
        Write("notes/a.txt", "hello");
        Write("notes/~$draft.docx", "lock");
        Write("node_modules/pkg/index.js", "x");
        Write("big.bin", new string('x', 200));
        var state = PersonaLocalState.InMemory(1, _dir);
        var scanner = new PersonaLocalScanner(_dir, state, new PersonaGitIgnore(PersonaLocalScanner.GitIgnoreLoader(_dir)),
            () => 100, TimeSpan.Zero, () => DateTime.UtcNow.AddHours(1), (_, _) => { });

        var scan = scanner.ScanAll();

        Assert.Equal(new[] { "notes/a.txt" }, scan.Files.Select(f => f.Rel));
        var skipped = Assert.Single(scan.Skipped);
        Assert.Equal(("big.bin", PersonaLocalFilter.ReasonTooLarge), (skipped.Rel, skipped.Reason));
    }

    [Fact]
    public void Persona_file_skipped_before_and_now_taken_is_uploaded_and_not_removed()
    {
        var state = PersonaLocalState.InMemory(1, _dir);
        state.PutSkipped(new PersonaSkippedFile("big.bin", 200, 1, PersonaLocalFilter.ReasonTooLarge));
        var now = new PersonaLocalFile("big.bin", 50, 2, new string('a', 64));

        var plan = PersonaLocalPlanner.Incremental(state, new Dictionary<string, PersonaLocalFile> { ["big.bin"] = now });

        Assert.Equal(new[] { now }, plan.Files);
        Assert.Empty(plan.Removed);
    }

    [Fact]
    public void Persona_paths_are_normalized_and_kept_under_the_root()
    {
        Assert.Equal("a/b/c.txt", PersonaLocalFilter.TryNormalizeRel("a\\b//c.txt"));
        Assert.Null(PersonaLocalFilter.TryNormalizeRel("a/../b"));
        Assert.Null(PersonaLocalFilter.TryNormalizeRel(""));
        Assert.Equal("sub/f.txt", PersonaLocalFilter.RelativeFromRoot(_dir, Path.Combine(_dir, "sub", "f.txt")));
        Assert.Null(PersonaLocalFilter.RelativeFromRoot(_dir, Path.Combine(_dir, "..", "elsewhere.txt")));
        Assert.Null(PersonaLocalFilter.RelativeFromRoot(_dir, _dir));
        Assert.True(PersonaLocalFilter.SameRoot(_dir, _dir + Path.DirectorySeparatorChar));
        Assert.False(PersonaLocalFilter.SameRoot(_dir, null));
        Assert.Equal(Path.Combine(_dir, "sub", "f.txt"), PersonaLocalFilter.ToFullPath(_dir, "sub/f.txt"));
    }

    // ---------- 项目说明 / 项目记忆 / 判据 ----------

    [Fact]
    public void Scaffolded_instructions_and_notes_and_criteria_reach_the_stable_context()
    {
        ProjectMemoryStore.ScaffoldInstructions(_dir, "季度复盘", "口径以财务为准\n- 对外材料不出现门店名");
        Assert.Equal(new[] { "季度复盘", "口径以财务为准", "对外材料不出现门店名" },
            ProjectMemoryBoard.LoadRules(_dir).Select(r => r.Text));
        Assert.True(ProjectMemoryBoard.AddRule(_dir, "金额保留两位小数").Ok);
        Assert.Equal("金额保留两位小数", ProjectMemoryBoard.LoadRules(_dir).Last().Text);

        // A second scaffold never overwrites what is there.
        ProjectMemoryStore.ScaffoldInstructions(_dir);
        Assert.Equal(4, ProjectMemoryBoard.LoadRules(_dir).Count);

        File.WriteAllText(ProjectMemoryBoard.MemoryPath(_dir), "- [2026-09-03 09:12] 老板偏好表格\n");
        ProjectCriteriaStore.Merge(_dir, new[] { new ProjectCriteriaStore.Entry { Text = "账期超 90 天不接" } });

        var ctx = ChatContextAssembler.BuildStableContext(_dir)!;
        Assert.Contains("- 对外材料不出现门店名", ctx);
        Assert.Contains("- 金额保留两位小数", ctx);
        Assert.Contains("- [2026-09-03 09:12] 老板偏好表格", ctx);
        Assert.Contains("账期超 90 天不接", ctx);
        Assert.True(ctx.IndexOf("金额保留两位小数", StringComparison.Ordinal) < ctx.IndexOf("账期超 90 天不接", StringComparison.Ordinal));
    }

    [Fact]
    public void Empty_project_folder_gives_no_memory_context()
    {
        Assert.Null(ProjectMemoryStore.Context(_dir));
        Assert.Null(ChatContextAssembler.BuildStableContext(_dir));
    }

    [Fact]
    public void Criteria_from_a_document_keep_a_multiline_quote_and_are_revoked_when_the_document_is_deleted()
    {
        var doc = Write("周会纪要.md", "账期超 90 天的\n一律不接");
        ProjectCriteriaStore.Entry Quoted(string text) => new()
            { Text = text, SourceFile = "周会纪要.md", SourceQuote = "账期超 90 天的\n一律不接", Basis = ProjectCriteriaStore.Basis.Quoted };
        CriteriaAutoExtract.Runner = (folder, _) => new CriteriaExtractor.Report { Added = ProjectCriteriaStore.Merge(folder, new[] { Quoted("账期超 90 天不接") }).Added };
        try
        {
            CriteriaAutoExtract.Consider(_dir, force: true);
            // Reworded, but quoting the same lines: the quote still marks it as a duplicate.
            Assert.Equal(1, ProjectCriteriaStore.Merge(_dir, new[] { Quoted("长账期一律不接") }).SkippedDuplicate);

            File.Delete(doc);
            CriteriaAutoExtract.Consider(_dir, force: false, clearThrottle: true);
            Assert.Empty(ProjectCriteriaStore.Load(_dir).Entries);
        }
        finally { CriteriaAutoExtract.Runner = CriteriaAutoExtract.UnconfiguredRunner; }
    }

    // ---------- 任务快照：变化清单与撤销 ----------

    [Fact]
    public void Snapshot_lists_changes_and_restore_undoes_them()
    {
        var project = Path.Combine(_dir, "proj");
        var store = Path.Combine(_dir, "store");
        Write("proj/a.txt", "one");
        Write("proj/b.txt", "keep me");
        var same = Write("proj/same.txt", "same");
        Write("proj/node_modules/x.js", "x");
        var svc = new ProjectSnapshotService(store);
        var handle = svc.Begin(project);
        Assert.True(handle.Cloned);

        Write("proj/a.txt", "one, changed");
        File.Delete(Path.Combine(project, "b.txt"));
        Write("proj/new/c.txt", "new");
        Write("proj/node_modules/y.js", "ignored");
        File.SetLastWriteTimeUtc(same, DateTime.UtcNow.AddMinutes(5));   // touched, same bytes

        var changes = svc.ComputeChanges(handle);
        Assert.Equal(new[]
        {
            new ProjectFileChange("a.txt", ProjectFileChangeKind.Modified),
            new ProjectFileChange("b.txt", ProjectFileChangeKind.Deleted),
            new ProjectFileChange("new/c.txt", ProjectFileChangeKind.Added),
        }, changes);

        Assert.True(svc.Restore(handle, changes));
        Assert.Equal("one", File.ReadAllText(Path.Combine(project, "a.txt")));
        Assert.Equal("keep me", File.ReadAllText(Path.Combine(project, "b.txt")));
        Assert.False(File.Exists(Path.Combine(project, "new", "c.txt")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(store));
    }

    [Fact]
    public void Discarded_snapshot_cannot_restore_once_its_copy_is_gone()
    {
        Write("proj/a.txt", "one");
        var svc = new ProjectSnapshotService(Path.Combine(_dir, "store"));
        var handle = svc.Begin(Path.Combine(_dir, "proj"));
        svc.Discard(handle);
        Write("proj/a.txt", "two");
        var changes = svc.ComputeChanges(handle);
        Assert.Single(changes);
        Assert.False(svc.Restore(handle, changes));
        Assert.Equal("two", File.ReadAllText(Path.Combine(_dir, "proj", "a.txt")));
    }

    [Fact]
    public async Task Undo_in_progress_ignores_a_second_undo_and_a_keep()
    {
        var a = Write("proj/a.txt", "one");
        var handle = ProjectSnapshotService.Shared.Begin(Path.Combine(_dir, "proj"));
        Write("proj/a.txt", "changed");
        var vm = new AIAssistantClient.Views.FileChangeVm(new FileChangeData
            { Handle = handle, Changes = ProjectSnapshotService.Shared.ComputeChanges(handle) });
        var texts = new List<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.SettledText)) texts.Add(vm.SettledText); };

        var undo = vm.UndoAsync();
        Assert.True(vm.UndoAsync().IsCompleted);
        vm.Keep();
        await undo;
        Assert.DoesNotContain("已保留本次改动", texts);
        Assert.Equal("已撤销，文件恢复到任务前", vm.SettledText);
        Assert.Equal("one", File.ReadAllText(a));
    }
}
