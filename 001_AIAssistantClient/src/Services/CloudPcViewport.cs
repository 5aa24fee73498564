/*
 * Sizing rules for the cloud PC view. The content keeps a fixed 1280 by 800 aspect and is scaled
 * by the smaller box ratio so it fits in both directions. Size differences within a 2 px deadband
 * are ignored to stop jitter.
 */
namespace AIAssistantClient.Services;

/// <summary>云电脑窗内页的视口策略：容器锁 1280×800，等比缩放，
/// 永不出横向滚动条。"放大"不是前端 zoom，是窗口顶满会话区宽度。
/// 纯策略放在这里，好让 tests/ 通过 Compile Include 钉住（同 ComposerLayout.cs）。</summary>
public static class CloudPcViewport
{
    /// <summary>服务端保真的录制尺寸（api/session 录制默认 1280x800）。</summary>
    public const double Width = 1280;

    public const double Height = 800;

    /// <summary>尺寸回写死区（px）：抗子像素抖动。</summary>
    public const double ResizeDeadband = 2.0;

    /// <summary>容器的等比结果；盒子尚未布局（≤0）时为 null —— 调用方保留任何合理尺寸。</summary>
    public static FitResult? Fit(double boxWidth, double boxHeight)
    {
        if (!(boxWidth > 0) || !(boxHeight > 0)) return null;
        // Example: a 960 by 800 box gives min(0.75, 1.0) = 0.75, so the container becomes 960 by
        // 600.
        var zoom = Math.Min(boxWidth / Width, boxHeight / Height);
        return new FitResult(Width * zoom, Height * zoom, zoom);
    }

    /// <summary>容器当前尺寸与目标相差超过死区才该写回（否则视作已稳定）。</summary>
    public static bool ShouldResize(double currentWidth, double currentHeight, FitResult desired)
        => !double.IsFinite(currentWidth) || !double.IsFinite(currentHeight)
           || Math.Abs(currentWidth - desired.Width) > ResizeDeadband
           || Math.Abs(currentHeight - desired.Height) > ResizeDeadband;

    /// <summary>远端 body 尺寸变化可作为诊断；死区用于抗 DPR/子像素抖动。</summary>
    public static bool ShouldTrackBodySize(double oldWidth, double oldHeight, double width, double height)
        => oldWidth < 1 || oldHeight < 1
           || Math.Abs(oldWidth - width) > ResizeDeadband
           || Math.Abs(oldHeight - height) > ResizeDeadband;

    /// <summary>body 尺寸回报抗垃圾：忽略空白页字面量，也忽略比当前 WebView 盒子大出死区的
    /// 测量结果。</summary>
    public static bool IsPlausibleBodySize(
        double width,
        double height,
        double windowWidth,
        double windowHeight)
    {
        // Non-finite or sub-1 px sizes are rejected. The window bounds are applied only when they
        // are finite and at least 1, so a window that is not laid out yet rejects no measurement.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1) return false;
        if (double.IsFinite(windowWidth) && windowWidth >= 1 && width > windowWidth + ResizeDeadband) return false;
        if (double.IsFinite(windowHeight) && windowHeight >= 1 && height > windowHeight + ResizeDeadband) return false;
        return true;
    }

    public readonly record struct FitResult(double Width, double Height, double Zoom);
}
