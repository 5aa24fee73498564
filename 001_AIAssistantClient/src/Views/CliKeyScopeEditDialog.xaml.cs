/*
 * Edits an issued key's scope set in place, keeping the original scopes as a set to compare
 * against the picker's live selection. The picker reports each change, so the save button tracks
 * whether anything differs. On confirm, any newly granted scopes must pass an explicit
 * confirmation before the dialog closes with a true result, while removals alone need none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

/// <summary>
/// 单独改这把密钥的权限组（下掉一项 / 关一个开关），不必撤销重发。
///
/// 放开原先没有的权限，仍然要过一道确认——这枚密钥已经发出去了，放开的权限会同时落到
/// 所有持有它的地方。
/// </summary>
public partial class CliKeyScopeEditDialog : Window
{
    private readonly CliAccessKey _key;
    private readonly HashSet<string> _before;
    private CliScopePicker _picker = null!;

    public CliKeyScopeEditDialog(CliAccessKey key)
    {
        InitializeComponent();
        Loaded += (_, _) => WindowFitHelper.ConstrainDialog(this, 48);
        _key = key;
        // This is a separate copy, so the baseline stays fixed even if key.Scopes changes later.
        _before = new HashSet<string>(key.Scopes);
        TbWhich.Text = (string.IsNullOrWhiteSpace(key.Label) ? key.KeyPrefix : key.Label) + " · " + key.KeyPrefix + "…";
        _picker = new CliScopePicker(this, ScopeList, ConsequenceBox, ConsequenceList, key.Scopes);
        _picker.OnChanged = SyncSaveButton;
        SyncSaveButton();
    }

    /// <summary>已经核过的权限组（DialogResult == true 之后读）。</summary>
    public IReadOnlyCollection<string> SelectedScopes => _picker.Selected;

    private IReadOnlyList<CliKeyScope> Added => CliKeyScope.Added(_before, SelectedScopes);

    private bool Changed => CliKeyScope.ScopesChanged(_before, SelectedScopes);

    private void SyncSaveButton()
    {
        BtnSave.IsEnabled = Changed;
        BtnSave.Content = Changed ? "保存" : "没有改动";
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (!Changed) return;
        var added = Added;
        // Declining the confirmation returns early and leaves the dialog open with the selection
        // intact.
        if (added.Count > 0 && !ConfirmDialog.Show(
                this,
                "确认放开这些权限？",
                $"即将放开：{string.Join("、", added.Select(s => s.Title))}。\n\n" +
                $"这枚密钥已经发出去了——它现在在哪些机器、哪些配置文件里，那些地方会同时获得这" +
                $"些权限。\n拿不准就先撤销这枚、另建一枚新的。", "放开", true))
            return;
        DialogResult = true;
    }
}
