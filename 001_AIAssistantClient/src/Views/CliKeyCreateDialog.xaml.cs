/*
 * Collects a label and a scope set for a new CLI key. The label starts from a default and is
 * preselected, and the scope picker starts from the default selection. Confirm validates both
 * together and sets a true result only when no problem string comes back, after which callers read
 * the two properties.
 */
using System.Collections.Generic;
using System.Windows;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 新建 CLI 密钥：名字 + 权限组。
/// </summary>
public partial class CliKeyCreateDialog : Window
{
    private readonly CliScopePicker _picker;

    public CliKeyCreateDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => WindowFitHelper.ConstrainDialog(this, 48);
        TbLabel.Text = CliKeyService.DefaultLabel("Claude Code", null);
        TbLabel.SelectAll();
        TbLabel.Focus();

        _picker = new CliScopePicker(this, ScopeList, ConsequenceBox, ConsequenceList,
                                     CliKeyScope.DefaultSelection);
    }

    /// <summary>已经核过的名字（DialogResult == true 之后读）。</summary>
    public string LabelText => TbLabel.Text;

    /// <summary>已经核过的权限组（DialogResult == true 之后读）。</summary>
    public IReadOnlyCollection<string> SelectedScopes => _picker.Selected;

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var problem = CliKeyService.ValidateCreate(LabelText, SelectedScopes);
        // A non-null result is the message to show, and the dialog stays open so the user can
        // correct the input.
        if (problem != null) { TbError.Text = problem; TbError.Visibility = Visibility.Visible; return; }
        DialogResult = true;
    }
}
