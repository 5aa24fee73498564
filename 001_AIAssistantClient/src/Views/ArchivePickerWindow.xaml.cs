/*
 * A dialog that lets the user pick a folder node inside one of the canvas views and archive a
 * task's result there. On load it fetches the view list from CanvasService if that list is empty,
 * then renders one button per view. Clicking a view resets the selection and loads that view's
 * folder map, from which a tree is built by ParentId and SortOrder. Selecting a tree node enables
 * Confirm and shows the "view / folder" path. Confirm calls ArchiveAsync with the stored task data
 * and, on a non-null node id, sets Confirmed, ResultNodeId and DialogResult true; Cancel sets
 * DialogResult false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class ArchivePickerWindow : Window
    {
        private readonly CanvasService _canvas;
        /// <summary>
        /// These task values are passed unchanged to ArchiveAsync when the user confirms.
        /// </summary>
        private readonly string _taskId, _taskType, _thumbnailUrl, _fullUrl;

        /// <summary>
        /// A view click sets the view id; only a tree selection sets the node id and title, and the
        /// node id gates the Confirm button.
        /// </summary>
        private string _selectedViewId;
        private string _selectedNodeId;
        private string _selectedNodeTitle;

        // 当前视图的 nodeId→ViewNode 映射（用于构建文件夹树）
        private Dictionary<string, ViewNode> _folderMap;

        /// <summary>
        /// Set only after a successful archive, so callers read them once ShowDialog returns true.
        /// </summary>
        public bool    Confirmed     { get; private set; }
        public string  ResultNodeId  { get; private set; }

        public ArchivePickerWindow(CanvasService canvas,
                                   string taskId, string taskType,
                                   string thumbnailUrl, string fullUrl)
        {
            _canvas       = canvas;
            _taskId       = taskId;
            _taskType     = taskType;
            _thumbnailUrl = thumbnailUrl;
            _fullUrl      = fullUrl;
            InitializeComponent();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 视图列表为空时先拉取
            ViewLoadingText.Visibility = Visibility.Visible;
            // Views already held by the CanvasService instance are reused; only an empty list
            // triggers a fetch.
            if (_canvas.Views.Count == 0)
                await _canvas.FetchViewsAsync();
            ViewLoadingText.Visibility = Visibility.Collapsed;

            BuildViewList();
        }

        private void BuildViewList()
        {
            ViewListPanel.Children.Clear();
            foreach (var view in _canvas.Views)
            {
                // Each button carries its CanvasViewModel in Tag, which ViewRow_Click reads back
                // to know which view was chosen.
                var btn = new Button
                {
                    Content = view.Name,
                    Tag = view,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(12, 7, 12, 7),
                    FontSize = 12,
                    FontFamily = App.UiFontFamily,
                    Foreground = (SolidColorBrush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                btn.Click += ViewRow_Click;
                ViewListPanel.Children.Add(btn);
            }
        }

        private async void ViewRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is CanvasViewModel view)) return;

            // 高亮选中行
            foreach (Button b in ViewListPanel.Children)
                b.Background = Equals(b.Tag, view)
                    ? (SolidColorBrush)System.Windows.Application.Current.Resources["AccentLightBrush"]
                    : Brushes.Transparent;

            // Switching views discards any earlier folder choice and keeps Confirm disabled until
            // a node in the new tree is picked.
            _selectedViewId = view.Id;
            _selectedNodeId = null;
            _selectedNodeTitle = null;
            BtnConfirm.IsEnabled = false;
            TbSelectedPath.Text  = "";

            await LoadFolderTreeAsync(view.Id);
        }

        private async System.Threading.Tasks.Task LoadFolderTreeAsync(string viewId)
        {
            SelectViewHint.Visibility  = Visibility.Collapsed;
            FolderLoadingText.Visibility = Visibility.Visible;
            FolderEmptyText.Visibility  = Visibility.Collapsed;
            FolderTree.Visibility       = Visibility.Collapsed;

            var folderMap = await _canvas.FetchFolderTreeAsync(viewId);
            // If another view was clicked while this fetch was awaited, _selectedViewId has
            // already moved on, so this stale result is dropped and the later load owns the UI.
            // For example, click A, then B before A returns: A's map arrives with viewId A, which
            // differs from B, and is ignored.
            if (viewId != _selectedViewId) return;
            _folderMap = folderMap;

            FolderLoadingText.Visibility = Visibility.Collapsed;

            // A null or empty map shows the empty text and leaves the tree hidden.
            if (_folderMap == null || _folderMap.Count == 0)
            {
                FolderEmptyText.Visibility = Visibility.Visible;
                return;
            }

            // Only nodes whose ParentId is null or empty become roots; BuildTreeItem then attaches
            // their descendants.
            FolderTree.Items.Clear();
            // 找顶层节点（无 parent_id 的节点）
            foreach (var root in _folderMap.Values
                .Where(n => string.IsNullOrEmpty(n.ParentId))
                .OrderBy(n => n.SortOrder))
            {
                FolderTree.Items.Add(BuildTreeItem(root));
            }
            FolderTree.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one item from a glyph and the node title, with fallback text when Title is null,
        /// then recurses into every map node whose ParentId equals this node's Id, ordered by
        /// SortOrder. Each call scans the whole map, so a tree of n nodes costs about n squared
        /// comparisons.
        /// </summary>
        private TreeViewItem BuildTreeItem(ViewNode node)
        {
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            header.Children.Add(new TextBlock
            {
                Text = "\uE8B7",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = (SolidColorBrush)System.Windows.Application.Current.Resources["AccentBrush"],
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            header.Children.Add(new TextBlock
            {
                Text = node.Title ?? "文件夹",
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            // The ViewNode goes into Tag so FolderTree_SelectedItemChanged can recover it from the
            // selected item.
            var item = new TreeViewItem { Header = header, Tag = node };

            // 递归添加子节点
            if (_folderMap != null)
            {
                foreach (var child in _folderMap.Values
                    .Where(n => n.ParentId == node.Id)
                    .OrderBy(n => n.SortOrder))
                {
                    item.Items.Add(BuildTreeItem(child));
                }
            }
            return item;
        }

        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!(FolderTree.SelectedItem is TreeViewItem item) || !(item.Tag is ViewNode node)) return;
            _selectedNodeId    = node.Id;
            _selectedNodeTitle = node.Title ?? "文件夹";
            BtnConfirm.IsEnabled = true;

            // When the current view is found and named, the path reads "name / title"; for
            // example, view A and folder B give "A / B". Otherwise only the folder title is shown.
            var view = _canvas.Views.FirstOrDefault(v => v.Id == _selectedViewId);
            var viewName = view?.Name ?? "";
            TbSelectedPath.Text = string.IsNullOrEmpty(viewName)
                ? _selectedNodeTitle
                : viewName + " / " + _selectedNodeTitle;
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedNodeId)) return;
            // The button stays disabled during the call so a second archive request can't be sent;
            // it is re-enabled only when the archive returns null or throws.
            BtnConfirm.IsEnabled = false;
            BtnConfirm.Content   = "归档中...";

            try
            {
                var nodeId = await _canvas.ArchiveAsync(
                    _selectedNodeId, _taskId, _taskType, _thumbnailUrl, _fullUrl);
                if (nodeId != null)
                {
                    Confirmed    = true;
                    ResultNodeId = nodeId;
                    // Setting DialogResult on a modal window closes it and makes ShowDialog return
                    // true.
                    DialogResult = true;
                }
                else
                {
                    System.Windows.MessageBox.Show(this, "归档失败，请稍后重试", "归档失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    BtnConfirm.IsEnabled = true;
                    BtnConfirm.Content   = "归档";
                }
            }
            catch
            {
                // Any exception only restores the button so the user can retry; no message is
                // shown on this path.
                BtnConfirm.IsEnabled = true;
                BtnConfirm.Content   = "归档";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
