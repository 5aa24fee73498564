/*
 * Lets the user pick any of four views (front, back, left, right) and turns the picks into azimuth
 * values in degrees, with sliders setting the left and right angles. Checking or unchecking a view
 * enables or disables that view's angle row and raises ViewsChanged. Moving a slider updates its
 * degree label, but raises ViewsChanged only while that view is checked. Angles always lists the
 * views in the same order (front, back, left, right), no matter which order they were checked in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 视图选择器：多视图选择 UI 组件。
    /// 提供 4 个视图（正/背/左/右），左/右视图可调整方位角。
    /// </summary>
    public partial class MultiViewPickerControl : UserControl
    {
        // ---------- 事件 ----------
        public event EventHandler? ViewsChanged;

        // ---------- 构造 ----------
        public MultiViewPickerControl()
        {
            InitializeComponent();

            // Applies the row enable state once loaded, so the rows match the checkbox states the
            // control starts with.
            Loaded += (_, _) => UpdateAngleRowStates();
        }

        // ---------- 公开属性（对外接口，保持兼容） ----------

        /// <summary>当前选中的视图数量</summary>
        public int SelectedCount
        {
            get
            {
                // A checkbox that is null counts as unchecked, so the count ranges from 0 to 4.
                int n = 0;
                if (ChkFront?.IsChecked == true) n++;
                if (ChkBack?.IsChecked == true) n++;
                if (ChkLeft?.IsChecked == true) n++;
                if (ChkRight?.IsChecked == true) n++;
                return n;
            }
        }

        /// <summary>
        /// 获取所有选中的视图角度列表。
        /// 格式：[{ "azimuth": 0.0 }, { "azimuth": 180.0 }, { "azimuth": -45.0 }, ...]
        /// 其中 azimuth 单位为度（正=右转，负=左转）。
        /// </summary>
        public IReadOnlyList<Dictionary<string, object>> Angles
        {
            get
            {
                // Example: back checked and left checked with the slider at 30.4 gives [{azimuth:
                // 180.0}, {azimuth: -30.0}].
                var list = new List<Dictionary<string, object>>();

                if (ChkFront?.IsChecked == true)
                    list.Add(new() { ["azimuth"] = 0.0 });

                if (ChkBack?.IsChecked == true)
                    list.Add(new() { ["azimuth"] = 180.0 });

                if (ChkLeft?.IsChecked == true)
                    list.Add(new() { ["azimuth"] = -Math.Round(LeftSlider?.Value ?? 45) });

                if (ChkRight?.IsChecked == true)
                    list.Add(new() { ["azimuth"] = Math.Round(RightSlider?.Value ?? 45) });

                return list;
            }
        }

        /// <summary>
        /// 获取方位角度值列表（仅角度，不含 elevation）。
        /// </summary>
        public IReadOnlyList<double> AngleAzimuths
        {
            get
            {
                var list = new List<double>();
                foreach (var angle in Angles)
                {
                    // Angles only stores doubles, so every entry passes this test; any non-double
                    // value would be skipped.
                    if (angle.TryGetValue("azimuth", out var az) && az is double azVal)
                        list.Add(azVal);
                }
                return list;
            }
        }

        // ---------- 公开方法 ----------

        /// <summary>重置为初始状态（全部未选中）</summary>
        public void Reset()
        {
            if (ChkFront != null) ChkFront.IsChecked = false;
            if (ChkBack != null) ChkBack.IsChecked = false;
            if (ChkLeft != null) ChkLeft.IsChecked = false;
            if (ChkRight != null) ChkRight.IsChecked = false;
            // 45 is the same default that Angles uses when a slider is null.
            if (LeftSlider != null) LeftSlider.Value = 45;
            if (RightSlider != null) RightSlider.Value = 45;
            // Disables both angle rows to match the cleared checkboxes.
            UpdateAngleRowStates();
        }

        // ---------- 事件处理 ----------

        private void View_Changed(object sender, RoutedEventArgs e)
        {
            // Rows are updated before subscribers are notified.
            UpdateAngleRowStates();
            ViewsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LeftSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label shows a rounded whole number of degrees with no sign, even for the left
            // view; for example, 44.6 shows as "45°".
            if (LeftAngleText != null)
                LeftAngleText.Text = $"{(int)Math.Round(e.NewValue)}°";
            // 左视图选中时才触发通知
            if (ChkLeft?.IsChecked == true)
                ViewsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (RightAngleText != null)
                RightAngleText.Text = $"{(int)Math.Round(e.NewValue)}°";
            // 右视图选中时才触发通知
            if (ChkRight?.IsChecked == true)
                ViewsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateAngleRowStates()
        {
            // An unchecked view's slider keeps its value while its row is disabled, but Angles
            // ignores that value.
            if (LeftAngleRow != null)
                LeftAngleRow.IsEnabled = ChkLeft?.IsChecked == true;

            if (RightAngleRow != null)
                RightAngleRow.IsEnabled = ChkRight?.IsChecked == true;
        }
    }
}
