/*
 * Defines the layer and template shapes that the canvas editor works on, plus three built-in
 * templates, each 750 by 1000. Each template pairs a static colour rect background with non-static
 * slots that users fill through ParamKey. The built-ins are single shared instances with mutable
 * layer lists, and All gathers them in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace AIAssistantClient.Models;

/// <summary>
/// Layer export writes these names lowercased, for example "rect".
/// </summary>
public enum CanvasLayerType { Rect, Image, Text }

/// <summary>单个图层定义（静态色块 or 可填充插槽）</summary>
public class CanvasLayer
{
    /// <summary>
    /// Editor state matches layers by this value when removing them and when building slots.
    /// </summary>
    public string          Id              { get; set; } = "";
    public CanvasLayerType Type            { get; set; }
    public double          X               { get; set; }
    public double          Y               { get; set; }
    public double          Width           { get; set; }
    public double          Height          { get; set; }
    /// <summary>
    /// Static layers get no transform and no slot on export, but they still appear in
    /// template_layers.
    /// </summary>
    public bool            IsStatic        { get; set; }
    // 可变层专有
    public string?  ParamKey   { get; set; }
    public string?  Label      { get; set; }
    /// <summary>
    /// Only true marks a slot as required for IsReady; null and false are both treated as optional.
    /// </summary>
    public bool?    Required   { get; set; }
    public string?  Src        { get; set; }   // 静态图片 Asset key
    public string?  Fit        { get; set; }
    public string?  Text       { get; set; }
    /// <summary>
    /// Prepended to the user's text on export, for example "¥".
    /// </summary>
    public string?  Prefix     { get; set; }
    /// <summary>
    /// Null values here are left out of exported layer definitions rather than sent as null.
    /// </summary>
    public double?  FontSize   { get; set; }
    public string?  Color      { get; set; }
    public string?  FontWeight { get; set; }
    public double?  Opacity         { get; set; }
    public string?  BackgroundColor { get; set; }
    public double?  CornerRadius    { get; set; }
}

/// <summary>画布模板定义</summary>
public class CanvasTemplate
{
    /// <summary>
    /// Exported as template_id.
    /// </summary>
    public string                 Id        { get; set; } = "";
    public string                 Name      { get; set; } = "";
    public string?                Thumbnail { get; set; }
    public double                 Width     { get; set; }
    public double                 Height    { get; set; }
    /// <summary>
    /// Editor state adds and removes layers in this list in place.
    /// </summary>
    public List<CanvasLayer>      Layers    { get; set; } = new();

    /// <summary>
    /// Needs only the model_image picture to be ready; the price slot is optional and shows a "¥"
    /// prefix in bold white.
    /// </summary>
    public static readonly CanvasTemplate FlashSale = new()
    {
        Id = "flash_sale_v1", Name = "秒杀活动图", Width = 750, Height = 1000,
        Layers = new List<CanvasLayer>
        {
            new() { Id = "bg",         Type = CanvasLayerType.Rect,  X = 0,  Y = 0,   Width = 750, Height = 1000, IsStatic = true, Opacity = 1.0, BackgroundColor = "#FF4444" },
            new() { Id = "model_slot", Type = CanvasLayerType.Image, X = 75, Y = 80,  Width = 600, Height = 700,  IsStatic = false, ParamKey = "model_image", Label = "模特图", Required = true, Fit = "fill" },
            new() { Id = "price_slot", Type = CanvasLayerType.Text,  X = 50, Y = 820, Width = 300, Height = 80,   IsStatic = false, ParamKey = "original_price", Label = "原价", Required = false, Prefix = "¥", FontSize = 56, Color = "#FFFFFF", FontWeight = "bold" },
        }
    };

    /// <summary>
    /// Same layout idea, with a taller 600 by 750 image slot and an unprefixed title text slot.
    /// </summary>
    public static readonly CanvasTemplate Regular = new()
    {
        Id = "regular_v1", Name = "常规素材", Width = 750, Height = 1000,
        Layers = new List<CanvasLayer>
        {
            new() { Id = "bg",          Type = CanvasLayerType.Rect,  X = 0,  Y = 0,   Width = 750, Height = 1000, IsStatic = true, Opacity = 1.0, BackgroundColor = "#F5F5F5" },
            new() { Id = "model_slot",  Type = CanvasLayerType.Image, X = 75, Y = 60,  Width = 600, Height = 750,  IsStatic = false, ParamKey = "model_image", Label = "商品图", Required = true, Fit = "fill" },
            new() { Id = "title_slot",  Type = CanvasLayerType.Text,  X = 50, Y = 840, Width = 650, Height = 60,   IsStatic = false, ParamKey = "title", Label = "标题文字", Required = false, FontSize = 40, Color = "#222222", FontWeight = "bold" },
        }
    };

    /// <summary>
    /// Has two optional text slots. The tag slot sets no FontWeight, so font_weight is left out
    /// when it is exported.
    /// </summary>
    public static readonly CanvasTemplate SpringSale = new()
    {
        Id = "spring_sale_v1", Name = "春日特惠", Width = 750, Height = 1000,
        Layers = new List<CanvasLayer>
        {
            new() { Id = "bg",          Type = CanvasLayerType.Rect,  X = 0,  Y = 0,   Width = 750, Height = 1000, IsStatic = true, Opacity = 1.0, BackgroundColor = "#FFF0E6" },
            new() { Id = "model_slot",  Type = CanvasLayerType.Image, X = 75, Y = 60,  Width = 600, Height = 700,  IsStatic = false, ParamKey = "model_image", Label = "模特图", Required = true, Fit = "fill" },
            new() { Id = "price_slot",  Type = CanvasLayerType.Text,  X = 50, Y = 800, Width = 300, Height = 70,   IsStatic = false, ParamKey = "original_price", Label = "原价", Required = false, Prefix = "¥", FontSize = 52, Color = "#FF6B35", FontWeight = "bold" },
            new() { Id = "tag_slot",    Type = CanvasLayerType.Text,  X = 50, Y = 890, Width = 650, Height = 50,   IsStatic = false, ParamKey = "tag", Label = "活动标签", Required = false, FontSize = 28, Color = "#888888" },
        }
    };

    /// <summary>
    /// Static field initializers run in textual order, so all three templates already exist when
    /// this list is built.
    /// </summary>
    public static readonly List<CanvasTemplate> All = new() { FlashSale, Regular, SpringSale };
}
