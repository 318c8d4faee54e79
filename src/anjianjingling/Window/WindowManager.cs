namespace anjianjingling.Window;

public sealed class WindowManager
{
    public sealed record WindowInfo(IntPtr Handle, string Title);
    public List<WindowInfo> GetWindows() => throw new NotImplementedException();
    public bool ActivateByTitle(string keyword) => throw new NotImplementedException();
    public void Launch(string path, string arguments) => throw new NotImplementedException();
}
