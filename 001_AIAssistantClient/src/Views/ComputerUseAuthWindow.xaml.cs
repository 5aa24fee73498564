/*
 * Shows running applications that have a visible main window and lets the user mark each one as
 * authorized. The authorization set lives in AppState, not in the list. LoadAppsAsync scans
 * processes on a worker thread and then fills an observable collection on the UI thread, which a
 * CollectionViewSource wraps for search filtering. Each AppItem reads and writes its flag straight
 * through AppState, so the bulk actions and the status line all work on the same set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Runtime.InteropServices;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

public partial class ComputerUseAuthWindow : Window
{
    private readonly AppState _appState;
    private readonly ObservableCollection<AppItem> _apps = [];
    /// <summary>
    /// Wraps _apps so the search box can filter the view without changing the collection itself.
    /// </summary>
    private CollectionViewSource _viewSource = new();

    public ComputerUseAuthWindow(AppState appState)
    {
        _appState = appState;
        InitializeComponent();

        _viewSource.Source = _apps;
        AppList.ItemsSource = _viewSource.View;

        Loaded += async (_, _) => await LoadAppsAsync();
    }

    private async Task LoadAppsAsync()
    {
        // Enumeration runs off the UI thread. The finished list is added to _apps afterwards,
        // because a collection bound in WPF has to be changed on the dispatcher thread.
        var items = await Task.Run(() =>
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<AppItem>();

            foreach (var p in Process.GetProcesses())
            {
                // Reading properties of a process that has exited or denies access can throw; the
                // empty catch skips such entries.
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    var windowTitle = p.MainWindowTitle;
                    if (string.IsNullOrWhiteSpace(windowTitle)) continue;

                    var name = p.ProcessName;
                    if (name.Equals("explorer", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.StartsWith("swork", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Contains("Helper", StringComparison.OrdinalIgnoreCase)) continue;
                    // Entries are deduplicated case-insensitively by process name, so when several
                    // instances run, only the first one seen is listed.
                    if (!seen.Add(name)) continue;

                    // A title longer than 60 characters is replaced by the process name; a
                    // 70-character title, for example, is shown as the process name.
                    var displayName = !string.IsNullOrWhiteSpace(windowTitle) && windowTitle.Length <= 60
                        ? windowTitle
                        : name;
                    result.Add(new AppItem(name, displayName, _appState));
                }
                catch { }
            }

            // Sorted by display name, which is the value Name holds.
            return result.OrderBy(a => a.Name).ToList();
        });

        TbLoading.Visibility = Visibility.Collapsed;
        AppList.Visibility = Visibility.Visible;

        foreach (var item in items)
            _apps.Add(item);

        UpdateStatusText();
    }

    private void UpdateStatusText()
    {
        var count = _appState.AuthorizedApps.Count;
        // An empty set is labelled as allowing every app.
        TbAuthStatus.Text = count == 0 ? "未设置限制（允许全部）" : $"{count} 个标识已授权";
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = TbSearch.Text.Trim();
        // Matches against the display name, not ProcessName. A null filter shows every item.
        _viewSource.View.Filter = string.IsNullOrEmpty(query)
            ? null
            : obj => obj is AppItem a && a.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void OnAppAuthChanged(object sender, RoutedEventArgs e)
    {
        UpdateStatusText();
    }

    private void OnAllowAll(object sender, RoutedEventArgs e)
    {
        // Only the apps currently listed are authorized, through one AuthorizeApp call per item
        // via the setter.
        foreach (var app in _apps)
            app.IsAuthorized = true;
        UpdateStatusText();
    }

    private void OnClearAll(object sender, RoutedEventArgs e)
    {
        // Clears the whole set, including names not in this list. Each item then re-raises
        // IsAuthorized so its binding re-reads the now-empty set.
        _appState.ClearAuthorizedApps();
        foreach (var app in _apps)
            app.RaiseIsAuthorizedChanged();
        UpdateStatusText();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

public class AppItem : INotifyPropertyChanged
{
    private readonly AppState _appState;

    public string ProcessName { get; }
    public string Name { get; }

    public bool IsAuthorized
    {
        // There is no local copy: the getter queries AppState each time, so changes made elsewhere
        // show up only after a PropertyChanged notification.
        get => _appState.AuthorizedApps.Contains(ProcessName);
        set
        {
            if (value) _appState.AuthorizeApp(ProcessName);
            else _appState.RevokeApp(ProcessName);
            // Raised on every set, even when the value did not change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAuthorized)));
        }
    }

    public void RaiseIsAuthorizedChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAuthorized)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppItem(string processName, string displayName, AppState appState)
    {
        ProcessName = processName;
        Name = displayName;
        _appState = appState;
    }
}
