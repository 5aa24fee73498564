/*
 * Turns a named SVG resource into a square icon. Load reads the file from the application's
 * resources, takes the first d attribute it finds, parses it into a frozen Geometry and caches it
 * by name. Build then wraps that geometry in a filled Path inside a Viewbox of the requested size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIAssistantClient.Helpers;

public static class SvgIcon
{
    /// <summary>
    /// Maps resource names to parsed geometry; a null entry records a missing or unparsable icon so
    /// it is not read again.
    /// </summary>
    private static readonly Dictionary<string, Geometry?> _cache = new();
    private static readonly Regex AttrD = new(@"\bd=""([^""]*)""", RegexOptions.Singleline);

    public static UIElement Build(string resourceName, Brush fill, double size)
    {
        var geom = Load(resourceName);
        var path = new System.Windows.Shapes.Path { Fill = fill };
        // With no geometry the Path stays empty, so the icon still takes up its size but draws
        // nothing.
        if (geom != null) path.Data = geom;

        var host = new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform
        };
        host.Child = path;
        return host;
    }

    private static Geometry? Load(string resourceName)
    {
        if (_cache.TryGetValue(resourceName, out var hit)) return hit;

        Geometry? geom = null;
        try
        {
            var uri = new Uri($"pack://application:,,,/Resources/icons/{resourceName}.svg");
            var info = Application.GetResourceStream(uri);
            if (info != null)
            {
                using var r = new StreamReader(info.Stream);
                var xml = r.ReadToEnd();
                var m = AttrD.Match(xml);
                if (m.Success)
                {
                    geom = Geometry.Parse(m.Groups[1].Value);
                    geom.Freeze();
                }
            }
        }
        catch { }

        _cache[resourceName] = geom;
        return geom;
    }
}
