namespace anjianjingling.Capture;

public sealed class ScreenCapture
{
    public Bitmap CaptureRegion(int x, int y, int width, int height) => throw new NotImplementedException();
    public Bitmap CaptureScreen() => throw new NotImplementedException();
}
