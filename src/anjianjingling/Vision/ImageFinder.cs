namespace anjianjingling.Vision;

public sealed class ImageFinder
{
    public (int X, int Y, double Similarity) Find(Bitmap shot, string templatePath, double similarity, int offsetX, int offsetY)
        => throw new NotImplementedException();
}
