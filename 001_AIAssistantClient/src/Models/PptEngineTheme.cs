/*
 * Defines the three PPT engine themes and maps between a theme key and the engine style string.
 */
namespace AIAssistantClient.Models;

/// PPT 模式选器的条目。
public sealed record PptEngineTheme(string Key, string DisplayName, string PaperColor, string AccentColor)
{
    public static readonly PptEngineTheme Swiss = new("swiss_engine", "瑞士风", "#ffffff", "#e8330a");
    public static readonly PptEngineTheme Course = new("tony_engine", "课程风", "#faf9f5", "#eb6037");
    public static readonly PptEngineTheme Brand = new("brand_engine", "克制", "#f4efe6", "#b3412c");

    public static readonly IReadOnlyList<PptEngineTheme> All = new[] { Swiss, Course, Brand };

    /// <summary>
    /// Any key other than the two listed maps to "swiss", including Swiss's own key.
    /// </summary>
    public string EngineStyle => Key switch { "tony_engine" => "tony", "brand_engine" => "brand", _ => "swiss" };
    /// <summary>
    /// Every theme uses the light variant.
    /// </summary>
    public string EngineVariant => "light"; // 三档全亮

    /// <summary>
    /// An unknown style such as "dark" falls back to Swiss.
    /// </summary>
    public static PptEngineTheme ForEngineStyle(string engineStyle) =>
        All.FirstOrDefault(t => t.EngineStyle == engineStyle) ?? Swiss;
}
