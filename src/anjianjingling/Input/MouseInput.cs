using anjianjingling.Native;

namespace anjianjingling.Input;

/// <summary>鼠标注入：SetCursorPos 定位，SendInput 按键与滚轮；拟人化 = 目标点附近的小随机偏移 + 分步移动。</summary>
public sealed class MouseInput
{
    private readonly Random _rnd = new();

    public Point Position { get { Win32.GetCursorPos(out var p); return new(p.X, p.Y); } }

    public void MoveTo(int x, int y) => Win32.SetCursorPos(x, y);

    public void MoveR(int dx, int dy) { var p = Position; MoveTo(p.X + dx, p.Y + dy); }

    public void Click(MouseButton button, int? x, int? y, bool jitter)
    {
        Goto(x, y, jitter);
        ButtonDown(button);
        Thread.Sleep(jitter ? _rnd.Next(30, 90) : 10);
        ButtonUp(button);
    }

    public void DoubleClick(int? x, int? y, bool jitter)
    {
        Goto(x, y, jitter);
        Click(MouseButton.Left, null, null, false);
        Thread.Sleep(jitter ? _rnd.Next(40, 90) : 40);
        Click(MouseButton.Left, null, null, false);
    }

    public void ButtonDown(MouseButton button) => Win32.Send(Input(button switch
    {
        MouseButton.Right => Win32.MOUSEEVENTF_RIGHTDOWN,
        MouseButton.Middle => Win32.MOUSEEVENTF_MIDDLEDOWN,
        _ => Win32.MOUSEEVENTF_LEFTDOWN
    }));

    public void ButtonUp(MouseButton button) => Win32.Send(Input(button switch
    {
        MouseButton.Right => Win32.MOUSEEVENTF_RIGHTUP,
        MouseButton.Middle => Win32.MOUSEEVENTF_MIDDLEUP,
        _ => Win32.MOUSEEVENTF_LEFTUP
    }));

    /// <summary>滚轮：每格 120，正数向上。</summary>
    public void Wheel(int notches) => Win32.Send(Input(Win32.MOUSEEVENTF_WHEEL, notches * Win32.WHEEL_DELTA));

    /// <summary>起点按下左键，用 durationMs 分步移到终点后松开。</summary>
    public void Drag(int x1, int y1, int x2, int y2, int durationMs)
    {
        MoveTo(x1, y1);
        ButtonDown(MouseButton.Left);
        int steps = Math.Max(2, durationMs / 15);
        Steps(x1, y1, x2, y2, steps, Math.Max(0, durationMs) / steps);
        ButtonUp(MouseButton.Left);
    }

    // 移到点击位置：拟人化时落点偏移 1~2 像素，并分步移过去
    private void Goto(int? x, int? y, bool jitter)
    {
        if (x is not int tx || y is not int ty) return;
        if (!jitter) { MoveTo(tx, ty); return; }
        var p = Position;
        Steps(p.X, p.Y, tx + _rnd.Next(-2, 3), ty + _rnd.Next(-2, 3), _rnd.Next(6, 12), _rnd.Next(4, 9));
    }

    private void Steps(int x1, int y1, int x2, int y2, int steps, int stepMs)
    {
        for (int i = 1; i <= steps; i++)
        {
            MoveTo(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps);
            Thread.Sleep(stepMs);
        }
    }

    private static Win32.INPUT Input(uint flags, int data = 0) =>
        new() { type = Win32.INPUT_MOUSE, u = new() { mi = new() { dwFlags = flags, mouseData = data } } };
}
