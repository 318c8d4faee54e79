using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;

namespace anjianjingling.Vision;

/// <summary>找色：在矩形内按行扫描，返回第一个 R、G、B 均在容差内的像素。</summary>
public sealed class ColorFinder
{
    public Point FindColor(Bitmap bmp, int x1, int y1, int x2, int y2, Color color, int tolerance)
    {
        var data = bmp.LockBits(Rectangle.FromLTRB(x1, y1, x2 + 1, y2 + 1), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int w = data.Width, h = data.Height;
        var px = new int[w * h]; // 每像素一个 ARGB；逐行复制（子区域的 Stride 是整图的行宽）
        for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
        bmp.UnlockBits(data);

        for (int i = 0; i < px.Length; i++)
        {
            var c = Color.FromArgb(px[i]);
            if (Math.Abs(c.R - color.R) <= tolerance && Math.Abs(c.G - color.G) <= tolerance && Math.Abs(c.B - color.B) <= tolerance)
                return new(x1 + i % w, y1 + i / w);
        }
        return new(-1, -1);
    }

    /// <summary>"FF0000" 或 "#FF0000" → Color。</summary>
    public static Color ParseHex(string hex) =>
        Color.FromArgb(255, Color.FromArgb(int.Parse(hex.Trim().TrimStart('#'), NumberStyles.HexNumber)));
}
