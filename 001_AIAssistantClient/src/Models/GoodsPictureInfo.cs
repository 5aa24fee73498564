/*
 * Holds one product picture's colour and image data, and turns its type code into a readable
 * Chinese label.
 */
namespace AIAssistantClient.Models;

/// <summary>
/// 商品图项数据
/// </summary>
public record GoodsPictureInfo(
    string ColorCode,     // 颜色代码
    string ColorName,     // 颜色名称
    bool IsMainColor,     // 是否是主图颜色
    string PicUrl,        // 图片URL
    string PicType)       // 图片类型码
{
    /// <summary>
    /// Two codes can share a label: "M" and "0" both give the main-image label, and "B" and "1"
    /// both give the detail label. Any other code is returned unchanged.
    /// </summary>
    public string PicTypeLabel => PicType switch
    {
        "A" => "平铺图",
        "B" => "细节图",
        "C" => "模特图",
        "G" => "商品图",
        "M" => "主图",
        "Q" => "齐色样图",
        "0" => "主图",
        "1" => "细节图",
        _ => PicType
    };
}
