/*
 * Mirrors an ObservableCollection of ChatMessage as MessageVm items for binding, replaying each
 * source change on the UI thread. Streaming Replace notices are merged: the first frame is shown
 * at once. Later frames wait in _pendingStream until a DispatcherTimer tick, and its interval
 * grows with message length. Other changes first apply or drop the waiting frame to keep order.
 * After every change, the last finished reply receives its regenerate source. StreamFlushed fires
 * after each applied streaming frame.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

public class MessageVmCollection : ObservableCollection<MessageVm>
{
    private readonly Func<string, bool>? _speakingProbe;
    /// <summary>
    /// Together with _pendingStream this holds at most one waiting frame; the timer runs only while
    /// frames keep coming.
    /// </summary>
    private readonly DispatcherTimer _streamTimer;
    private ChatMessage? _pendingStream;

    public event Action? StreamFlushed;

    public MessageVmCollection(
        ObservableCollection<ChatMessage> source,
        Func<string, bool>? speakingProbe = null)
    {
        _speakingProbe = speakingProbe;
        _streamTimer = new DispatcherTimer(DispatcherPriority.Normal);
        // A tick with nothing waiting stops the timer, so it idles for one interval after the last
        // frame and then stops.
        _streamTimer.Tick += (_, _) =>
        {
            if (_pendingStream == null)
            {
                _streamTimer.Stop();
                return;
            }
            ApplyPendingStream();
        };
        foreach (var m in source) Add(Make(m, null));
        RefreshRegenerateSource();
        source.CollectionChanged += (_, e) =>
        {
            // Changes raised on other threads are marshalled synchronously to the dispatcher;
            // without a running application they are ignored.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            if (dispatcher.CheckAccess()) OnSourceCollectionChanged(e);
            else dispatcher.Invoke(() => OnSourceCollectionChanged(e));
        };
    }

    /// <summary>
    /// prev：被原地替换的旧 VM——它已播过折叠动画的行状态会随新 VM 走，不再闪一下。
    /// </summary>
    private MessageVm Make(ChatMessage m, MessageVm? prev = null) =>
        new(m, prev) { SpeakingProbe = _speakingProbe };

    /// <summary>
    /// 「刚才新发出的」才滑入：只有 Add 末尾附加时置位。CLI 导入 / 加载历史在中间插入，
    /// 正好落在视口开头 → 不该触发滑入。直接改属性（不经 Replace），VM 保持稳定。
    /// </summary>
    private static void MarkJustArrived(MessageVm vm)
    {
        vm.JustArrived = true;
        // Cleared at Background priority, after higher-priority rendering work, so the slide-in
        // plays once and later re-templating does not replay it.
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => vm.JustArrived = false);
    }

    /// <summary>流式帧合并：同一条消息的快速 Replace 只保留最后一个，按节流间隔落地。</summary>
    private void QueueStreamingReplace(ChatMessage msg)
    {
        // 换了一条消息：先把上一条的尾帧吐出来，别吞掉
        if (_pendingStream != null && _pendingStream.Id != msg.Id)
        {
            // A waiting frame for a different message is applied first, so that message's last
            // frame is not lost.
            ApplyPendingStream();
        }
        _pendingStream = msg;
        // While the timer runs, the new frame simply overwrites the waiting one, and only the
        // newest reaches the next tick.
        if (_streamTimer.IsEnabled)
        {
            // 已在等下一帧
            return;
        }
        // 第一帧立刻画（用户得马上看到开始显示），之后按节流间隔合并
        ApplyPendingStream();
        _streamTimer.Start();
    }

    /// <summary>按消息长度算下一帧间隔：60ms 起，随长度线性加长，上限 400ms</summary>
    private static TimeSpan ThrottleFor(ChatMessage m)
    {
        var len = m.Text?.Length ?? 0;
        // Example: 4,000 characters give 60 + 100 = 160 ms, and the 400 ms cap is reached at
        // 13,600 characters.
        return TimeSpan.FromMilliseconds(Math.Min(60 + len / 40.0, 400));
    }

    private void ApplyPendingStream()
    {
        var msg = _pendingStream;
        _pendingStream = null;
        if (msg == null) return;
        // The interval comes from the frame being applied, so the next wait reflects the current
        // length.
        _streamTimer.Interval = ThrottleFor(msg);
        var sourceIndex = -1;
        // Searched from the end by Id; a frame whose message is no longer present is dropped.
        for (var i = Count - 1; i >= 0; i--)
        {
            if (this[i].Id == msg.Id) { sourceIndex = i; break; }
        }
        if (sourceIndex < 0) return;
        // The old VM is passed as prev so decoded attachments carry over.
        this[sourceIndex] = Make(msg, this[sourceIndex]);
        RefreshRegenerateSource();
        StreamFlushed?.Invoke();
    }

    /// <summary>把等着合并的尾帧立刻落地</summary>
    private void FlushStreamNow()
    {
        _streamTimer.Stop();
        ApplyPendingStream();
    }

    private void DropPendingStream()
    {
        _streamTimer.Stop();
        _pendingStream = null;
    }

    /// <summary>只有末条是已完成的回答时，才把紧邻的上一条提问作为可重新生成的源交给它</summary>
    private void RefreshRegenerateSource()
    {
        string? src = null;
        var last = Count > 0 ? this[Count - 1] : null;
        // Uses only the nearest earlier user message, and a blank one gives no source. Every other
        // VM gets null.
        if (last != null && last.IsAssistant && last.IsNotStreaming)
        {
            for (var i = Count - 2; i >= 0; i--)
            {
                if (!this[i].IsUser) continue;
                var text = this[i].Text?.Trim();   // 与界面 Trim 后展示同口径
                src = string.IsNullOrEmpty(text) ? null : text;
                break;
            }
        }
        foreach (var vm in this)
            vm.SetRegenerateSource(ReferenceEquals(vm, last) ? src : null);
    }

    private void OnSourceCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Reset 丢弃待合并帧；其它非 Replace 变更先把待合并帧落地，保证顺序
        if (e.Action == NotifyCollectionChangedAction.Reset) DropPendingStream();
        else if (e.Action != NotifyCollectionChangedAction.Replace) FlushStreamNow();
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                if (e.NewItems != null)
                {
                    // A starting index of -1, or one past the current count, appends.
                    var idx = e.NewStartingIndex >= 0 ? Math.Min(e.NewStartingIndex, Count) : Count;
                    foreach (ChatMessage msg in e.NewItems)
                    {
                        // atEnd is checked per item, so each message of a multi-item append at the
                        // end gets the slide-in.
                        var atEnd = idx >= Count;   // 在末尾附加 = 真正的新消息
                        var vm = Make(msg);
                        Insert(idx++, vm);
                        if (atEnd) MarkJustArrived(vm);
                    }
                }
                break;
            case NotifyCollectionChangedAction.Remove:
                if (e.OldItems != null)
                    foreach (ChatMessage msg in e.OldItems)
                    {
                        // Removal is by Id rather than index, and only the first matching VM is
                        // removed.
                        var vm = this.FirstOrDefault(v => v.Id == msg.Id);
                        if (vm != null) Remove(vm);
                    }
                break;
            case NotifyCollectionChangedAction.Replace:
                if (e.NewItems != null && e.OldStartingIndex >= 0)
                {
                    for (var i = 0; i < e.NewItems.Count; i++)
                    {
                        var newMsg = (ChatMessage)e.NewItems[i]!;
                        // Streaming frames ignore the event index and go through the throttle,
                        // which finds the target by Id.
                        if (newMsg.IsStreaming)
                        {
                            // 流式期间的 Replace 走合并节流
                            QueueStreamingReplace(newMsg);
                        }
                        else
                        {
                            // A finished message cancels its waiting frame, so an older streaming
                            // frame cannot overwrite the final one later.
                            if (_pendingStream?.Id == newMsg.Id) DropPendingStream();
                            // Replace indices beyond the current count are ignored.
                            if (e.OldStartingIndex + i < Count)
                            {
                                var prev = this[e.OldStartingIndex + i];
                                this[e.OldStartingIndex + i] = Make(newMsg, prev);
                            }
                        }
                    }
                }
                break;
            case NotifyCollectionChangedAction.Reset:
                Clear();
                break;
        }
        RefreshRegenerateSource();
    }
}
