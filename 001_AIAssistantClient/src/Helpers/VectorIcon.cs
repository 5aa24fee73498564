/*
 * Builds scalable icons from the path strings that SceneIconPaths.Get returns for a name. Compose
 * layers an even-odd filled Path and a round-capped stroked Path on a grid the size of
 * SceneIconPaths.Canvas. GeometryFor parses and caches each frozen Geometry, and Box scales the
 * grid to the requested size. Make paints with a fixed brush, while MakeThemed uses a resource
 * reference that follows theme changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 把 SceneIconPaths 里的 24x24 线性图标烤成可缩放的矢量对象。
/// 走 Viewbox 缩放，多大尺寸都无缺损。
/// </summary>
public static class VectorIcon
{
    /// <summary>
    /// Keyed by the exact string passed to Geometry.Parse, including any fill-rule prefix, and
    /// locked on every access.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Cache = new(System.StringComparer.Ordinal);

    private static Geometry GeometryFor(string d, bool evenOdd)
    {
        // 仅当 fill-rule 是 evenodd 时前缀 "F0"，让 Geometry.Parse 整体取 evenodd 填充；
        // 其他情况保留默认 nonzero 不变。两者存入同一缓存键空间但前缀不同，互不冲突。
        var key = (evenOdd ? "F0 " : "") + d;
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var hit)) return hit;
            var geom = Geometry.Parse(key);
            // Frozen geometry can be shared by every Path that uses the same key, across threads.
            geom.Freeze();
            Cache[key] = geom;
            return geom;
        }
    }

    /// <summary>
    /// 创建矢量图标对象（Grid 包 Path + Viewbox）。size 是显示边长。
    /// fill 与 stroke 都使用同一个 brush。
    /// </summary>
    public static FrameworkElement Make(string name, double size, Brush brush, double thickness = 1.7)
        => Box(Compose(name, thickness, brush, brushKey: null), size);

    /// <summary>
    /// 同 Make，但把 brush 绑到主题资源 key（"TextPrimaryBrush" / "TextWeakBrush" 等），
    /// Path 的 Fill/Stroke 通过 SetResourceReference 动态引用，资源一换就自动套用新色值。
    /// </summary>
    public static FrameworkElement MakeThemed(string name, double size,
        string brushKey, double thickness = 1.7)
        => Box(Compose(name, thickness, brush: null, brushKey: brushKey), size);

    private static Grid Compose(string name, double thickness,
        Brush? brush, string? brushKey)
    {
        var i = Models.SceneIconPaths.Get(name);
        var grid = new Grid { Width = Models.SceneIconPaths.Canvas, Height = Models.SceneIconPaths.Canvas };
        // An empty Fill or Stroke string skips that layer, so an icon may have only one of them.
        if (i.Fill.Length > 0)
        {
            // Stretch None with an explicit canvas size keeps path coordinates unscaled inside the
            // grid, so fill and stroke line up; only the outer Viewbox scales.
            var f = new Path { Data = GeometryFor(i.Fill, evenOdd: true) };
            f.Stretch = Stretch.None;
            // 显式 24x24，锁死画布。
            f.Width = Models.SceneIconPaths.Canvas;
            f.Height = Models.SceneIconPaths.Canvas;
            if (brushKey is not null)
                f.SetResourceReference(Path.FillProperty, brushKey);
            else
                f.Fill = brush;
            grid.Children.Add(f);
        }
        if (i.Stroke.Length > 0)
        {
            var s = new Path { Data = GeometryFor(i.Stroke, evenOdd: false) };
            // Thickness is in canvas units and scales with the icon: if Canvas is 24, the default
            // 1.7 at size 48 draws 3.4 pixels wide.
            s.StrokeThickness = thickness;
            s.StrokeStartLineCap = s.StrokeEndLineCap = PenLineCap.Round;
            s.StrokeLineJoin = PenLineJoin.Round;
            s.Fill = null;
            s.Stretch = Stretch.None;
            s.Width = Models.SceneIconPaths.Canvas; // 同 f 大小，显式锁定画布
            s.Height = Models.SceneIconPaths.Canvas;
            if (brushKey is not null)
                s.SetResourceReference(Path.StrokeProperty, brushKey);
            else
                s.Stroke = brush;
            grid.Children.Add(s);
        }
        return grid;
    }

    private static Viewbox Box(FrameworkElement canvas, double size)
    {
        return new Viewbox
        {
            Child = canvas,
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
