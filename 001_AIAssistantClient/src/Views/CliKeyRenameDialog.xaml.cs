/*
 * Edits only a key's label. It compares the trimmed text with the trimmed original, so the save
 * button is enabled only when something actually changed. Text edits hide any earlier error and
 * resync the button. Confirm validates the trimmed label and sets a true result only when
 * validation returns no problem.
 */
using System.Windows;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 改名字：只碰名字，**权限组一点不动**。
/// </summary>
public partial class CliKeyRenameDialog : Window
{
    private readonly string _before;

    public CliKeyRenameDialog(CliAccessKey key)
    {
        InitializeComponent();
        Loaded += (_, _) => WindowFitHelper.ConstrainDialog(this, 48);

        _before = (key.Label ?? "").Trim();
        // Shows the label, or the key prefix when the label is blank, followed by the prefix
        // itself.
        TbWhich.Text = (string.IsNullOrWhiteSpace(key.Label) ? key.KeyPrefix : key.Label) + " · " + key.KeyPrefix + "…";
        TbLabel.Text = key.Label ?? "";
        TbLabel.SelectAll();
        TbLabel.Focus();
        SyncSaveButton();
    }

    /// <summary>已经核过的名字（DialogResult == true 之后读）。</summary>
    public string LabelText => TbLabel.Text.Trim();

    private bool Changed => LabelText != _before;

    private void SyncSaveButton()
    {
        BtnSave.IsEnabled = Changed;
        BtnSave.Content = Changed ? "保存" : "没有改动";
    }

    private void OnLabelChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (BtnSave == null) return;   // InitializeComponent 期间 BtnSave 可能还没连上
        TbError.Visibility = Visibility.Collapsed;
        SyncSaveButton();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Repeats the Changed check so confirm never returns true for an unchanged label.
        if (!Changed) return;
        var problem = CliKeyService.ValidateLabel(LabelText);
        if (problem != null) { TbError.Text = problem; TbError.Visibility = Visibility.Visible; return; }
        DialogResult = true;
    }
}
