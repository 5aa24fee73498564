using System.Windows.Media;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views
{
    /// <summary>公司项目列表的一行：名称 + 状态文字，状态色按当前主题取（CompanyProjectStatus）。</summary>
    public sealed class CompanyProjectRow
    {
        /// <summary>
        /// The brush is fixed when the row is built, so rows must be rebuilt to pick up a theme
        /// change.
        /// </summary>
        public CompanyProjectRow(CompanyProject project, bool dark)
        {
            Project = project;
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(CompanyProjectStatus.ColorOf(project.Status, dark)));
            // Frozen so the brush is read-only and can be used from any thread.
            brush.Freeze();
            StatusBrush = brush;
        }

        public CompanyProject Project { get; }
        public string Id => Project.Id;
        public string Name => Project.Title;
        public string StatusText => Project.StatusLabel;
        public Brush StatusBrush { get; }
    }

    /// <summary>「我的待办」行：OverdueCount 为 null 表示总数还没回来，行内不显示数字。</summary>
    public sealed record MyTodosRow(int? OverdueCount);
}
