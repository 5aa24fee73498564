/*
 * Draws a rail icon from an SVG resource that has several paths. Load pulls each path's d, fill,
 * stroke and stroke-width, parses the geometry and caches the list per resource name. Rebuild
 * stacks one WPF Path per entry on a 24x24 Canvas that this Viewbox scales. The selection flag
 * picks both which resource is loaded and how ResolveBrush colours it, so every brush or selection
 * change goes through Rebuild and replaces the whole Child.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 侧栏图标：从 SVG 文件读取多条 &lt;path&gt;，用 Canvas 分层还原（A 为常规态、B 为选中态）。
///
/// 实现：
/// - 按 SVG 里 &lt;path ... /&gt; 逐条匹配，提取 d / fill / stroke / stroke-width；
///   SvgIcon.Load 只会取第一条，多路径必须走这里。
/// - 路径定义缓存在 _cache 里，重建时不再重解析。
/// - 选中态（SetSelected）：颜色按 ResolveBrush 规则换色；SetNormalBrush 在选中态下不触发重建。
/// </summary>
public sealed class SvgRailIcon : Viewbox
{
    // 按资源名缓存解析出的 path 定义。
    private static readonly Dictionary<string, List<PathDef>?> _cache = new();
    /// <summary>
    /// Only self-closing path elements match; a path written with a separate closing tag is not
    /// picked up.
    /// </summary>
    private static readonly Regex PathRegex = new(@"<path\b[^>]*?/>", RegexOptions.Singleline);
    private static readonly Regex AttrD = new(@"\bd=""([^""]*)""", RegexOptions.Singleline);
    private static readonly Regex AttrStroke = new(@"\bstroke=""([^""]*)""");
    private static readonly Regex AttrFill = new(@"\bfill=""([^""]*)""");
    private static readonly Regex AttrStrokeWidth = new(@"\bstroke-width=""([^""]*)""");

    /// <summary>
    /// FillRaw and StrokeRaw keep the SVG's colour text, or null when the attribute is absent,
    /// empty or none, so the actual brush is chosen at build time from the current state.
    /// </summary>
    private sealed record PathDef(
        Geometry Geometry,
        string? FillRaw,
        string? StrokeRaw,
        double StrokeWidth);

    private readonly string _iconBaseName;
    private bool _selected;
    private Brush _normalBrush = Brushes.Black;
    private Brush _selectedBrush = Brushes.RoyalBlue;

    public SvgRailIcon(string iconBaseName, double size)
    {
        _iconBaseName = iconBaseName;
        Width = size;
        Height = size;
        Stretch = Stretch.Uniform;
        Rebuild();
    }

    public void SetNormalBrush(Brush brush)
    {
        _normalBrush = brush;
        // Selected rendering never reads _normalBrush, so rebuilding here would give the same
        // visual.
        if (!_selected) Rebuild();
    }

    public void SetSelected(bool selected, Brush normalBrush, Brush selectedBrush)
    {
        _selected = selected;
        _normalBrush = normalBrush;
        _selectedBrush = selectedBrush;
        Rebuild();
    }

    private void Rebuild()
    {
        // The state is a suffix on the resource name: base name chat loads chatA normally and
        // chatB when selected, so the two files can differ in shape as well as colour.
        var variant = _selected ? "B" : "A";
        var paths = Load(_iconBaseName + variant);

        // The fixed 24x24 canvas keeps each path at its SVG coordinates and gives the Viewbox a
        // stable size to scale; at size 36 everything, stroke widths included, is drawn 1.5 times
        // larger.
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24,
            Background = Brushes.Transparent
        };

        // Load never returns null; a missing or unreadable resource yields an empty list and so an
        // empty transparent canvas.
        foreach (var pathDef in paths!)
        {
            var geom = pathDef.Geometry;
            var path = new System.Windows.Shapes.Path
            {
                Data = geom,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };

            if (pathDef.FillRaw is not null)
                path.Fill = ResolveBrush(pathDef.FillRaw);
            if (pathDef.StrokeRaw is not null)
            {
                path.Stroke = ResolveBrush(pathDef.StrokeRaw);
                path.StrokeThickness = pathDef.StrokeWidth;
            }

            canvas.Children.Add(path);
        }

        Child = canvas;
    }

    /// <summary>
    /// 常规态下所有色值统一用 _normalBrush；选中态下强调色 #4366F7 换成 _selectedBrush，
    /// 其余色值按 SVG 原样输出，无法解析时回落 _selectedBrush。
    /// </summary>
    private Brush ResolveBrush(string raw)
    {
        // In the normal state every fill and stroke collapses to one brush, whatever colours the
        // SVG names.
        if (!_selected) return _normalBrush;

        if (raw.Equals("#4366F7", System.StringComparison.OrdinalIgnoreCase))
            return _selectedBrush;

        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(raw)!);
        }
        catch
        {
            return _selectedBrush;
        }
    }

    private static List<PathDef> Load(string resourceName)
    {
        if (_cache.TryGetValue(resourceName, out var hit)) return hit!;

        var result = new List<PathDef>();
        try
        {
            var uri = new System.Uri($"pack://application:,,,/Resources/aiTools/icon/{resourceName}.svg");
            var info = Application.GetResourceStream(uri);
            if (info is not null)
            {
                using var reader = new StreamReader(info.Stream);
                var xml = reader.ReadToEnd();
                foreach (Match pathMatch in PathRegex.Matches(xml))
                {
                    var full = pathMatch.Value;
                    var dMatch = AttrD.Match(full);
                    // Paths without a usable d are dropped, and a d that fails to parse skips only
                    // that path rather than the whole icon.
                    if (!dMatch.Success || string.IsNullOrWhiteSpace(dMatch.Groups[1].Value))
                        continue;

                    Geometry geom;
                    try
                    {
                        geom = Geometry.Parse(dMatch.Groups[1].Value);
                    }
                    catch
                    {
                        continue;
                    }
                    geom.Freeze();

                    // Groups[1] of a failed match is an empty string, which the next lines treat
                    // the same as a missing attribute.
                    var strokeValue = AttrStroke.Match(full).Groups[1].Value;
                    var fillValue = AttrFill.Match(full).Groups[1].Value;
                    string? strokeRaw = !string.IsNullOrEmpty(strokeValue) && strokeValue != "none" ? strokeValue : null;
                    string? fillRaw = !string.IsNullOrEmpty(fillValue) && fillValue != "none" ? fillValue : null;
                    // 既无填充也无描边时给一个默认描边色，否则该 path 不可见。
                    if (fillRaw is null && strokeRaw is null)
                        strokeRaw = "#21252E";

                    // Stroke width falls back to 1.3 canvas units when the path sets none.
                    var width = 1.3;
                    var widthMatch = AttrStrokeWidth.Match(full);
                    if (widthMatch.Success)
                        double.TryParse(widthMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width);

                    result.Add(new PathDef(geom, fillRaw, strokeRaw, width));
                }
            }
        }
        catch { }

        // Empty results are cached as well, so a missing resource is looked up only once per name.
        _cache[resourceName] = result;
        return result;
    }
}
