/*
 * Holds the editing state for one canvas template and turns it into tool parameters. It stores a
 * position and size copy for each non-static layer, user images and texts keyed by each layer's
 * ParamKey, and the selected layer id. The constructor seeds a LayerTransform for each non-static
 * layer. AddImageLayer, AddTextField and RemoveLayer change the passed template's own Layers list
 * in place, so every holder of that CanvasTemplate instance sees the change. IsReady checks that
 * required slots are filled, and ExportParams combines the transforms, image data and texts into
 * slots alongside the full layer list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Models;

/// <summary>单个层的可调变换参数（X/Y/Width/Height）</summary>
public class LayerTransform
{
    public double X      { get; set; }
    public double Y      { get; set; }
    public double Width  { get; set; }
    public double Height { get; set; }

    public LayerTransform() { }
    /// <summary>
    /// Copies the layer's geometry as plain doubles, so later edits to this transform leave the
    /// CanvasLayer unchanged, and the reverse also holds.
    /// </summary>
    public LayerTransform(CanvasLayer layer)
    {
        X = layer.X; Y = layer.Y; Width = layer.Width; Height = layer.Height;
    }
    /// <summary>
    /// Gives an independent copy that a caller can edit without touching the stored transform.
    /// </summary>
    public LayerTransform Clone() => new()
    {
        X = X, Y = Y, Width = Width, Height = Height
    };
}

public class CanvasEditorState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the SelectedLayerId setter raises
    /// "SelectedLayerId" without passing it.
    /// </summary>
    private void OnPropChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    private CanvasTemplate _template;
    private string?        _selectedLayerId;

    /// <summary>每个可变层当前的变换参数（独立于底图，初始化来自模板）</summary>
    public Dictionary<string, LayerTransform> LayerTransforms { get; } = new();

    public CanvasTemplate Template => _template;

    public string? SelectedLayerId
    {
        get => _selectedLayerId;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set { _selectedLayerId = value; OnPropChanged(); }
    }

    /// <summary>
    /// Both dictionaries are keyed by a layer's ParamKey, not its Id, as IsReady and ExportParams
    /// read them.
    /// </summary>
    public Dictionary<string, BitmapImage> LayerImages { get; } = new();
    public Dictionary<string, string>      LayerTexts  { get; } = new();

    public CanvasEditorState(CanvasTemplate template)
    {
        _template = template;
        // 初始化每层变换参数副本
        foreach (var l in template.Layers.Where(l => !l.IsStatic))
            LayerTransforms[l.Id] = new LayerTransform(l);
    }

    /// <summary>获取某层的当前变换参数副本</summary>
    public LayerTransform GetTransform(CanvasLayer layer)
        => LayerTransforms.TryGetValue(layer.Id, out var t) ? t : new LayerTransform(layer);

    public IEnumerable<CanvasLayer> VariableLayers
        => _template.Layers.Where(l => !l.IsStatic);

    /// <summary>
    /// Only layers with Required == true count, and a required layer with a null ParamKey makes
    /// this false. Rect layers always pass, and text counts as filled when it is non-empty, even if
    /// it is only whitespace. With no required layers, All returns true. For FlashSale this becomes
    /// true once LayerImages holds "model_image", because the price text is optional.
    /// </summary>
    public bool IsReady =>
        VariableLayers.Where(l => l.Required == true).All(l =>
            l.ParamKey is not null && l.Type switch
            {
                CanvasLayerType.Image => LayerImages.ContainsKey(l.ParamKey),
                CanvasLayerType.Text  => !string.IsNullOrEmpty(LayerTexts.GetValueOrDefault(l.ParamKey)),
                _                     => true
            });

    public void AddImageLayer(string label)
    {
        // "user_image_" is 11 characters and the N format adds 32 hex digits, so slicing to 22
        // keeps the prefix plus 11 hex digits. The same string serves as both Id and ParamKey.
        var key = $"user_image_{Guid.NewGuid():N}"[..22];
        _template.Layers.Add(new CanvasLayer
        {
            Id = key, Type = CanvasLayerType.Image, X = 50, Y = 50,
            Width = _template.Width * 0.6, Height = _template.Height * 0.5,
            IsStatic = false, ParamKey = key, Label = label, Fit = "fill",
        });
        // 同步初始化变换参数副本
        LayerTransforms[key] = new LayerTransform(_template.Layers[^1]);
        // The Template reference stays the same while its Layers change, so the property name is
        // raised explicitly.
        OnPropChanged(nameof(Template));
    }

    public void AddTextField(string label, string prefix = "")
    {
        // "user_text_" is 10 characters, so slicing to 21 keeps 11 hex digits. On a 750 by 1000
        // template the new field sits at y 850 with width 450.
        var key = $"user_text_{Guid.NewGuid():N}"[..21];
        _template.Layers.Add(new CanvasLayer
        {
            Id = key, Type = CanvasLayerType.Text, X = 30, Y = _template.Height * 0.85,
            Width = _template.Width * 0.6, Height = 60, IsStatic = false,
            ParamKey = key, Label = label,
            Prefix = string.IsNullOrEmpty(prefix) ? null : prefix,
            FontSize = 36, Color = "#FFFFFF", FontWeight = "regular",
        });
        // Layers[^1] is the layer just added, so its transform starts from that layer's geometry.
        LayerTransforms[key] = new LayerTransform(_template.Layers[^1]);
        OnPropChanged(nameof(Template));
    }

    public void RemoveLayer(string id)
    {
        // Removes every layer with this id and still raises Template when none matched. Because
        // user-added layers share Id and ParamKey, removing by id also clears their image or text
        // entry.
        _template.Layers.RemoveAll(l => l.Id == id);
        LayerTransforms.Remove(id);
        LayerImages.Remove(id);
        LayerTexts.Remove(id);
        if (SelectedLayerId == id) SelectedLayerId = null;
        OnPropChanged(nameof(Template));
    }

    /// <summary>序列化为工具参数 — 含每层变换参数与完整 layers</summary>
    public Dictionary<string, object?> ExportParams()
    {
        // Each non-static layer gets one slot. Its x, y, width and height come from the edited
        // transform, not from the layer itself.
        var slots = new List<Dictionary<string, object?>>();

        foreach (var layer in _template.Layers.Where(l => !l.IsStatic))
        {
            var slot = new Dictionary<string, object?>
            {
                ["id"]      = layer.Id,
                ["x"]       = GetTransform(layer).X,
                ["y"]       = GetTransform(layer).Y,
                ["width"]   = GetTransform(layer).Width,
                ["height"]  = GetTransform(layer).Height,
            };

            if (layer.ParamKey is not null)
            {
                switch (layer.Type)
                {
                    // This case matches only when an image is stored. If encoding fails, the slot
                    // is sent without image_base64.
                    case CanvasLayerType.Image when LayerImages.TryGetValue(layer.ParamKey, out var bmp):
                        var b64 = BitmapImageToBase64Jpeg(bmp);
                        if (b64 is not null) slot["image_base64"] = b64;
                        break;
                    // A text slot is always written, even when empty, with the prefix prepended,
                    // so "¥" and "99" give "¥99".
                    case CanvasLayerType.Text:
                        var prefix = layer.Prefix ?? "";
                        var text   = LayerTexts.GetValueOrDefault(layer.ParamKey) ?? "";
                        slot["text"] = prefix + text;
                        break;
                }
            }
            slots.Add(slot);
        }

        // template_layers keeps each layer's template geometry, so its x and y can differ from the
        // slot values after edits.
        return new Dictionary<string, object?>
        {
            ["template_id"]   = _template.Id,
            ["canvas_width"]  = _template.Width,
            ["canvas_height"] = _template.Height,
            // 传完整模板层定义给后端
            ["template_layers"] = _template.Layers
                .Select(LayerToDict)
                .ToList(),
            ["slots"] = slots,
        };
    }

    /// <summary>
    /// Encodes the image as JPEG at quality 85. Any exception returns null, so a failed encode
    /// drops only that image instead of aborting the export.
    /// </summary>
    private static string? BitmapImageToBase64Jpeg(BitmapImage bmp)
    {
        try
        {
            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    /// <summary>
    /// The type is lowercased, so Image becomes "image". Optional fields are added under snake_case
    /// keys only when set, and ParamKey, Label and Required are not sent.
    /// </summary>
    private static Dictionary<string, object?> LayerToDict(CanvasLayer l)
    {
        var d = new Dictionary<string, object?>
        {
            ["id"]     = l.Id,
            ["type"]   = l.Type.ToString().ToLowerInvariant(),
            ["x"]      = l.X,
            ["y"]      = l.Y,
            ["width"]  = l.Width,
            ["height"] = l.Height,
            ["static"] = l.IsStatic,
        };
        if (l.Src             is not null) d["src"]              = l.Src;
        if (l.Fit             is not null) d["fit"]              = l.Fit;
        if (l.Text            is not null) d["text"]             = l.Text;
        if (l.Prefix          is not null) d["prefix"]           = l.Prefix;
        if (l.FontSize        is not null) d["font_size"]        = l.FontSize;
        if (l.Color           is not null) d["color"]            = l.Color;
        if (l.FontWeight      is not null) d["font_weight"]      = l.FontWeight;
        if (l.Opacity         is not null) d["opacity"]          = l.Opacity;
        if (l.BackgroundColor is not null) d["background_color"] = l.BackgroundColor;
        if (l.CornerRadius    is not null) d["corner_radius"]    = l.CornerRadius;
        return d;
    }
}
