/*
 * AssistBtn_Click sends the input text to _conv.RequestInputAssistAsync and acts on the first
 * outcome that applies: open a parameter panel, show recognised and missing fields, replace the
 * input with optimized text, or report that nothing needs changing. _inputAssistLoading blocks
 * overlapping requests, and SetAssistBtnLoading swaps the button's template icon for a spinner in
 * the meantime. After a replacement, an undo pill stays up for six seconds.
 * _inputAssistUndoOriginal holds the earlier text, and _inputAssistSuppressTextChangedHide is set
 * around each programmatic change to InputBox.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantClient.Views;

// 发送前智能调整：参数面板 / 补槽面板 / 已优化文本条
public partial class ChatPanelView
{
    private async void AssistBtn_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text?.Trim() ?? "";
        // Blank input, or a request still in flight, makes the click do nothing.
        if (string.IsNullOrEmpty(text) || _inputAssistLoading) return;

        _inputAssistLoading = true;
        AssistBtn.IsEnabled = false;
        SetAssistBtnLoading(true);
        // A new request drops any undo still pending from an earlier optimization.
        HideInputAssistUndoPill();

        InputAssistTitle.Text = "正在分析…";
        InputAssistMissingPanel.Visibility = Visibility.Collapsed;
        InputAssistBar.Visibility = Visibility.Visible;

        Models.InputAssistResult? result = null;
        try
        {
            result = await _conv.RequestInputAssistAsync(text, _chat.CurrentSessionId);
        }
        catch
        {
            // A thrown exception and a null result lead to the same path: hide the bar and show a
            // short notice.
            result = null;
        }

        // The loading flag is cleared before UpdateSendBtn, so the send button state reflects that
        // the request is finished.
        _inputAssistLoading = false;
        UpdateSendBtn();

        if (result == null)
        {
            SetAssistBtnLoading(false);
            InputAssistBar.Visibility = Visibility.Collapsed;
            _appState.ShowBubble("暂时没能给出建议，请稍后再试", Models.BubbleType.Info, 2500);
            return;
        }

        // 意图命中注册参数面板 → 走 OpenParamPanelAsync
        if (result.Panel is { } panel &&
            await _chat.OpenParamPanelAsync(panel.Skill, panel.Prefilled, _chat.CurrentSessionId))
        {
            SetAssistBtnLoading(false);
            InputAssistBar.Visibility = Visibility.Collapsed;
            return;
        }

        var hasMissing = result.MissingFields is { Count: > 0 };
        var hasFilled = result.FilledFields is { Count: > 0 };

        if (hasMissing || hasFilled)
        {
            InputAssistMissingPanel.Visibility = Visibility.Visible;

            if (hasFilled)
            {
                // Each entry uses Label, or Name when Label is empty, plus the value if there is
                // one. For example, (Label "amount", Value "300") and (Name "date", no value) give
                // "已识别：amount 300  ·  date".
                InputAssistFilledText.Text = "已识别：" + string.Join("  ·  ",
                    result.FilledFields!.Select(f =>
                    {
                        var name = string.IsNullOrEmpty(f.Label) ? f.Name : f.Label;
                        return string.IsNullOrEmpty(f.Value) ? name : $"{name} {f.Value}";
                    }));
                InputAssistFilledText.Visibility = Visibility.Visible;
            }
            else
            {
                InputAssistFilledText.Visibility = Visibility.Collapsed;
            }

            // Setting null when nothing is missing clears a list left over from an earlier
            // request.
            InputAssistFieldsList.ItemsSource = hasMissing ? result.MissingFields : null;

            if (hasMissing)
            {
                InputAssistTitle.Text = "补充这几项更准确：";
                InputAssistQuestion.Text = "点击直接输入";
            }
            else
            {
                InputAssistTitle.Text = "已识别到单据信息";
                InputAssistQuestion.Text = "信息已齐，可直接发送";
            }

            // This is the only outcome that leaves the bar open. Every other branch collapses it.
            SetAssistBtnLoading(false);
            return;
        }

        // 仅优化输入框文本
        if (!string.IsNullOrWhiteSpace(result.OptimizedText))
        {
            InputAssistBar.Visibility = Visibility.Collapsed;
            ApplyOptimizedText(result.OptimizedText!);
            SetAssistBtnLoading(false);
            return;
        }

        InputAssistBar.Visibility = Visibility.Collapsed;
        _appState.ShowBubble("当前输入已经挺清楚了", Models.BubbleType.Info, 2500);
        SetAssistBtnLoading(false);
    }

    private void InputAssistCloseBtn_Click(object sender, RoutedEventArgs e)
    {
        InputAssistBar.Visibility = Visibility.Collapsed;
    }

    private void OnAssistFieldClick(object sender, RoutedEventArgs e)
    {
        // The field travels in the button's Tag. Its Label is used, with Name as the fallback, and
        // a field with neither is ignored.
        if (sender is not Button { Tag: Models.MissingField f }) return;
        var label = string.IsNullOrEmpty(f.Label) ? f.Name : f.Label;
        if (string.IsNullOrEmpty(label)) return;

        var current = InputBox.Text ?? "";
        // A newline is added only when the box has text that does not already end with one. For
        // example, "buy" becomes "buy\n" followed by the label and "：", with the caret at the end.
        var sep = current.Length == 0 || current.EndsWith("\n") ? "" : "\n";
        InputBox.Text = current + sep + label + "：";
        InputBox.CaretIndex = InputBox.Text.Length;
        InputBox.Focus();
    }

    private void ApplyOptimizedText(string optimized)
    {
        // The earlier text is saved before it is overwritten, so the undo pill can restore it
        // exactly.
        _inputAssistUndoOriginal = InputBox.Text ?? "";
        _inputAssistSuppressTextChangedHide = true;
        InputBox.Text = optimized;
        InputBox.CaretIndex = InputBox.Text.Length;
        InputBox.Focus();
        _inputAssistSuppressTextChangedHide = false;

        InputAssistUndoLabel.Text = "已优化";
        ShowInputAssistUndoPill();
    }

    private void ShowInputAssistUndoPill()
    {
        InputAssistUndoPill.Visibility = Visibility.Visible;
        _inputAssistUndoTimer ??= new System.Windows.Threading.DispatcherTimer();
        _inputAssistUndoTimer.Stop();
        // Stopping and then restarting gives a fresh full six seconds on every call.
        _inputAssistUndoTimer.Interval = TimeSpan.FromSeconds(6);
        _inputAssistUndoTimer.Tick -= OnInputAssistUndoTimerTick;
        _inputAssistUndoTimer.Tick += OnInputAssistUndoTimerTick;
        _inputAssistUndoTimer.Start();
    }

    private void OnInputAssistUndoTimerTick(object? sender, EventArgs e)
    {
        HideInputAssistUndoPill();
    }

    private void SetAssistBtnLoading(bool loading)
    {
        // Before the button's template is applied, the spinner and icon parts cannot be found, so
        // nothing changes.
        if (AssistBtn.Template == null) return;
        var spinner = AssistBtn.Template.FindName("AssistSpinner", AssistBtn) as System.Windows.Controls.Canvas;
        var iconPath = AssistBtn.Template.FindName("AssistBtnIconInner", AssistBtn) as System.Windows.Shapes.Path;
        if (spinner != null) spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        if (iconPath != null) iconPath.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
        Helpers.IdleAwareAnimation.SetSpinning(spinner, loading, 0.8);
    }

    private void HideInputAssistUndoPill()
    {
        _inputAssistUndoTimer?.Stop();
        InputAssistUndoPill.Visibility = Visibility.Collapsed;
        // Clearing the saved text here is why OnAssistUndoClick reads it before calling this
        // method.
        _inputAssistUndoOriginal = "";
    }

    private void OnAssistUndoClick(object sender, RoutedEventArgs e)
    {
        var restore = _inputAssistUndoOriginal;
        _inputAssistSuppressTextChangedHide = true;
        InputBox.Text = restore;
        InputBox.CaretIndex = InputBox.Text.Length;
        InputBox.Focus();
        _inputAssistSuppressTextChangedHide = false;
        HideInputAssistUndoPill();
    }

    private void OnAssistUndoDismissClick(object sender, RoutedEventArgs e)
    {
        HideInputAssistUndoPill();
    }
}
