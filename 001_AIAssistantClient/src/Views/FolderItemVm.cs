using Brushes = System.Windows.Media.Brushes;
using System.Windows.Media;
using System.Collections.Generic;
using System;
using Color = System.Windows.Media.Color;

namespace AIAssistantClient.Views;

/// <summary>File/folder item view model.</summary>
public class FolderItemVm
{
    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public string DisplayName => Name;

    /// <summary>
    /// Truncated parent-relative path shown below the name in search results.
    /// Null or empty disables the breadcrumb row.
    /// </summary>
    public string Breadcrumb { get; set; }

    /// <summary>Gets whether breadcrumb content exists for template visibility triggers.</summary>
    public bool HasBreadcrumb => !string.IsNullOrEmpty(Breadcrumb);

    // ─── Shared brushes cache ────────────────────────────────
    private static readonly SolidColorBrush _folderBrush =
        new(Color.FromRgb(255, 179, 0));   // #FFB300

    /// <summary>
    /// Keyed by lower-cased extension, so every item of one type shares one frozen brush; not
    /// locked, so it is meant for UI-thread use only.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> _brushCache = new();

    public FolderItemVm(string name, string fullPath, bool isDirectory)
    {
        Name = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
    }

    /// <summary>Glyph character from Segoe MDL2 Assets that matches the file type.</summary>
    public string IconGlyph => IsDirectory ? "\uED25" : ExtensionGlyph(Name);

    /// <summary>SolidColorBrush for the icon — file extension gets a distinct color.</summary>
    public SolidColorBrush IconBrush => IsDirectory ? _folderBrush : ExtensionBrush(Name);

    private static string ExtensionGlyph(string name)
    {
        // Lower-casing makes ".PNG" and ".png" match; a name with no extension yields "" and takes
        // the default glyph.
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        return ext switch
        {
            ".swift" or ".go" or ".py" or ".js" or ".ts" or ".cs" or ".json" => "\uE943", // code
            ".md" => "\uE8A5",   // text doc
            ".html" => "\uE774",  // globe
            ".css" => "\uE771",  // design
            ".sql" => "\uEFC2",  // database
            ".sh" => "\uE756",   // terminal
            ".pdf" => "\uEA90",  // PDF
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" => "\uEB9F", // image
            ".xml" or ".xaml" => "\uE7C3",
            _ => "\uE8A5", // default doc
        };
    }

    /// <summary>
    /// Unknown extensions each get their own grey cache entry, so the cache grows with the number
    /// of distinct extensions seen.
    /// </summary>
    private static SolidColorBrush ExtensionBrush(string name)
    {
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        if (_brushCache.TryGetValue(ext, out var cached)) return cached;

        // Each extension listed here should have a matching case in ExtensionGlyph, or it gets a
        // colour with the default glyph.
        var (r, g, b) = ext switch
        {
            ".swift" => (255, 107, 0),     // orange
            ".go" => (0, 173, 216),   // cyan
            ".py" => (48, 111, 190),   // blue
            ".js" => (247, 223, 30),   // yellow
            ".ts" => (48, 120, 198),   // TS blue
            ".json" => (64, 191, 111),   // green
            ".md" => (156, 39, 176),   // purple
            ".html" => (228, 77, 38),    // html red
            ".css" => (38, 77, 228),    // css blue
            ".sql" => (0, 188, 212),    // teal
            ".sh" => (76, 175, 80),     // shell green
            ".pdf" => (211, 32, 32),    // red
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" => (171, 71, 188), // image purple
            ".xml" or ".xaml" => (0, 151, 167),   // teal
            ".cs" => (81, 45, 168),    // deep purple
            _ => (90, 100, 116),   // grey
        };

        var brush = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        // Freezing makes the shared brush read-only, so reuse across many items and threads cannot
        // alter it.
        brush.Freeze();
        _brushCache[ext] = brush;
        return brush;
    }
}
