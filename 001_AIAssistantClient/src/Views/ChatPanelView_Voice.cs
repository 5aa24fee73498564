/*
 * Connects the voice bar to _voice. The buttons call the controller, and UpdateVoiceUI redraws the
 * bar from IsVoiceMode, RecordingState, PlayingMessageId and LiveTranscript. The main button
 * starts a recording that stops on silence only when the controller is idle and nothing is
 * playing. During a recording it stops and sends instead.
 */
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using static AIAssistantClient.Services.VoiceModeController;
// ChatPanelView 的语音交互下层：按钮点击、状态提示和气泡播放按钮。

namespace AIAssistantClient.Views;

public partial class ChatPanelView
{
    private void VoiceExitBtn_Click(object sender, RoutedEventArgs e) => _voice.ExitVoiceMode();

    private void VoiceActionBtn_Click(object sender, RoutedEventArgs e)
    {
        // In any other case, such as transcribing or idle while a message is playing, the click
        // does nothing. UpdateVoiceUI also disables the button in those states.
        switch (_voice.RecordingState)
        {
            // 开一轮连续会话；期间按同一键结束当前这段说话并发送。
            case RecordingStateKind.Idle when _voice.PlayingMessageId == null:
                // The controller drives the UI through its own state updates.
                _voice.StartRecording(autoStopOnSilence: true);
                break;
            case RecordingStateKind.Recording:
                _voice.StopRecordingAndSend();
                break;
        }
    }

    private void VoiceStopPlayBtn_Click(object sender, RoutedEventArgs e) => _voice.StopPlaying();

    // 语音状态提示直接更新 UI（非响应式设计，状态变化时主动刷新）
    private void UpdateVoiceUI()
    {
        var show = _voice.IsVoiceMode;
        VoiceBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        var playing = _voice.PlayingMessageId != null;
        VoiceStopPlayBtn.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;

        switch (_voice.RecordingState)
        {
            case RecordingStateKind.Recording:
                VoiceRecDot.Visibility = Visibility.Visible;
                // Once the live transcript has text, it replaces the prompt, so the user sees
                // their words appear while speaking.
                VoiceStatusText.Text = string.IsNullOrEmpty(_voice.LiveTranscript) ? "聆听中 · 点击结束" : _voice.LiveTranscript;
                VoiceActionBtn.IsEnabled = true;
                break;
            case RecordingStateKind.Transcribing:
                VoiceRecDot.Visibility = Visibility.Collapsed;
                VoiceStatusText.Text = string.IsNullOrEmpty(_voice.LiveTranscript) ? "正在识别…" : _voice.LiveTranscript;
                VoiceActionBtn.IsEnabled = false;
                break;
            default:
                VoiceRecDot.Visibility = Visibility.Collapsed;
                // The idle state is disabled while reading aloud, which matches the guard in
                // VoiceActionBtn_Click.
                VoiceActionBtn.IsEnabled = !playing;
                VoiceStatusText.Text = playing ? "正在朗读…" : "点击说话";
                break;
        }
    }

    private void PlayAiMessage_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose DataContext is a MessageVm counts. Playback of that message's Id and
        // Text is toggled on or off.
        if (sender is not Button b || b.DataContext is not MessageVm m) return;
        _voice.TogglePlay(m.Id, m.Text);
    }
}
