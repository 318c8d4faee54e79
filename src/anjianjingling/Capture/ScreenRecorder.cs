namespace anjianjingling.Capture;

public sealed class ScreenRecorder
{
    public int Fps { get; set; } = 15;
    public bool DrawCursor { get; set; } = true;
    public bool IsRecording { get; private set; }
    public int FrameCount { get; private set; }
    public string? OutputPath { get; private set; }
    public event Action<string, int>? Finished;
    public void Start(string path, Rectangle region) => throw new NotImplementedException();
    public void Stop() { }
}
