namespace anjianjingling.Capture;

/// <summary>屏幕截图：区域或整个虚拟屏幕（多显示器）。</summary>
public sealed class ScreenCapture
{
    public Bitmap CaptureRegion(int x, int y, int width, int height)
    {
        var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(x, y, 0, 0, new Size(width, height));
            return bmp;
        }
        catch { bmp.Dispose(); throw; }   // 截屏失败（锁屏、安全桌面）时不留下位图
    }

    public Bitmap CaptureScreen()
    {
        var s = SystemInformation.VirtualScreen;
        return CaptureRegion(s.Left, s.Top, s.Width, s.Height);
    }
}
