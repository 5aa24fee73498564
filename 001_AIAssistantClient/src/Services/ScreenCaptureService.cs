using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace AIAssistantClient.Services;

/// <summary>整屏截图：返回 PNG 路径与分辨率；失败时路径为 null。</summary>
public interface IScreenCaptureService
{
    Task<(string? filePath, string resolution)> CaptureScreenAsync();
}

/// <summary>复制整个虚拟屏幕（含所有显示器）存为临时目录下的 PNG。</summary>
public class ScreenCaptureService : IScreenCaptureService
{
    public Task<(string? filePath, string resolution)> CaptureScreenAsync() => Task.Run<(string?, string)>(() =>
    {
        try
        {
            var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
            var dir = Path.Combine(Path.GetTempPath(), "AIAssistantClient", "screenshots");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            bitmap.Save(file, ImageFormat.Png);
            return (file, $"{bounds.Width}x{bounds.Height}");
        }
        catch (Exception ex)
        {
            Logger.Warn("[ScreenCapture] 截图失败：" + ex.Message);
            return (null, "");
        }
    });
}
