using anjianjingling.Native;

namespace anjianjingling.Input;

/// <summary>键盘注入：键名 → 虚拟键码，SendInput 按下/弹起；文本走 KEYEVENTF_UNICODE（不受输入法影响）。</summary>
public sealed class KeyboardInput
{
    internal static readonly Dictionary<string, ushort> Named = new()
    {
        ["ENTER"] = 0x0D, ["SPACE"] = 0x20, ["TAB"] = 0x09, ["ESC"] = 0x1B, ["BACKSPACE"] = 0x08, ["DELETE"] = 0x2E,
        ["INSERT"] = 0x2D, ["LEFT"] = 0x25, ["UP"] = 0x26, ["RIGHT"] = 0x27, ["DOWN"] = 0x28, ["HOME"] = 0x24,
        ["END"] = 0x23, ["PAGEUP"] = 0x21, ["PAGEDOWN"] = 0x22, ["SHIFT"] = 0x10, ["CTRL"] = 0x11, ["ALT"] = 0x12, ["WIN"] = 0x5B,
    };

    public void KeyPress(string key) { var vk = Vk(key); Send(vk, false); Send(vk, true); }
    public void KeyDown(string key) => Send(Vk(key), false);
    public void KeyUp(string key) => Send(Vk(key), true);

    /// <summary>"Ctrl+Shift+S"：依次按下，逆序弹起。</summary>
    public void HotKey(string expression)
    {
        var vks = Combo(expression);
        foreach (var vk in vks) Send(vk, false);
        for (int i = vks.Length - 1; i >= 0; i--) Send(vks[i], true);
    }

    /// <summary>逐个 UTF-16 单元注入 Unicode 字符。</summary>
    public void TypeText(string text) =>
        Win32.Send(text.SelectMany(c => new[] { Key(0, c, Win32.KEYEVENTF_UNICODE), Key(0, c, Win32.KEYEVENTF_UNICODE | Win32.KEYEVENTF_KEYUP) }).ToArray());

    internal static ushort[] Combo(string expression)
    {
        var parts = expression.Split('+');
        return parts.Any(p => p.Trim().Length == 0) ? throw Unknown(expression) : parts.Select(Vk).ToArray();
    }

    /// <summary>键名（不区分大小写）→ 虚拟键码；未知键名抛出脚本可见的错误。</summary>
    internal static ushort Vk(string name)
    {
        var n = name.Trim().ToUpperInvariant();
        if (n.Length == 1 && n[0] is >= 'A' and <= 'Z' or >= '0' and <= '9') return n[0];
        if (n.Length > 1 && n[0] == 'F' && int.TryParse(n.Substring(1), out var f) && f is >= 1 and <= 12) return (ushort)(0x6F + f);
        return Named.TryGetValue(n, out var vk) ? vk : throw Unknown(name);
    }

    private static ArgumentException Unknown(string name) => new($"未知键名：\"{name}\"（可用 A~Z 0~9 F1~F12 ENTER SPACE TAB ESC 等）");

    private static void Send(ushort vk, bool up) => Win32.Send(Key(vk, 0, up ? Win32.KEYEVENTF_KEYUP : 0));

    private static Win32.INPUT Key(ushort vk, ushort scan, uint flags) =>
        new() { type = Win32.INPUT_KEYBOARD, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = flags } } };
}
