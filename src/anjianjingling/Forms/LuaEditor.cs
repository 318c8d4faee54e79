/*
 * Provides a WinForms Lua script editor: a RichTextBox with a left gutter that paints line
 * numbers, plus regex-based syntax coloring. Each text change restarts a 180 ms timer. When the
 * timer fires, Highlight recolors the whole text: it first resets every line to plain, then paints
 * numbers, keywords, API names, strings and comments in that order, so later passes override
 * earlier ones. The gutter repaints on scroll, on text and font changes, and on demand. It reads
 * the first visible line from the native control. ScriptChanged and CaretMoved forward edits and
 * caret positions to the host.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace anjianjingling.Forms;

/// <summary>代码编辑器：行号边栏 + Lua 关键字高亮(RichTextBox) + 当前脚本文本访问</summary>
public sealed class LuaEditor : UserControl
{
    /// <summary>
    /// Set while Highlight runs, so a nested call returns at once instead of recoloring over a
    /// half-finished pass.
    /// </summary>
    private bool _highlighting;

    /// <summary>
    /// Used both to suspend and resume painting during recoloring and to query the first visible
    /// line for the gutter.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    private const int WM_SETREDRAW = 0x000B;
    private const int EM_GETFIRSTVISIBLELINE = 0x00CE;

    private readonly System.Windows.Forms.RichTextBox _rtb = new();
    private readonly Panel _gutter = new();
    /// <summary>
    /// Debounces recoloring: each edit restarts it, so Highlight runs only after typing pauses for
    /// the interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer _hlTimer = new();

    public event EventHandler? ScriptChanged;
    public event Action<int, int>? CaretMoved;   // 行号(1起)、列号(1起)

    public LuaEditor()
    {
        _gutter.Dock = DockStyle.Left;
        _gutter.Width = 46;
        _gutter.BackColor = Color.FromArgb(240, 243, 248);
        _gutter.Paint += GutterPaint;

        _rtb.Dock = DockStyle.Fill;
        _rtb.BorderStyle = BorderStyle.None;
        _rtb.Font = new Font("Consolas", 11F);
        _rtb.BackColor = Color.FromArgb(252, 253, 255);
        _rtb.ForeColor = Color.FromArgb(30, 34, 42);
        _rtb.WordWrap = false;
        _rtb.AcceptsTab = true;
        _rtb.ScrollBars = RichTextBoxScrollBars.Both;
        _rtb.DetectUrls = false;
        _rtb.HideSelection = false;
        // Scrolling changes which line numbers are visible, so the gutter must be repainted to
        // stay aligned.
        _rtb.VScroll += (_, _) => _gutter.Invalidate();
        _rtb.HScroll += (_, _) => _gutter.Invalidate();
        _rtb.FontChanged += (_, _) =>
        {
            // Mono 换字号时丢掉颜色，且逐行重设格式会在多色行的行尾之后留下空段（点行尾后打字落到下一行）：
            // 原文重新填入（各行回到单段），保留选区与首个可见行；稍后重新着色，行号按新行高重画
            int selStart = _rtb.SelectionStart, selLen = _rtb.SelectionLength, top = _rtb.GetCharIndexFromPosition(Point.Empty);
            _rtb.SelectAll();
            _rtb.SelectedText = _rtb.Text;
            _rtb.ScrollToCaret(); _rtb.Select(top, 0); _rtb.ScrollToCaret();   // 先到文末再回到原首行，使它停在顶端
            _rtb.Select(selStart, selLen);
            _hlTimer.Stop(); _hlTimer.Start(); _gutter.Invalidate();
        };
        _rtb.TextChanged += (_, _) =>
        {
            // Stopping before starting resets the countdown, so continuous typing keeps deferring
            // the recolor.
            _hlTimer.Stop(); _hlTimer.Start();
            ScriptChanged?.Invoke(this, EventArgs.Empty);
            _gutter.Invalidate();
        };
        _rtb.SelectionChanged += (_, _) =>
            CaretMoved?.Invoke(LineOf(_rtb.SelectionStart), ColumnOf(_rtb.SelectionStart));
        _rtb.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                // Ctrl+A 全选
                _rtb.SelectAll();
                e.SuppressKeyPress = true;
            }
            // Plain Tab inserts four spaces; suppressing the key press stops a tab character from
            // also being inserted. Shift+Tab and Ctrl+Tab pass through unchanged.
            if (e.KeyCode == Keys.Tab && !e.Shift && !e.Control)
            {
                _rtb.SelectedText = "    ";
                e.SuppressKeyPress = true;
            }
        };
        _hlTimer.Interval = 180;
        // Stopping inside Tick makes the timer fire once per burst of edits rather than
        // repeatedly.
        _hlTimer.Tick += (_, _) => { _hlTimer.Stop(); Highlight(); };

        // The fill control is added before the left-docked gutter, so the gutter claims its strip
        // first and the text box fills what remains.
        Controls.Add(_rtb);
        Controls.Add(_gutter);
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Script
    {
        get => _rtb.Text;
        // Recolors immediately. The TextChanged handler has also restarted the timer, so a second
        // pass follows shortly after.
        set { _rtb.Text = value; Highlight(); }
    }

    public RichTextBox Inner => _rtb;
    public void FocusEditor() => _rtb.Focus();

    /// <summary>当前光标所在行号(基准1)</summary>
    public int CurrentLine => LineOf(_rtb.SelectionStart);

    /// <summary>跳转到指定行并将光标置于该行行首</summary>
    public void GotoLine(int line)
    {
        var lines = _rtb.Lines;
        // The line is 0-based here, unlike CurrentLine. Out-of-range values are ignored silently.
        if (line < 0 || line >= lines.Length) return;
        int index = 0;
        for (int i = 0; i < line; i++) index += lines[i].Length + 1;
        _rtb.SelectionStart = index; _rtb.SelectionLength = 0; _rtb.ScrollToCaret();
        _rtb.Focus();
    }

    private int LineOf(int charIndex) => _rtb.GetLineFromCharIndex(charIndex) + 1;
    private int ColumnOf(int charIndex)
    {
        int first = _rtb.GetFirstCharIndexFromLine(_rtb.GetLineFromCharIndex(charIndex));
        // For example, index 7 on a line whose first character is at index 5 gives column 3.
        return charIndex - first + 1;
    }

    /// <summary>
    /// 从第一个可见行开始，按固定行高逐行绘制行号，当前光标所在行高亮显示。
    /// </summary>
    private void GutterPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_gutter.BackColor);
        using var font = new Font("Consolas", 9.5F);
        using var brush = new SolidBrush(Color.FromArgb(130, 142, 162));
        using var brushActive = new SolidBrush(Color.FromArgb(37, 99, 235));

        // 1. 获取 RichTextBox 当前第一个可见行
        int firstLine = (int)SendMessage(_rtb.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
        int totalLines = _rtb.Lines.Length;
        // Assumes every line has the same height as the font, so y = i × height + 2; with a height
        // of 17, the fourth visible line (i = 3) is drawn at y = 53.
        int lineHeight = _rtb.Font.Height; // 行高
        int activeLine = _rtb.GetLineFromCharIndex(_rtb.SelectionStart);

        // 2. 绘制可见的行数 (这里仅绘制最多 200 行，并在超出编辑器高度范围时立即停止)
        for (int i = 0; i < 200; i++)
        {
            int currentLine = firstLine + i;
            if (currentLine >= totalLines) break;

            // 这里的 Y 坐标是当前编辑器顶部往下，这一行位置加上可能的微小偏移
            int yPos = (i * lineHeight) + 2;

            // 如果已经超出编辑器的可视区域下边界，绝对不绘制并停止
            if (yPos > _gutter.Height) break;

            int lineNum = currentLine + 1;
            string num = lineNum.ToString();
            SizeF textSize = g.MeasureString(num, font);
            Brush lineBrush = (currentLine == activeLine) ? brushActive : brush;

            // Right-aligns each number, leaving an 8-pixel margin before the text area.
            g.DrawString(num, font, lineBrush, _gutter.Width - textSize.Width - 8, yPos);
        }
    }

    // ---- 语法高亮(Lua 关键字) ----
    private static readonly Regex RxString = new("\"(?:\\\\.|[^\"\\\\])*\"|'(?:\\\\.|[^'\\\\])*'", RegexOptions.Compiled);
    /// <summary>
    /// The string alternative comes first, so a string that begins earlier is consumed whole and
    /// any -- inside it never starts a comment. Block comments may span lines because of
    /// Singleline.
    /// </summary>
    private static readonly Regex RxComment = new("(?<str>" + RxString + @")|--\[\[.*?\]\]|--[^\n]*", RegexOptions.Compiled | RegexOptions.Singleline);   // 先遇到的字符串整段跳过：字符串里的 -- 不是注释
    /// <summary>
    /// Matches hex literals, or decimal integers with an optional fractional part.
    /// </summary>
    private static readonly Regex RxNumber = new(@"\b0x[0-9a-fA-F]+\b|\b\d+(\.\d+)?\b", RegexOptions.Compiled);   // 匹配数字
    private static readonly Regex RxKeyword = new(@"\b(and|break|do|else|elseif|end|false|for|function|goto|if|in|local|nil|not|or|repeat|return|then|true|until|while)\b", RegexOptions.Compiled);
    private static readonly Regex RxApi = new(@"\b(delay|delayRandom|moveTo|moveR|leftClick|rightClick|middleClick|doubleClick|wheel|drag|keyPress|keyDown|keyUp|hotkey|typeText|sayText|findImage|findColor|waitImage|exists|screenshot|colorAt|clipGet|clipSet|run|activate|log|stop|random|now|sleep|mouse|key|screen|win|sys|clip|browser)\b", RegexOptions.Compiled);
    private static readonly Regex RxLine = new(@"[^\n]+", RegexOptions.Compiled);   // 一行的文字（不含换行）
    private static readonly Color CKeyword = Color.FromArgb(175, 45, 130);
    private static readonly Color CString = Color.FromArgb(20, 130, 80);
    private static readonly Color CComment = Color.FromArgb(140, 150, 165);
    private static readonly Color CNumber = Color.FromArgb(198, 106, 22);
    private static readonly Color CApi = Color.FromArgb(30, 90, 200);
    private static readonly Color CPlain = Color.FromArgb(30, 34, 42);

    /// <summary>对全文重新着色，着色期间暂停重绘，完成后恢复原选区</summary>
    public void Highlight()
    {
        // Empty text is skipped; the flag blocks re-entry while a pass is running.
        if (_highlighting || _rtb.TextLength == 0) return;
        _highlighting = true;
        try
        {
            string text = _rtb.Text;
            int selStart = _rtb.SelectionStart;
            int selLen = _rtb.SelectionLength;

            // A wParam of 0 turns redrawing off, so the many select-and-color steps below do not
            // flicker.
            SendMessage(_rtb.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            Paint(RxLine, CPlain, text);   // 全文先还原为普通色（逐行，见 Paint）

            Paint(RxNumber, CNumber, text);
            Paint(RxKeyword, CKeyword, text);
            Paint(RxApi, CApi, text);
            // Order matters: a keyword or number inside a string or comment is painted first, then
            // overwritten by the string or comment color.
            Paint(RxString, CString, text);
            Paint(RxComment, CComment, text);

            _rtb.Select(selStart, selLen);
            if (selLen == 0 && selStart < _rtb.TextLength) _rtb.SelectionColor = CPlain;   // 有选区不设（保留其中的着色）；文末不设：Mono 会在文末留下空的着色段，删去全文后绘制越界
            // A wParam of 1 turns redrawing back on; Invalidate then repaints everything at once.
            SendMessage(_rtb.Handle, WM_SETREDRAW, 1, IntPtr.Zero);
            _rtb.Invalidate();
        }
        catch { /* 高亮失败不影响编辑 */ }
        finally { _highlighting = false; }
    }

    /// <summary>
    /// Hides the inherited Paint event with a private helper. It splits each match into per-line
    /// segments: a comment "--[[a\nb]]" at index 10 is colored as (10,5) and (16,3).
    /// </summary>
    private new void Paint(Regex rx, Color color, string text)
    {
        foreach (System.Text.RegularExpressions.Match m in rx.Matches(text))
        {
            // Skips empty matches, and skips strings matched by the comment regex's str group, so
            // string coloring from the earlier pass is kept.
            if (m.Length == 0 || m.Groups["str"].Success) continue;
            foreach (System.Text.RegularExpressions.Match p in RxLine.Matches(m.Value))   // 逐行着色：Mono 给含换行的选区着色后，点行尾会把光标放到换行之后
            {
                _rtb.Select(m.Index + p.Index, p.Length);
                _rtb.SelectionColor = color;
            }
        }
    }
}
