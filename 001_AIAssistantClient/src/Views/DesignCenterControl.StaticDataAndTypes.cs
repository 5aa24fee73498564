/*
 * Holds the fixed option lists and lookup tables the design-center control reads, such as
 * categories, capability-specific lexicon presets, counts, colour swatches, region groups, aspect
 * ratios, recommendation phrases and a scene-to-capability map, along with small static helpers
 * and nested data types. The parameter readers take typed values out of a loose string-keyed bag
 * and return null rather than throwing when a key is missing or its value does not fit.
 * LoadThumbnailAsync turns cached bytes into a frozen bitmap, and DragGhostAdorner draws a
 * translucent image that follows the pointer during a drag. Every field and method here is static,
 * so none of it carries state of a control instance.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    private static readonly string[] _styleCategoryOptions = { "上装", "下装", "连衣裙", "套装", "外套", "内搭" };

    private static readonly string[] _accessoryCategoryOptions =
        { "鞋靴", "包包", "手饰", "帽子", "眼镜", "项链", "耳饰", "皮带", "手套", "围巾", "其它" };

    /// <summary>
    /// One shared client is reused for every request; the 120-second timeout applies to all calls
    /// made through it, video downloads included.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    /// <summary>
    /// The outer key is a capability id and the inner dictionary maps a group label to its preset
    /// terms; only two capabilities have entries, so a lookup for any other capability finds
    /// nothing.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> _lexiconPresetsByCapability = new()
    {
        ["visual_merchandising"] = new Dictionary<string, string[]>
        {
            ["挂杆类型"] = new[] { "正挂杆", "侧挂杆", "吊挂杆", "落地式挂杆", "层板叠装", "中岛流水台", "正挂+侧挂", "弧形杆" },
            ["陈列视角"] = new[] { "正面", "45°侧面", "90°纯侧面展示衣服轮廓" },
            ["排列规则"] = new[] { "按上传顺序", "对称排列", "间隔重复", "色彩渐变" },
            ["门店风格"] = new[] { "商务旗舰店", "都市极简风", "北欧零售店", "自然生活馆", "画廊式展厅", "买手店", "轻奢风" },
            ["光影氛围"] = new[] { "自然光", "柔和暖光", "高级冷光", "重点照明", "氛围灯带" }
        },
        ["studio_photography"] = new Dictionary<string, string[]>
        {
            ["背景颜色"] = new[] { "纯白", "浅灰", "米色" },
            ["光影风格"] = new[] { "柔和自然光", "硬光高级感", "暖色调", "冷色调" }
        }
    };

    private static readonly string[] _countOptions = { "1", "2", "3", "4" };

    private static readonly string[] _extractionModeOptions = { "图案", "印花" };

    /// <summary>
    /// Twelve swatches, each written as #RRGGBB hex text.
    /// </summary>
    private static readonly string[] DefaultColorSwatches =
    {
        "#E53935", "#FB8C00", "#FDD835", "#43A047",
        "#1E88E5", "#8E24AA", "#EC407A", "#6D4C41",
        "#757575", "#212121", "#FAFAFA", "#F5F0E8"
    };

    /// <summary>
    /// Each region entry pairs a machine key with a display label, and the regions are split across
    /// four separate arrays by group.
    /// </summary>
    private static readonly (string key, string display)[] _ccRegionAsian =
    {
        ("east_asian", "东亚"), ("southeast_asian", "东南亚"), ("south_asian", "南亚"),
        ("central_asian", "中亚"), ("asian_diaspora", "亚裔")
    };

    private static readonly (string key, string display)[] _ccRegionBlack =
    {
        ("east_african", "东非"), ("west_african", "西非"), ("central_african", "中非"),
        ("southern_african", "南非"), ("caribbean", "加勒比")
    };

    private static readonly (string key, string display)[] _ccRegionWestern =
    {
        ("northern_european", "北欧"), ("western_european", "西欧"), ("eastern_european", "东欧"),
        ("southern_european", "南欧"), ("north_american", "北美")
    };

    private static readonly (string key, string display)[] _ccRegionOther =
    {
        ("mixed", "混血")
    };

    /// <summary>
    /// Tuple order here is (label, value), the reverse of the region arrays' (key, display), so
    /// fields should be read by name; only the "original" entry has a value different from its
    /// label.
    /// </summary>
    private static readonly (string label, string value)[] _allRatios =
    {
        ("原图比例", "original"), ("1:1", "1:1"), ("3:4", "3:4"),
        ("9:16", "9:16"), ("16:9", "16:9")
    };

    // 匹配两位序号前缀（如 "01 "）
    private static readonly Regex StepPrefixRe = new Regex(@"^\d{2}\s", RegexOptions.Compiled);

    /// <summary>
    /// Fixed suggestion phrases, one array per feature, offered as ready-made prompt text.
    /// </summary>
    private static readonly string[] _poseRecommendations = { "阳光户外街拍", "简约纯色背景", "保留服装细节", "清新自然风格" };
    private static readonly string[] _colorRecommendations = { "替换为同色系", "保留面料质感", "高饱和亮色", "低饱和莫兰迪色" };
    private static readonly string[] _tryonRecommendations = { "上装盖住下装", "外套门襟闭合", "裤脚盖住鞋子" };
    private static readonly string[] _inpaintRecommendations = { "上衣袖子改到手长", "裤长改到脚面", "领口改成圆领", "衣长盖住臀部" };

    // 场景 -> 能力映射
    private static readonly Dictionary<string, string[]> SceneCapabilities = new()
    {
        ["planningDesign"] = new[]
        {
            "virtual_tryon", "change_pose", "color_change", "garment_extraction",
            "visual_merchandising", "fashion_sketch", "image_inpaint"
        },
        ["productProduction"] = new[] { "listing_images", "change_background", "white_background", "product_retouch" },
        ["marketingDesign"] = new[] { "text_to_image", "poster_design", "xiaohongshu_set" },
        ["generalTools"] = new[] { "background_removal", "ai_eraser", "image_enhance", "image_outpainting", "smart_resize", "image_inpaint" },
        ["videoGeneration"] = new[] { "video_from_image" },
    };

    /// <summary>
    /// Entries carry the leading dot and are lower case, the form Path.GetExtension returns for a
    /// lower-case file name.
    /// </summary>
    private static readonly string[] MusicRefAudioExts = { ".mp3", ".wav", ".flac", ".m4a", ".ogg" };

    /// <summary>
    /// Only these five group names have short forms; any other name misses the lookup.
    /// </summary>
    private static readonly Dictionary<string, string> GroupShortNames = new()
    {
        ["商品图生产"] = "商品",
        ["服饰穿戴"] = "服饰",
        ["营销设计"] = "营销",
        ["视频生成"] = "视频",
        ["音乐生成"] = "音乐"
    };

    /// <summary>
    /// Returns null both for a missing key and for a non-string value, so a boxed int 5 yields null
    /// rather than "5", unlike the numeric readers that parse ToString.
    /// </summary>
    private static string? GetParamString(string k, IDictionary<string, object> p)
    {
        if (!p.TryGetValue(k, out var o))
        {
            return null;
        }

        return o as string;
    }

    /// <summary>
    /// Only a boxed bool counts; a string such as "true" returns null.
    /// </summary>
    private static bool? GetParamBool(string k, IDictionary<string, object> p)
    {
        if (p.TryGetValue(k, out var o) && o is bool b)
        {
            return b;
        }

        return null;
    }

    /// <summary>
    /// Accepts any value whose ToString parses, so both the string "1.5" and a boxed int 3 work; no
    /// format provider is passed, so parsing follows the current culture's number format.
    /// </summary>
    private static double? GetParamDouble(string k, IDictionary<string, object> p)
    {
        if (!p.TryGetValue(k, out var o) || o is null || !double.TryParse(o.ToString(), out var d))
        {
            return null;
        }

        return d;
    }

    /// <summary>
    /// int.TryParse rejects fractional text, so a stored 2.5 or "2.0" gives null rather than a
    /// truncated number.
    /// </summary>
    private static int? GetParamInt(string k, IDictionary<string, object> p)
    {
        if (!p.TryGetValue(k, out var o) || o is null || !int.TryParse(o.ToString(), out var i))
        {
            return null;
        }

        return i;
    }

    private static void ApplyToggleColor(SolidColorBrush? brush, bool active, Color on, Color off)
    {
        if (brush is null)
        {
            return;
        }

        // A running animation on ColorProperty outranks a locally set value, so it is cleared
        // first; otherwise the new colour would not show.
        brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        brush.Color = active ? on : off;
    }

    internal static async Task<BitmapImage?> LoadThumbnailAsync(string url)
    {
        try
        {
            // A null from the disk cache means no bytes were obtained, and it is passed on as
            // null.
            byte[]? raw = await ThumbnailDiskCache.FetchRawBytesAsync(url);
            if (raw is null)
            {
                return null;
            }

            BitmapImage bmp = new();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(raw);
            // OnLoad decodes the whole stream during EndInit, so the bitmap does not depend on the
            // MemoryStream afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // built it.
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            // Any exception from fetching or decoding ends up as null, the same result as a cache
            // miss, so callers cannot tell the two apart.
            return null;
        }
    }

    /// <summary>
    /// The glyph text is drawn with the Segoe MDL2 Assets icon font, on a white background at alpha
    /// 0x26 (about 15% opacity).
    /// </summary>
    internal static Border CreateIconButton(string icon)
    {
        Border btn = new()
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255)),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        return btn;
    }

    /// <summary>
    /// Bytes starts as an empty array, so it is never null even before it is filled.
    /// </summary>
    private sealed class StyleGarmentItem
    {
        public string? Category;
        public byte[] Bytes = Array.Empty<byte>();
    }

    /// <summary>
    /// Every text property defaults to an empty string, so reads never see null.
    /// </summary>
    internal sealed class DetailModulePlan
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Focus { get; set; } = "";
        public string Visual { get; set; } = "";
        public string Copy { get; set; } = "";
    }

    /// <summary>
    /// Draws a semi-transparent copy of a dragged image beside the pointer on the adorner layer of
    /// the adorned element.
    /// </summary>
    private sealed class DragGhostAdorner : Adorner
    {
        private readonly ImageSource _image;
        private readonly double _w;
        private readonly double _h;
        /// <summary>
        /// The starting position is far off-screen, so the ghost stays out of view until the first
        /// UpdatePosition call.
        /// </summary>
        private Point _pos = new(-9999, -9999);

        public DragGhostAdorner(UIElement adorned, ImageSource image, double w, double h)
            : base(adorned)
        {
            _image = image;
            _w = w;
            _h = h;
            // With hit testing off, the ghost does not catch pointer input meant for the elements
            // under it.
            IsHitTestVisible = false;
            Opacity = 0.65;
        }

        public void UpdatePosition(Point p)
        {
            _pos = p;
            (Parent as AdornerLayer)?.Update(AdornedElement);
            InvalidateVisual();
        }

        /// <summary>
        /// The image is offset 12 right and 8 down from the pointer, so a pointer at (100, 50)
        /// draws the ghost's top-left corner at (112, 58).
        /// </summary>
        protected override void OnRender(DrawingContext dc)
            => dc.DrawImage(_image, new Rect(_pos.X + 12, _pos.Y + 8, _w, _h));
    }

    /// <summary>
    /// Positional record, so two items with equal type, URL, size and folder title compare as
    /// equal.
    /// </summary>
    private record TeamPreviewItem(string Type, string Url, double W, double H, string FolderTitle);

    private record TeamProject(string Id, string Title, string UpdatedLabel, List<TeamPreviewItem> Items);

    /// <summary>
    /// Holds what a deferred image load needs; Url starts empty and Loaded starts false.
    /// </summary>
    private sealed class LazyImg
    {
        public FrameworkElement? Anchor;
        public Image? Target;
        public string? Fallback;
        public string Url = "";
        public bool Loaded;
    }

    /// <summary>
    /// OverlayUrl is optional and defaults to null when only a URL is given.
    /// </summary>
    private record InputPreviewItem(string Url, string? OverlayUrl = null);
}
