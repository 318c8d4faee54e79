namespace anjianjingling.Input;

public sealed class InputRecorder
{
    public bool IsRecording { get; private set; }
    public bool RecordMouseMove { get; set; } = true;
    public bool SmartText { get; set; } = true;
    public int MaxDelayMs { get; set; } = 2000;
    public event Action<bool>? StateChanged;
    public void Start() => throw new NotImplementedException();
    public string Stop() => throw new NotImplementedException();
    public void Abort() { }
}
