using anjianjingling.Capture;
using anjianjingling.Common;

namespace anjianjingling.Forms;

/// <summary>坐标取色器：跟随鼠标的小窗，显示指针坐标与其下颜色；按 Ctrl 把坐标和颜色写入日志，Esc 关闭。</summary>
public sealed class PickerForm : Form
{
    private readonly LogBus _log;
    private readonly ScreenCapture _capture = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    private readonly Label _info = new() { Location = new(40, 6), AutoSize = true, ForeColor = Color.White };
    private readonly Panel _swatch = new() { Location = new(8, 10), Size = new(26, 26), BorderStyle = BorderStyle.FixedSingle };
    private Point _pos;
    private string _hex = "";
    private bool _ctrlHeld;

    public PickerForm(LogBus log)
    {
        _log = log;
        Text = "坐标取色器";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new(190, 66);
        BackColor = Color.FromArgb(40, 44, 52);
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        Controls.Add(_swatch);
        Controls.Add(_info);
        _timer.Tick += (s, e) => Follow();
        _timer.Start();
        Follow();
    }

    private void Follow()
    {
        _pos = Cursor.Position;
        using (var bmp = _capture.CaptureRegion(_pos.X, _pos.Y, 1, 1))
        {
            var c = bmp.GetPixel(0, 0);
            _swatch.BackColor = Color.FromArgb(c.R, c.G, c.B);
            _hex = $"{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        _info.Text = $"X: {_pos.X}   Y: {_pos.Y}\n颜色: {_hex}\nCtrl 记录到日志 · Esc 关闭";
        // 窗口放在指针右下方，靠近屏幕边缘时翻到另一侧，始终不挡住被取色的点
        var s = SystemInformation.VirtualScreen;
        int x = _pos.X + 20 + Width > s.Right ? _pos.X - 20 - Width : _pos.X + 20;
        int y = _pos.Y + 20 + Height > s.Bottom ? _pos.Y - 20 - Height : _pos.Y + 20;
        Location = new(x, y);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Close();
        if (e.KeyCode != Keys.ControlKey) return;
        if (!_ctrlHeld) _log.Write($"坐标 ({_pos.X}, {_pos.Y}) 颜色 {_hex}");
        _ctrlHeld = true;   // 按住时的自动重复不重复记录
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ControlKey) _ctrlHeld = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
