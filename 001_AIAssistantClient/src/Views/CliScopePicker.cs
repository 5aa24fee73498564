using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

/// <summary>
/// 密钥权限勾选：ScopeList 里每个权限一个勾选框（按风险着色），ConsequenceBox 里列出没勾的权限会怎样。
/// 有当期权限表时按表联动只读/可操作。
/// </summary>
internal sealed class CliScopePicker
{
    private readonly Window _owner;
    private readonly ItemsControl _scopeList;
    private readonly Border _consequenceBox;
    private readonly StackPanel _consequenceList;
    private readonly Dictionary<string, CheckBox> _boxes = new();
    /// <summary>
    /// _selected is replaced with a new set on each change and never edited in place, and Selected
    /// hands out a list copy, so callers cannot alter it.
    /// </summary>
    private IReadOnlySet<string> _selected;
    /// <summary>
    /// True only while Toggle writes the merged result back to the boxes.
    /// </summary>
    private bool _syncing;

    /// <summary>当前勾选的权限 ID。</summary>
    public IReadOnlyCollection<string> Selected => _selected.ToList();

    /// <summary>每次勾选变化后调用。</summary>
    public Action? OnChanged { get; set; }

    public CliScopePicker(Window owner, ItemsControl scopeList, Border consequenceBox,
                          StackPanel consequenceList, IEnumerable<string> selected)
    {
        _owner = owner;
        _scopeList = scopeList;
        _consequenceBox = consequenceBox;
        _consequenceList = consequenceList;
        _selected = new HashSet<string>(selected);
        foreach (var scope in CliKeyScope.All)
        {
            var tint = CliKeyScopeVisual.Tint(scope.Risk, owner);
            var box = new CheckBox
            {
                Margin = new Thickness(0, 4, 0, 4),
                IsChecked = _selected.Contains(scope.Id),
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = scope.Tag is null ? scope.Title : $"{scope.Title}  · {scope.Tag}", Foreground = tint },
                        new TextBlock { Text = scope.Detail, TextWrapping = TextWrapping.Wrap, Foreground = CliKeyScopeVisual.Text(owner, "TextSecondaryBrush", true) },
                    },
                },
            };
            var id = scope.Id;
            box.Checked += (_, _) => Toggle(id, true);
            box.Unchecked += (_, _) => Toggle(id, false);
            _boxes[id] = box;
            _scopeList.Items.Add(box);
        }
        // Rendered once here so the consequence list matches the initial selection before any box
        // is clicked.
        RenderConsequences();
    }

    private void Toggle(string id, bool on)
    {
        if (_syncing) return;
        // A null result, whether there is no current grid or the grid returns none, falls back to
        // flipping only this id.
        var next = CliKeyScopeGrid.Current?.Toggle(_selected, id, on);
        if (next is null)
        {
            // A copy is made so the set already held in _selected is never mutated.
            var set = new HashSet<string>(_selected);
            if (on) set.Add(id); else set.Remove(id);
            next = set;
        }
        _selected = next;
        // 联动后的结果回写到勾选框上，不再触发 Toggle。
        _syncing = true;
        // Every box is rewritten, not only the clicked one, because the grid result can switch
        // other scopes on or off.
        foreach (var (key, box) in _boxes) box.IsChecked = _selected.Contains(key);
        _syncing = false;
        RenderConsequences();
        // OnChanged runs last, once _selected, the boxes and the consequence list agree.
        OnChanged?.Invoke();
    }

    /// <summary>没勾的权限里带“撤掉会怎样”说明的逐条列出；一条都没有时收起。</summary>
    private void RenderConsequences()
    {
        _consequenceList.Children.Clear();
        foreach (var scope in CliKeyScope.All.Where(s => s.Consequence is not null && !_selected.Contains(s.Id)))
            _consequenceList.Children.Add(new TextBlock
            {
                Text = $"{scope.Title}：{scope.Consequence}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2),
                Foreground = CliKeyScopeVisual.Text(_owner, "TextSecondaryBrush", true),
            });
        _consequenceBox.Visibility = _consequenceList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
