/*
 * Keeps up to 100 trip conversations, newest first, in memory and in one JSON file under the
 * user's local application data folder, through a single shared instance. The constructor creates
 * the folder and loads the file once. Upsert and Delete change the observable list, and
 * PersistIndex then queues a write of a snapshot behind the previous write. Every change to the
 * list is raised again as PropertyChanged for Sessions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AIAssistantClient.Services;

/// <summary>
/// 行程助手历史会话的本地存储。
/// 位置：LocalApplicationData\SyneRen\travel_sessions\index.json
///   会话列表（标题、时间、消息），整体写入一个文件
/// </summary>
public class TravelSessionStore : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Lazy builds the one instance on the first read of Instance.
    /// </summary>
    private static readonly Lazy<TravelSessionStore> _inst = new(() => new TravelSessionStore());
    public static TravelSessionStore Instance => _inst.Value;

    private readonly string _indexPath;
    private readonly object _writeLock = new();
    /// <summary>
    /// Tail of the write chain; each new write is attached after it.
    /// </summary>
    private Task _lastWrite = Task.CompletedTask;
    private readonly ObservableCollection<TravelSessionSummary> _sessions = new();
    public IReadOnlyList<TravelSessionSummary> Sessions => _sessions;

    private TravelSessionStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyneRen", "travel_sessions");
        Directory.CreateDirectory(dir);
        _indexPath = Path.Combine(dir, "index.json");
        _sessions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Sessions));
        LoadIndex();
    }

    /// <summary>
    /// 将当前消息列表保存为一条会话记录。
    /// 没有用户提问的会话不保存。
    /// </summary>
    public void Upsert(Guid sessionId, IEnumerable<TravelMessage> messages)
    {
        // Messages still streaming or blank are dropped. The saved record keeps both roles, while
        // the user messages alone decide whether to save and supply the title.
        var sourceMessages = messages
            .Where(m => !m.IsStreaming && !string.IsNullOrWhiteSpace(m.Text))
            .Select(m => new StoredTravelMessage(m.IsUser ? "user" : "assistant", m.Text))
            .ToList();

        // 只取用户提问
        var storedMessages = sourceMessages.Where(m => m.Role == "user").ToList();

        // 至少有一条用户提问才保留
        if (storedMessages.Count == 0) return;

        // 生成标题：取首条用户消息的前50字（优先取首行）
        var title = (storedMessages.First().Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "未命名行程").Trim();
        // Example: an 80-character first line gives a 50-character title.
        if (title.Length > 50) title = title[..50];

        var existing = _sessions.FirstOrDefault(s => s.Id == sessionId);
        // An update keeps the original creation time.
        var createdAt = existing?.CreatedAt ?? DateTime.Now;

        var summary = new TravelSessionSummary
        {
            Id = sessionId,
            Title = title,
            CreatedAt = createdAt,
            Messages = sourceMessages
        };

        // An updated session keeps its position in the list.
        if (existing != null)
        {
            var idx = _sessions.IndexOf(existing);
            _sessions[idx] = summary;
        }
        else
        {
            // New sessions go to the front, so when the trim below takes the list past 100, the
            // oldest entries at the end are removed.
            _sessions.Insert(0, summary);
        }
        while (_sessions.Count > 100) _sessions.RemoveAt(_sessions.Count - 1);

        PersistIndex();
    }

    /// <summary>
    /// Removes by reference. The file is rewritten even when nothing was removed.
    /// </summary>
    public void Delete(TravelSessionSummary summary)
    {
        _sessions.Remove(summary);
        PersistIndex();
    }

    /// <summary>
    /// A missing file leaves the list empty. A read or parse failure is swallowed, and any sessions
    /// added before it stay loaded.
    /// </summary>
    private void LoadIndex()
    {
        try
        {
            if (!File.Exists(_indexPath)) return;
            var json = File.ReadAllText(_indexPath);
            var list = JsonSerializer.Deserialize<List<TravelSessionSummary>>(json);
            if (list != null)
            {
                foreach (var s in list)
                {
                    // 首行作标题，兼容老数据
                    if (string.IsNullOrWhiteSpace(s.Title))
                    {
                        var firstUser = s.Messages.FirstOrDefault(m => m.Role == "user");
                        s.Title = firstUser?.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault()?.Trim() ?? "未命名行程";
                        if (s.Title.Length > 50) s.Title = s.Title[..50];
                    }
                    _sessions.Add(s);
                }
            }
        }
        catch { }
    }

    private void PersistIndex()
    {
        // The list is copied on the calling thread, so the write reflects the list as it was at
        // this call.
        var snapshot = _sessions.ToList();
        // Writes run fire-and-forget and errors are ignored; quick saves are queued and finish in
        // call order.
        lock (_writeLock)
        {
            // A continuation runs whether or not the previous write failed. TaskScheduler.Default
            // runs it on the thread pool rather than on the caller's scheduler.
            _lastWrite = _lastWrite.ContinueWith(_ =>
            {
                try
                {
                    var json = JsonSerializer.Serialize(snapshot);
                    File.WriteAllText(_indexPath, json);
                }
                catch { }
            }, TaskScheduler.Default);
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
