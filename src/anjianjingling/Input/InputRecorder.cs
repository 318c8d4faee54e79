using System.ComponentModel;
using System.Runtime.InteropServices;
using anjianjingling.Native;

namespace anjianjingling.Input;

/// <summary>键鼠操作录制：低级键盘/鼠标钩子记下操作，停止时生成 Lua 脚本。
/// 钩子回调可能来自别的线程，操作列表一律加锁访问。</summary>
public sealed class InputRecorder
{
    /// <summary>一步操作。T / End 为开始、结束时刻（钩子结构里的毫秒时间），两步之间的间隔生成 delay。</summary>
    private sealed class Step
    {
        public string Kind = "";   // moveTo down up click wheel keyPress hotkey typeText
        public string Arg = "";    // 鼠标键 left/right/middle、键名、组合键或文本
        public uint T, End;
        public int X, Y, N;
    }

    private static readonly string[] ModOrder = { "Ctrl", "Alt", "Shift", "Win" };
    // 美式键盘：VK 0xBA–0xC0、0xDB–0xDE 的字符，及数字键配 Shift 的字符
    private const string Oem = ";=,-./`[\\]'", OemShift = ":+<_>?~{|}\"", DigitShift = ")!@#$%^&*(";

    private readonly List<Step> _steps = new();
    private readonly HashSet<string> _mods = new();   // 正按住的修饰键
    private bool _modAlone;                           // 修饰键按下后还没按别的键
    private readonly HashSet<string> _modsDown = new();   // 按住点鼠标而录成 keyDown 的修饰键，松开时录 keyUp
    private readonly Win32.HookProc _keyProc, _mouseProc;   // 存在字段里，免得委托被 GC 回收
    private IntPtr _keyHook, _mouseHook;

    public bool IsRecording { get; private set; }
    public bool RecordMouseMove { get; set; } = true;
    public bool SmartText { get; set; } = true;
    public int MaxDelayMs { get; set; } = 2000;
    public event Action<bool>? StateChanged;

    public InputRecorder() { _keyProc = OnKey; _mouseProc = OnMouse; }

    public void Start()
    {
        if (IsRecording) return;
        lock (_steps) { _steps.Clear(); _mods.Clear(); _modsDown.Clear(); }
        var hMod = Marshal.GetHINSTANCE(typeof(InputRecorder).Module);
        _keyHook = Win32.SetWindowsHookExW(Win32.WH_KEYBOARD_LL, _keyProc, hMod, 0);
        _mouseHook = Win32.SetWindowsHookExW(Win32.WH_MOUSE_LL, _mouseProc, hMod, 0);
        if (_keyHook == IntPtr.Zero || _mouseHook == IntPtr.Zero)
        {
            var err = new Win32Exception(Marshal.GetLastWin32Error(), "安装键鼠钩子失败");
            Unhook();
            throw err;
        }
        IsRecording = true;
        StateChanged?.Invoke(true);
    }

    /// <summary>停止录制，返回生成的 Lua 脚本。</summary>
    public string Stop()
    {
        Abort();
        lock (_steps) return string.Join("\r\n", Lines());
    }

    /// <summary>卸下钩子，不生成脚本；未在录制时无副作用。</summary>
    public void Abort()
    {
        Unhook();
        if (!IsRecording) return;
        IsRecording = false;
        StateChanged?.Invoke(false);
    }

    private void Unhook()
    {
        if (_keyHook != IntPtr.Zero) Win32.UnhookWindowsHookEx(_keyHook);
        if (_mouseHook != IntPtr.Zero) Win32.UnhookWindowsHookEx(_mouseHook);
        _keyHook = _mouseHook = IntPtr.Zero;
    }

    private IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var k = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(lParam);
            lock (_steps) Key(k.vkCode, (int)wParam is Win32.WM_KEYDOWN or Win32.WM_SYSKEYDOWN, k.time);
        }
        return Win32.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    private IntPtr OnMouse(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var m = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
            lock (_steps) Mouse((int)wParam, m.pt.X, m.pt.Y, (short)(m.mouseData >> 16), m.time);
        }
        return Win32.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    private Step? Last => _steps.Count > 0 ? _steps[^1] : null;

    private void Add(string kind, uint t, string arg, int x = 0, int y = 0, int n = 0) =>
        _steps.Add(new() { Kind = kind, Arg = arg, T = t, End = t, X = x, Y = y, N = n });

    private void Key(uint vk, bool down, uint t)
    {
        if (vk == 0x7B) return;   // F12 是开始/停止录制的热键，不录
        string? mod = vk switch
        {
            0x10 or 0xA0 or 0xA1 => "Shift", 0x11 or 0xA2 or 0xA3 => "Ctrl",
            0x12 or 0xA4 or 0xA5 => "Alt", 0x5B or 0x5C => "Win", _ => null,
        };
        if (mod != null)
        {
            // 单独按下又松开的修饰键记成一次按键；按住期间的自动重复不算
            if (down) _modAlone |= _mods.Add(mod);
            else if (_modsDown.Remove(mod)) { _mods.Remove(mod); Add("keyUp", t, mod.ToUpperInvariant()); }
            else if (_mods.Remove(mod) && _modAlone) { Add("keyPress", t, mod.ToUpperInvariant()); _modAlone = false; }
            return;
        }
        if (!down) return;
        _modAlone = false;

        bool shift = _mods.Contains("Shift");
        char c = _mods.Count > (shift ? 1 : 0) ? '\0' : vk switch
        {
            >= 0x41 and <= 0x5A => (char)(shift ? vk : vk + 32),
            >= 0x30 and <= 0x39 => shift ? DigitShift[(int)vk - 0x30] : (char)vk,
            0x20 => ' ',
            >= 0xBA and <= 0xC0 => (shift ? OemShift : Oem)[(int)vk - 0xBA],
            >= 0xDB and <= 0xDE => (shift ? OemShift : Oem)[(int)vk - 0xDB + 7],
            _ => '\0',
        };
        string? name = vk switch
        {
            >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
            >= 0x70 and <= 0x7B => "F" + (vk - 0x6F),
            _ => KeyboardInput.Named.FirstOrDefault(p => p.Value == vk).Key,   // 首个即正式键名（ENTER、ESC…）
        };
        // 字符聚合：连续的可打印字符并成一句 typeText；没有键名的字符（标点）总是写成文本
        if (c != '\0' && (SmartText || name == null))
        {
            if (SmartText && Last is { Kind: "typeText" } last) { last.Arg += c; last.End = t; }
            else Add("typeText", t, c.ToString());
        }
        else if (name == null) return;
        else if (_mods.Count > 0) Add("hotkey", t, string.Join("+", ModOrder.Where(_mods.Contains)) + "+" + name);
        else Add("keyPress", t, name);
    }

    private void Mouse(int msg, int x, int y, int wheel, uint t)
    {
        var last = Last;
        string button = msg <= Win32.WM_LBUTTONUP ? "left" : msg <= Win32.WM_RBUTTONUP ? "right" : "middle";
        switch (msg)
        {
            case Win32.WM_MOUSEMOVE when RecordMouseMove:
                // 连续移动大约每 100ms 留一个点，终点总是保留
                if (last is { Kind: "moveTo" } && t - last.T < 100) { last.X = x; last.Y = y; last.End = t; }
                else Add("moveTo", t, "", x, y);
                break;
            case Win32.WM_MOUSEWHEEL when wheel / Win32.WHEEL_DELTA != 0:
                int n = wheel / Win32.WHEEL_DELTA;
                if (last is { Kind: "wheel" } && Math.Sign(last.N) == Math.Sign(n)) { last.N += n; last.End = t; }
                else Add("wheel", t, "", n: n);
                break;
            case Win32.WM_LBUTTONDOWN or Win32.WM_RBUTTONDOWN or Win32.WM_MBUTTONDOWN:
                // 按住修饰键点鼠标：修饰键录成 keyDown（松开时 keyUp），不再算单独按下
                foreach (var m in ModOrder) if (_mods.Contains(m) && _modsDown.Add(m)) Add("keyDown", t, m.ToUpperInvariant());
                _modAlone = false;
                Add("down", t, button, x, y);
                break;
            case Win32.WM_LBUTTONUP or Win32.WM_RBUTTONUP or Win32.WM_MBUTTONUP:
                // 同一处按下又松开 → 单击；换了位置 → 按下、移动、松开（拖拽）
                if (last is { Kind: "down" } && last.Arg == button && Math.Abs(last.X - x) <= 2 && Math.Abs(last.Y - y) <= 2)
                { last.Kind = "click"; last.End = t; }
                else Add("up", t, button, x, y);
                break;
        }
    }

    private IEnumerable<string> Lines()
    {
        Step? prev = null;
        foreach (var s in _steps)
        {
            int gap = prev == null ? 0 : Math.Min((int)(s.T - prev.End), MaxDelayMs);
            if (gap > 0) yield return $"delay({gap})";
            bool there = gap <= 0 && prev is { Kind: "moveTo" } && prev.X == s.X && prev.Y == s.Y;   // 鼠标刚移到这里
            prev = s;
            switch (s.Kind)
            {
                case "moveTo": yield return $"moveTo({s.X}, {s.Y})"; break;
                case "wheel": yield return $"wheel({s.N})"; break;
                case "click" when s.Arg != "middle": yield return $"{s.Arg}Click({s.X}, {s.Y})"; break;
                case "click" or "down" or "up":
                    if (!there) yield return $"moveTo({s.X}, {s.Y})";
                    yield return s.Kind == "click" ? "middleClick()" : $"mouse.{s.Kind}(\"{s.Arg}\")";
                    break;
                default: yield return $"{s.Kind}(\"{s.Arg.Replace("\\", "\\\\").Replace("\"", "\\\"")}\")"; break;
            }
        }
    }
}
