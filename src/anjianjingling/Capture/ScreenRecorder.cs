using System.Diagnostics;
using System.Drawing.Imaging;

namespace anjianjingling.Capture;

/// <summary>屏幕录像：后台线程按帧率抓取区域（可画上鼠标指针），JPEG 编码后写入 AVI(MJPG)。</summary>
public sealed class ScreenRecorder
{
    private readonly ScreenCapture _capture = new();
    private Thread? _thread;
    private volatile bool _running;

    public int Fps { get; set; } = 15;
    public bool DrawCursor { get; set; } = true;
    public bool IsRecording => _running;
    public int FrameCount { get; private set; }
    public string? OutputPath { get; private set; }
    public event Action<string, int>? Finished;

    public void Start(string path, Rectangle region)
    {
        if (_running) throw new InvalidOperationException("正在录像中");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var avi = new AviWriter(path, region.Width, region.Height, Fps);
        OutputPath = path;
        FrameCount = 0;
        _running = true;
        _thread = new Thread(() => Loop(avi, region, Fps, DrawCursor)) { IsBackground = true, Name = "ScreenRecorder" };
        _thread.Start();
    }

    /// <summary>停止并写完文件（索引、头部帧数）；未在录像时什么也不做。</summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        _thread!.Join();
        Finished?.Invoke(OutputPath!, FrameCount);
    }

    private void Loop(AviWriter avi, Rectangle r, int fps, bool cursor)
    {
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ps = new EncoderParameters(1);
        ps.Param[0] = new EncoderParameter(Encoder.Quality, 80L);
        var sw = Stopwatch.StartNew();
        byte[]? frame = null;
        using (avi)
        {
            while (_running)
            {
                try
                {
                    using var bmp = _capture.CaptureRegion(r.X, r.Y, r.Width, r.Height);
                    if (cursor)
                    {
                        using var g = Graphics.FromImage(bmp);
                        var c = Cursors.Default;
                        var p = Cursor.Position - (Size)r.Location - (Size)c.HotSpot;
                        c.Draw(g, new Rectangle(p, c.Size));
                    }
                    using var ms = new MemoryStream();
                    bmp.Save(ms, codec, ps);
                    frame = ms.ToArray();
                }
                catch (Exception) { /* 抓屏失败（如锁屏、安全桌面）：沿用上一帧 */ }
                // 抓帧慢于帧率时补写上一帧，保证时长与实际一致
                while (frame != null && FrameCount * 1000L / fps <= sw.ElapsedMilliseconds)
                {
                    avi.AddFrame(frame);
                    FrameCount++;
                }
                int wait = (int)(FrameCount * 1000L / fps - sw.ElapsedMilliseconds);
                Thread.Sleep(frame == null ? 1000 / fps : Math.Max(wait, 0));
            }
            avi.Complete();
        }
    }
}
