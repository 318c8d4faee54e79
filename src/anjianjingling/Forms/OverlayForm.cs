using System.Drawing.Imaging;
using anjianjingling.Capture;

namespace anjianjingling.Forms;

/// <summary>框选遮罩：铺满虚拟屏幕显示当前截图，左键拖出矩形，松开即选定（可存为 PNG），Esc 取消。</summary>
public sealed class OverlayForm : Form
{
    private readonly Rectangle _screen = SystemInformation.VirtualScreen;
    private readonly Bitmap _shot = new ScreenCapture().CaptureScreen();
    private Point _start;
    private Rectangle _rect;   // 窗体坐标
    private bool _dragging;

    public bool SaveToFile { get; set; } = true;
    public string? SavePath { get; set; }
    public Rectangle SelectedRect { get; private set; }
    public string? SavedPath { get; private set; }
    public event Action<string>? OnSaved;

    public OverlayForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = _screen;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        KeyPreview = true;
        Cursor = Cursors.Cross;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(_shot, 0, 0);
        using (var dim = new SolidBrush(Color.FromArgb(100, 0, 0, 0))) g.FillRectangle(dim, ClientRectangle);
        g.DrawString("按住左键拖动框选区域，Esc 取消", Font, Brushes.White, 12, 12);
        if (_rect.Width <= 0 || _rect.Height <= 0) return;
        g.DrawImage(_shot, _rect, _rect, GraphicsUnit.Pixel);
        using var pen = new Pen(Color.DeepSkyBlue, 1);
        g.DrawRectangle(pen, _rect.X, _rect.Y, _rect.Width - 1, _rect.Height - 1);
        g.DrawString($"{_rect.Width} × {_rect.Height}", Font, Brushes.White, _rect.X, Math.Max(0, _rect.Y - 18));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _start = e.Location;
        _rect = Rectangle.Empty;
        _dragging = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        // 任意方向拖动都规整为正矩形，并限制在屏幕内
        _rect = Rectangle.Intersect(ClientRectangle, Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y),
                                                                       Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y)));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left) return;
        OnMouseMove(e);
        _dragging = false;
        if (_rect.Width <= 0 || _rect.Height <= 0) return;   // 只点了一下：继续等待拖动
        SelectedRect = new Rectangle(_rect.X + _screen.X, _rect.Y + _screen.Y, _rect.Width, _rect.Height);
        if (SaveToFile)
        {
            var path = SavePath ?? Path.Combine(AppContext.BaseDirectory, "images", $"clip_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using (var clip = _shot.Clone(_rect, _shot.PixelFormat)) clip.Save(path, ImageFormat.Png);
            SavedPath = path;
            OnSaved?.Invoke(path);
        }
        DialogResult = DialogResult.OK;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _shot.Dispose();
        base.Dispose(disposing);
    }
}
