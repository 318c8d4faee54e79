namespace anjianjingling.Input;

public sealed class MouseInput
{
    public Point Position => throw new NotImplementedException();
    public void MoveTo(int x, int y) => throw new NotImplementedException();
    public void MoveR(int dx, int dy) => throw new NotImplementedException();
    public void Click(MouseButton button, int? x, int? y, bool jitter) => throw new NotImplementedException();
    public void DoubleClick(int? x, int? y, bool jitter) => throw new NotImplementedException();
    public void ButtonDown(MouseButton button) => throw new NotImplementedException();
    public void ButtonUp(MouseButton button) => throw new NotImplementedException();
    public void Wheel(int notches) => throw new NotImplementedException();
    public void Drag(int x1, int y1, int x2, int y2, int durationMs) => throw new NotImplementedException();
}
