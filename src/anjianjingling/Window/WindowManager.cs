using System.Diagnostics;
using System.Text;
using anjianjingling.Native;

namespace anjianjingling.Window;

/// <summary>顶层窗口：枚举、按标题激活、启动程序。</summary>
public sealed class WindowManager
{
    public sealed record WindowInfo(IntPtr Handle, string Title);

    /// <summary>可见且有标题的顶层窗口（按 Z 序）。</summary>
    public List<WindowInfo> GetWindows()
    {
        var list = new List<WindowInfo>();
        Win32.EnumWindows((h, _) =>
        {
            int n = Win32.IsWindowVisible(h) ? Win32.GetWindowTextLengthW(h) : 0;
            if (n > 0)
            {
                var sb = new StringBuilder(n + 1);
                Win32.GetWindowTextW(h, sb, sb.Capacity);
                list.Add(new(h, sb.ToString()));
            }
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>第一个标题包含关键字（不区分大小写）的可见窗口：最小化则还原，再置前。</summary>
    public bool ActivateByTitle(string keyword)
    {
        var w = GetWindows().FirstOrDefault(w => w.Title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        if (w == null) return false;
        if (Win32.IsIconic(w.Handle)) Win32.ShowWindow(w.Handle, Win32.SW_RESTORE);
        Win32.SetForegroundWindow(w.Handle);
        return true;
    }

    public void Launch(string path, string arguments) =>
        Process.Start(new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = true });
}
