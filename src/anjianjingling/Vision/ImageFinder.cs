using System.Drawing.Imaging;
using OpenCvSharp;

namespace anjianjingling.Vision;

/// <summary>找图：OpenCV 模板匹配（TM_CCOEFF_NORMED，对整体亮度变化不敏感；纯色模板无法匹配）。</summary>
public sealed class ImageFinder
{
    public (int X, int Y, double Similarity) Find(Bitmap shot, string templatePath, double similarity, int offsetX, int offsetY)
    {
        // 读字节再解码：路径含中文也能打开，且不占用文件
        using var templ = Cv2.ImDecode(File.ReadAllBytes(templatePath), ImreadModes.Color);
        if (templ.Width > shot.Width || templ.Height > shot.Height) return (-1, -1, 0);

        using var img = ToMat(shot);
        using var result = new Mat();
        Cv2.MatchTemplate(img, templ, result, TemplateMatchModes.CCoeffNormed);
        Cv2.MinMaxLoc(result, out _, out double best, out _, out var loc);
        return best >= similarity
            ? (loc.X + templ.Width / 2 + offsetX, loc.Y + templ.Height / 2 + offsetY, best)
            : (-1, -1, best);
    }

    /// <summary>Bitmap → BGR Mat（按 32 位 BGRA 锁定像素，再转三通道）。</summary>
    static Mat ToMat(Bitmap bmp)
    {
        var data = bmp.LockBits(new(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            using var bgra = Mat.FromPixelData(bmp.Height, bmp.Width, MatType.CV_8UC4, data.Scan0, data.Stride);
            var bgr = new Mat();
            Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
            return bgr;
        }
        finally { bmp.UnlockBits(data); }
    }
}
