namespace anjianjingling.Vision;

public sealed class ColorFinder
{
    public Point FindColor(Bitmap bmp, int x1, int y1, int x2, int y2, Color color, int tolerance) => throw new NotImplementedException();
    public static Color ParseHex(string hex) => throw new NotImplementedException();
}
