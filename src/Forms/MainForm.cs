using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using anjianjingling.Browser;
using anjianjingling.Common;
using anjianjingling.Input;
using anjianjingling.Lua;
using anjianjingling.Capture;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using anjianjingling.Native;
using anjianjingling.Vision;
using anjianjingling.Window;

namespace anjianjingling.Forms;

/// <summary>按键精灵主窗体：任务列表 + 脚本 / 积木 / 录制 / 录屏 / 插件 三栏布局。</summary>
public sealed class MainForm : Form, ILuaHost
{
    // ==================== 主题浅色 ====================
    static readonly Color C_Bg = Color.FromArgb(245, 247, 250);
    static readonly Color C_Panel = Color.White;
    static readonly Color C_Head = Color.FromArgb(233, 238, 247);
    static readonly Color C_HeadText = Color.FromArgb(45, 60, 85);
    static readonly Color C_Sub = Color.FromArgb(130, 140, 158);
    static readonly Color C_Blue = Color.FromArgb(37, 99, 235);
    static readonly Color C_Green = Color.FromArgb(47, 143, 78);
    static readonly Color C_Red = Color.FromArgb(200, 70, 60);

    readonly LuaEngine _engine;
    readonly MouseInput _mouse = new();
    readonly KeyboardInput _keyboard = new();
    readonly WindowManager _windows = new();
    readonly ScreenCapture _capture = new();
    readonly ImageFinder _finder = new();
    readonly ColorFinder _colorFinder = new();
    readonly LogBus _log = new();
    readonly InputRecorder _recorder = new();
    readonly ScreenRecorder _screenRec = new();
    readonly BindingList<LuaTask> _tasks = new();
    readonly ListBox _taskList = new();
    readonly TabControl _detailTabs = new();
    LuaTask? _current;
    bool _sync;
    bool _converting;
    LuaEditor? _editor;
    BlockCanvas? _canvas;
    TreeView? _lib;
    Panel? _paramPanel;
    readonly Label _lblBlockInfo = new();
    readonly TextBox _txtName = new();
    readonly CheckBox _chkEnabled = new();
    readonly CheckBox _chkInfinite = new();
    readonly NumericUpDown _numLoop = new();
    readonly NumericUpDown _numInterval = new();
    readonly Label _lblSource = new();
    readonly ComboBox _cboHotkey = new();
    const int HK_TASK_BASE = 200;   // 任务热键 ID 起点
    readonly Dictionary<int, LuaTask> _taskHotkeys = new();
    readonly FlowLayoutPanel _pluginPanel = new();
    readonly RichTextBox _logBox = new();
    Button? _btnStart;
    Button? _btnPause;
    Button? _btnStop;
    readonly CheckBox _chkJitter = new();
    /// <summary>
    /// This is written on the UI thread and read through JitterEnabled from the thread that calls
    /// the host methods.
    /// </summary>
    volatile bool _jitter = true;
    readonly ToolStripStatusLabel _ssState = new();
    readonly ToolStripStatusLabel _ssCaret = new();
    readonly ToolStripStatusLabel _ssHint = new();
    Label? _lblRecState;
    Button? _btnRecToggle;
    TextBox? _txtRecPreview;
    readonly CheckBox _chkRecMove = new();
    readonly CheckBox _chkRecText = new();
    readonly NumericUpDown _numRecDelay = new();
    Label? _lblCapState;
    readonly NumericUpDown _numFps = new();
    readonly CheckBox _chkCursor = new();
    Rectangle? _capRegion;
    WebView2 _web = new WebView2();
    WebViewBridge? _bridge;
    Task? _webInit;
    readonly TextBox _txtUrl = new();
    readonly System.Windows.Forms.Timer _logTimer = new();
    readonly System.Windows.Forms.Timer _recTimer = new();
    string? _luaPath, _blockPath, _taskPath;
    private static readonly Font _fName = new("Microsoft YaHei UI", 10f, FontStyle.Bold);
    private static readonly Font _fSub = new("Microsoft YaHei UI", 8f);
    private static readonly Font _fHead = new("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
    const string NewTaskScript =
        "-- 新任务\r\n" +
        "log(\"开始执行\")\r\n\r\n" +
        "delay(1000)\r\n\r\n" +
        "log(\"执行完毕\")";

    const string DefaultScript =
        "-- 按键精灵 · Lua 脚本\r\n" +
        "-- 热键：F8 启动 / F9 暂停 / F10 停止 / F11 截图 / F12 录制操作\r\n" +
        "-- 鼠标甩到屏幕左上角 (0,0) 可紧急停止\r\n" +
        "--\r\n" +
        "-- 全局函数：delay / moveTo / leftClick / rightClick / doubleClick\r\n" +
        "--           keyPress / hotkey / typeText / findImage / waitImage / exists\r\n" +
        "--           screenshot / run / activate / log / clipSet / stop\r\n" +
        "-- 命名空间：mouse.*  key.*  screen.*  win.*  browser.*  clip.*  sys.*\r\n\r\n" +
        "log(\"开始执行\")\r\n\r\n" +
        "-- 打开记事本并输入一段中文（Unicode 注入，不受输入法影响）\r\n" +
        "delay(800)\r\n" +
        "run(\"notepad.exe\")\r\n" +
        "delay(1500)\r\n" +
        "typeText(\"你好，这是按键精灵自动输入的文字\")\r\n" +
        "keyPress(\"ENTER\")\r\n\r\n" +
        "-- 循环按 5 次 A 键\r\n" +
        "for i = 1, 5 do\r\n" +
        "    keyPress(\"A\")\r\n" +
        "    delay(200)\r\n" +
        "end\r\n\r\n" +
        "log(\"执行完毕\")";

    const string HelpText =
        "【基础】\r\n" +
        "  delay(毫秒)              等待\r\n" +
        "  delayRandom(最小, 最大)  随机等待\r\n" +
        "  log(\"文字\")              输出日志\r\n" +
        "  stop()                   主动停止脚本\r\n\r\n" +
        "【鼠标】\r\n" +
        "  moveTo(x, y)             移动到屏幕坐标\r\n" +
        "  moveR(dx, dy)            相对移动\r\n" +
        "  leftClick() / leftClick(x, y)\r\n" +
        "  rightClick() / rightClick(x, y)\r\n" +
        "  middleClick()  doubleClick(x, y)\r\n" +
        "  wheel(-1)                滚轮（正上负下）\r\n" +
        "  drag(x1, y1, x2, y2, 毫秒)\r\n" +
        "  mouse.down(\"left\") / mouse.up(\"left\")\r\n" +
        "  local x, y = mouse.pos()\r\n\r\n" +
        "【键盘】\r\n" +
        "  keyPress(\"ENTER\")        单键：A~Z 0~9 F1~F12 ENTER SPACE TAB ESC LEFT UP RIGHT DOWN …\r\n" +
        "  hotkey(\"Ctrl+A\")         组合键\r\n" +
        "  typeText(\"中文文本\")     整段文本注入\r\n" +
        "  keyDown(\"SHIFT\") / keyUp(\"SHIFT\")\r\n\r\n" +
        "【找图找色】\r\n" +
        "  local x, y = findImage(\"images/btn.png\", 0.85)\r\n" +
        "  local x, y = findColor(\"FF0000\", 10)\r\n" +
        "  local x, y = waitImage(\"images/btn.png\", 10000)\r\n" +
        "  if exists(\"images/btn.png\") then … end\r\n" +
        "  screenshot(\"shot.png\")\r\n" +
        "  screen.pick(\"images/btn.png\")   运行时框选截图存成模板\r\n\r\n" +
        "【系统】\r\n" +
        "  run(\"notepad.exe\")\r\n" +
        "  activate(\"记事本\")\r\n" +
        "  clipSet(\"内容\")   local s = clipGet()\r\n\r\n" +
        "【浏览器】\r\n" +
        "  browser.open(\"https://…\")\r\n" +
        "  browser.click(\"#btn\")\r\n" +
        "  browser.type(\"#input\", \"内容\")\r\n" +
        "  browser.wait(\".loaded\", 10000)\r\n" +
        "  local t = browser.text(\".result\")\r\n" +
        "  browser.js(\"document.title\")\r\n\r\n" +
        "【流程】\r\n" +
        "  if 条件 then … elseif … else … end\r\n" +
        "  for i = 1, 10 do … end\r\n" +
        "  while 条件 do … end\r\n" +
        "  break";

    public MainForm()
    {
        _engine = new LuaEngine(this);
        Text = "按键精灵 · 任务 / 脚本 / 积木 / 录制";
        ClientSize = new Size(1360, 860);
        MinimumSize = new Size(1080, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 9f);
        BackColor = C_Bg;

        BuildMenu();
        BuildLayout();

        _logTimer.Interval = 150;
        // The log buffer is drained on the UI thread every 150 ms. Code on other threads only
        // calls _log.Write and never touches the RichTextBox.
        _logTimer.Tick += (s, e) => FlushLog();
        _logTimer.Start();
        _recTimer.Interval = 500;
        _recTimer.Tick += (s, e) => UpdateCapStatus();
        _recTimer.Start();

        _engine.StateChanged += OnEngineState;
        _recorder.StateChanged += OnRecordState;

        // BuildLayout must have run before the first task is added. Selecting it goes through
        // SelectTask into LoadTaskDetail, which dereferences _editor and _canvas.
        _tasks.Add(new LuaTask { Name = "演示任务", Infinite = false, LoopCount = 1, IntervalMs = 1000,
                                 Script = DefaultScript, Source = "内置示例" });
        // Setting the index raises SelectedIndexChanged, which loads the task into the detail
        // panel.
        if (_tasks.Count > 0) _taskList.SelectedIndex = 0;

        // RegisterHotKey needs the window handle, so registration waits for Load. Task hotkeys are
        // rebound here as well, because the rebind triggered by the constructor's _tasks.Add
        // returns early before the handle exists.
        Load += (s, e) => { RegisterHotkeys(); RebindTaskHotkeys(); };
        Shown += async (s, e) => {
            // The browser starts only after the window is visible. A failure is logged, and
            // everything else keeps working.
            try { await EnsureWeb(); _log.Write("内嵌浏览器已就绪"); }
            catch (Exception ex) { _log.Write("WebView2 初始化失败（不影响其他功能）：" + ex.Message); }
        };
        FormClosing += (s, e) => {
            // Each shutdown step has its own try, so one failure does not skip the rest or leave
            // the global hotkeys registered.
            try { _engine.Stop(); } catch { }
            try { _recorder.Abort(); } catch { }
            try { _screenRec.Stop(); } catch { }
            UnregisterHotkeys();
        };
    }

    // ==================== 菜单 ====================
    void BuildMenu()
    {
        var menu = new MenuStrip { Font = new Font("Microsoft YaHei UI", 9f) };
        var fileMenu = new ToolStripMenuItem("文件(&F)");
        fileMenu.DropDownItems.Add("新建任务", null, (s, e) => AddTask());
        fileMenu.DropDownItems.Add("打开脚本…", null, (s, e) => OpenLua());
        fileMenu.DropDownItems.Add("保存脚本", null, (s, e) => SaveLua(false));
        fileMenu.DropDownItems.Add("另存为…", null, (s, e) => SaveLua(true));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("打开任务列表…", null, (s, e) => OpenTaskList());
        fileMenu.DropDownItems.Add("保存任务列表", null, (s, e) => SaveTaskList());
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("退出", null, (s, e) => Close());

        var blockMenu = new ToolStripMenuItem("积木(&B)");
        blockMenu.DropDownItems.Add("新建积木", null, (s, e) => _canvas!.ClearAll());
        blockMenu.DropDownItems.Add("打开积木…", null, (s, e) => OpenBlocks());
        blockMenu.DropDownItems.Add("保存积木", null, (s, e) => SaveBlocks(false));
        blockMenu.DropDownItems.Add(new ToolStripSeparator());
        blockMenu.DropDownItems.Add("积木 → 脚本", null, (s, e) => BlocksToLua());
        blockMenu.DropDownItems.Add("脚本 → 积木", null, (s, e) => { _detailTabs.SelectedIndex = 1; SyncScriptToBlocks(); });
        blockMenu.DropDownItems.Add("运行积木", null, (s, e) => RunBlocks());

        var toolMenu = new ToolStripMenuItem("工具(&O)");
        toolMenu.DropDownItems.Add("框选截图 (F11)", null, (s, e) => TakeClipShot());
        toolMenu.DropDownItems.Add("坐标取色器", null, (s, e) => OpenPicker());
        toolMenu.DropDownItems.Add("找图测试…", null, (s, e) => TestFindImage());
        toolMenu.DropDownItems.Add(new ToolStripSeparator());
        toolMenu.DropDownItems.Add("开始/停止操作录制 (F12)", null, (s, e) => ToggleRecord());
        toolMenu.DropDownItems.Add("全屏录像", null, (s, e) => StartCapture(null));

        var helpMenu = new ToolStripMenuItem("帮助(&H)");
        helpMenu.DropDownItems.Add("Lua 语法速查", null, (s, e) => ShowHelp());
        helpMenu.DropDownItems.Add("关于", null, (s, e) => MessageBox.Show(this,
            "按键精灵 · 全 C# 实现\n\n" +
            "脚本引擎：Lua（MoonSharp 纯托管）\n" +
            "积木编辑：WinForms 自绘拖拽控件\n" +
            "录制：低级键鼠钩子 → 生成 Lua\n" +
            "录屏：GDI 抓帧 + AVI(MJPG) 封装\n\n" +
            "热键：F8 启动 / F9 暂停 / F10 停止\n" +
            "\u3000\u3000\u3000F11 框选截图 / F12 操作录制\n" +
            "鼠标甩到屏幕左上角 (0,0) 紧急停止",
            "关于", MessageBoxButtons.OK, MessageBoxIcon.Information));

        menu.Items.AddRange(new ToolStripItem[] { fileMenu, blockMenu, toolMenu, helpMenu });
        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    // ==================== 主布局 ====================
    void BuildLayout()
    {
        var mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel2,
            SplitterWidth = 5, BackColor = C_Bg
        };
        bool mainInit = false;
        mainSplit.Layout += (s, e) =>
        {
            if (mainInit || mainSplit.Height < 260) return;
            // Panel2 is fixed, so the log pane keeps about 190 px minus the splitter width, e.g.
            // height 760 gives distance 570. Setting SplitterDistance throws when the value is out
            // of range for the current size. The flag makes this a one-shot, so the user's later
            // drags are not overwritten.
            try { mainSplit.SplitterDistance = mainSplit.Height - 190; mainInit = true; }
            catch { /* 窗口尚小 → 下次 Layout 再试 */ }
        };

        var bodySplit = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 5, BackColor = C_Bg
        };
        bool bodyInit = false;
        bodySplit.Layout += (s, e) =>
        {
            if (bodyInit || bodySplit.Width < 400) return;
            // The task list gets a 248 px left pane. It is set once, after the container is wide
            // enough for the value to be accepted.
            try { bodySplit.SplitterDistance = 248; bodyInit = true; }
            catch { /* 窗口尚小 → 下次 Layout 再试 */ }
        };

        var rightSplit = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel2,
            SplitterWidth = 5, BackColor = C_Bg
        };
        bool rightInit = false;
        rightSplit.Layout += (s, e) =>
        {
            if (rightInit || rightSplit.Width < 500) return;
            // This leaves the plugin pane 234 − 5 = 229 px wide.
            try { rightSplit.SplitterDistance = rightSplit.Width - 234; rightInit = true; }
            catch { /* 窗口尚小 → 下次 Layout 再试 */ }
        };

        bodySplit.Panel1.Controls.Add(BuildTaskListPane());
        rightSplit.Panel1.Controls.Add(BuildDetailPane());
        rightSplit.Panel2.Controls.Add(BuildPluginPane());
        bodySplit.Panel2.Controls.Add(rightSplit);
        mainSplit.Panel1.Controls.Add(bodySplit);
        mainSplit.Panel2.Controls.Add(BuildLogPane());
        Controls.Add(mainSplit);
        Controls.Add(BuildStatusBar());
        Controls.Add(BuildToolbar());

        // WinForms docks controls from the end of the collection first. Moving the menu to the
        // last index makes it take the top edge above the toolbar, which was added later.
        var menu = Controls.OfType<MenuStrip>().FirstOrDefault();
        if (menu != null) Controls.SetChildIndex(menu, Controls.Count - 1);
    }

    // ==================== 任务列表 pane ====================
    Control BuildTaskListPane()
    {
        var pane = new Panel { Dock = DockStyle.Fill, BackColor = C_Panel };

        var header = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = C_Head };
        header.Controls.Add(new Label
        {
            Text = "任务列表", Dock = DockStyle.Left, Width = 120, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0), Font = _fHead, ForeColor = C_HeadText
        });
        var addBtn = new Button
        {
            Text = "＋", Dock = DockStyle.Right, Width = 34,
            FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 11f),
            Cursor = Cursors.Hand, ForeColor = C_HeadText, BackColor = C_Head
        };
        addBtn.FlatAppearance.BorderSize = 0;
        addBtn.Click += (s, e) => AddTask();
        header.Controls.Add(addBtn);

        _taskList.Dock = DockStyle.Fill;
        _taskList.BorderStyle = BorderStyle.None;
        _taskList.DrawMode = DrawMode.OwnerDrawFixed;
        _taskList.ItemHeight = 48;
        _taskList.BackColor = C_Panel;
        _taskList.Font = new Font("Microsoft YaHei UI", 9f);
        _taskList.IntegralHeight = false;
        _taskList.HorizontalScrollbar = false;
        _taskList.DrawItem += TaskListDraw;
        _taskList.SelectedIndexChanged += (s, e) =>
        {
            if (_sync) return;
            SelectTask(_taskList.SelectedItem as LuaTask);
        };
        _taskList.MouseDown += (s, e) =>
        {
            var idx = _taskList.IndexFromPoint(e.Location);
            if (idx < 0) return;
            var t = idx < _tasks.Count ? _tasks[idx] : null;
            // The hit area is the right-hand 32 px strip, in the lower part of the row: offset 16
            // px or more within the 48 px item. TaskListDraw places the check box at Right-30 and
            // Top+(48-16)/2 = Top+16, so change both together. A toggle here does not change the
            // selection.
            if (t != null && e.X >= _taskList.ClientSize.Width - 32 && (e.Y % _taskList.ItemHeight) >= 16)
            {
                t.Enabled = !t.Enabled;
                if (t == _current) _chkEnabled.Checked = t.Enabled;
                _taskList.Invalidate();
            }
            else _taskList.SelectedIndex = idx;
        };

        var ctx = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 9f) };
        ctx.Items.Add("新建任务", null, (s, e) => AddTask());
        ctx.Items.Add("复制任务", null, (s, e) => DuplicateTask());
        ctx.Items.Add("删除任务", null, (s, e) => DeleteTask());
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("上移", null, (s, e) => MoveTask(-1));
        ctx.Items.Add("下移", null, (s, e) => MoveTask(1));
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("立即运行此任务", null, (s, e) => RunSelectedTask());
        _taskList.ContextMenuStrip = ctx;

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = C_Head };
        var lblCount = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0), Font = _fSub, ForeColor = C_Sub
        };
        footer.Controls.Add(lblCount);
        void RefreshCount()
        {
            lblCount.Text = $"共 {_tasks.Count} 个任务 · 已勾选 {_tasks.Count(t => t.Enabled)} 个";
        }
        RefreshCount();
        // Adds, removes, inserts and resets all rebuild the list, refresh the counter and
        // re-register task hotkeys, since a removed task may have held one.
        _tasks.ListChanged += (s, e) => { RefreshTaskList(); RefreshCount(); RebindTaskHotkeys(); };
        _taskList.Invalidated += (s, e) => RefreshCount();   // 勾选（列表里的框或「启用」）只重画列表，不发 ListChanged

        // The Fill control is added first so it is docked last and takes the space left after the
        // header and footer.
        pane.Controls.Add(_taskList);
        pane.Controls.Add(footer);
        pane.Controls.Add(header);
        return pane;
    }

    void TaskListDraw(object? sender, DrawItemEventArgs e)
    {
        // The index can be -1 or stale while the list is empty or being rebuilt.
        if (e.Index < 0 || e.Index >= _tasks.Count) return;
        var t = _tasks[e.Index];
        var g = e.Graphics;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var bg = new SolidBrush(sel ? Color.FromArgb(226, 236, 252)
                                           : e.Index % 2 == 0 ? C_Panel : Color.FromArgb(250, 251, 253)))
            g.FillRectangle(bg, e.Bounds);

        Color accent = t == _current ? C_Blue : t.Enabled ? Color.FromArgb(120, 190, 150) : Color.FromArgb(205, 210, 220);
        using (var ac = new SolidBrush(accent))
            g.FillRectangle(ac, new Rectangle(e.Bounds.X, e.Bounds.Y + 9, 3, e.Bounds.Height - 18));

        using (var f1 = new SolidBrush(sel ? Color.FromArgb(20, 40, 80) : Color.FromArgb(40, 48, 60)))
            g.DrawString(t.Name, _fName, f1, new RectangleF(e.Bounds.X + 12, e.Bounds.Y + 6, e.Bounds.Width - 22, 20));
        string sub = (t.Enabled ? "" : "已停用 · ") + (t.Infinite ? "无限循环" : $"循环 {t.LoopCount} 次") + $" · 间隔 {t.IntervalMs}ms";
        using (var f2 = new SolidBrush(C_Sub))
            g.DrawString(sub, _fSub, f2, new RectangleF(e.Bounds.X + 12, e.Bounds.Y + 27, e.Bounds.Width - 22, 18));

        // 启用复选框
        int bx = e.Bounds.Right - 30, by = e.Bounds.Top + (e.Bounds.Height - 16) / 2;
        var box = new Rectangle(bx, by, 16, 16);
        using (var bf = new SolidBrush(t.Enabled ? C_Green : Color.White))
            g.FillRectangle(bf, box);
        using (var bp = new Pen(t.Enabled ? Color.FromArgb(38, 112, 62) : Color.FromArgb(180, 188, 200)))
            g.DrawRectangle(bp, box);
        if (t.Enabled)
        {
            using var wp = new Pen(Color.White, 1.8f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawLine(wp, box.Left + 4, box.Top + 8, box.Left + 7, box.Top + 12);
            g.DrawLine(wp, box.Left + 7, box.Top + 12, box.Left + 12, box.Top + 4);
        }
        using (var sp = new Pen(Color.FromArgb(238, 241, 246)))
            g.DrawLine(sp, e.Bounds.Left + 10, e.Bounds.Bottom - 1, e.Bounds.Right - 6, e.Bounds.Bottom - 1);
    }

    // ==================== 右侧：任务详情 + 脚本/积木编辑 ====================
    Control BuildDetailPane()
    {
        var pane = new Panel { Dock = DockStyle.Fill, BackColor = C_Bg };

        // --- 任务属性条 ---
        var props = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = C_Panel, Padding = new Padding(10, 7, 10, 4) };
        var row1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false };
        row1.Controls.Add(new Label { Text = "任务名", AutoSize = true, Margin = new Padding(2, 7, 8, 0), ForeColor = C_HeadText });
        _txtName.Width = 210; _txtName.Height = 26; _txtName.Margin = new Padding(0, 3, 12, 0);
        _txtName.Font = new Font("Microsoft YaHei UI", 9.5f);
        _txtName.TextChanged += (s, e) =>
        {
            if (_sync || _current == null) return;
            _current.Name = _txtName.Text;
            _taskList.Invalidate();
        };
        row1.Controls.Add(_txtName);
        _chkEnabled.Text = "启用"; _chkEnabled.AutoSize = true; _chkEnabled.Margin = new Padding(0, 7, 12, 0);
        _chkEnabled.CheckedChanged += (s, e) =>
        {
            if (_sync || _current == null) return;
            _current.Enabled = _chkEnabled.Checked;
            _taskList.Invalidate();
        };
        row1.Controls.Add(_chkEnabled);
        _chkInfinite.Text = "无限循环"; _chkInfinite.AutoSize = true; _chkInfinite.Margin = new Padding(0, 7, 8, 0);
        _chkInfinite.CheckedChanged += (s, e) =>
        {
            if (_sync || _current == null) return;
            _current.Infinite = _chkInfinite.Checked;
            _numLoop.Enabled = !_chkInfinite.Checked;
            // The spinner keeps its value while disabled, so turning infinite looping off copies
            // that value back into the task.
            if (!_chkInfinite.Checked) _current.LoopCount = (int)_numLoop.Value;
            _taskList.Invalidate();
        };
        row1.Controls.Add(_chkInfinite);
        _numLoop.Minimum = 1; _numLoop.Maximum = 999999; _numLoop.Width = 70; _numLoop.Margin = new Padding(0, 4, 4, 0);
        _numLoop.ValueChanged += (s, e) =>
        {
            if (_sync || _current == null) return;
            _current.LoopCount = (int)_numLoop.Value; _taskList.Invalidate();
        };
        row1.Controls.Add(_numLoop);
        row1.Controls.Add(new Label { Text = "次  间隔", AutoSize = true, Margin = new Padding(0, 7, 6, 0), ForeColor = C_HeadText });
        _numInterval.Minimum = 0; _numInterval.Maximum = 3600000; _numInterval.Increment = 100; _numInterval.Width = 80;
        _numInterval.Margin = new Padding(0, 4, 4, 0);
        _numInterval.ValueChanged += (s, e) =>
        {
            if (_sync || _current == null) return;
            _current.IntervalMs = (int)_numInterval.Value; _taskList.Invalidate();
        };
        row1.Controls.Add(_numInterval);
        row1.Controls.Add(new Label { Text = "ms", AutoSize = true, Margin = new Padding(0, 7, 14, 0), ForeColor = C_HeadText });
        row1.Controls.Add(new Label { Text = "启动热键", AutoSize = true, Margin = new Padding(0, 7, 6, 0), ForeColor = C_HeadText });
        _cboHotkey.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboHotkey.Width = 74; _cboHotkey.Margin = new Padding(0, 4, 0, 0);
        _cboHotkey.Items.AddRange(new object[] { "无", "F1", "F2", "F3", "F4", "F5", "F6", "F7" });
        _cboHotkey.SelectedIndexChanged += (s, e) =>
        {
            if (_sync || _current == null) return;
            // Index 0 ("无") means no hotkey and is stored as an empty string.
            _current.Hotkey = _cboHotkey.SelectedIndex <= 0 ? "" : (string)_cboHotkey.SelectedItem!;
            _lblSource.Text = "来源 " + (string.IsNullOrEmpty(_current.Source) ? "内置" : _current.Source)
                               + " · 热键 " + (string.IsNullOrEmpty(_current.Hotkey) ? "未绑定" : _current.Hotkey);
            RebindTaskHotkeys();
        };
        row1.Controls.Add(_cboHotkey);

        var row2 = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, WrapContents = false, Padding = new Padding(2, 2, 0, 0) };
        _lblSource.Text = "未选中任务";
        _lblSource.ForeColor = C_Sub; _lblSource.Font = _fSub; _lblSource.AutoSize = false; _lblSource.Size = new Size(240, 20);
        _lblSource.TextAlign = ContentAlignment.MiddleLeft; _lblSource.AutoEllipsis = true;
        _lblSource.Margin = new Padding(0, 5, 10, 0);
        row2.Controls.Add(_lblSource);
        row2.Controls.Add(MakeButton("▶ 运行此任务", (s, e) => RunSelectedTask(), back: C_Green));
        row2.Controls.Add(MakeButton("校验语法", (s, e) => ValidateScript()));
        row2.Controls.Add(MakeButton("另存脚本", (s, e) => SaveLua(true)));

        props.Controls.Add(row1);
        props.Controls.Add(row2);

        // --- 编辑标签：脚本 / 积木 ---
        _detailTabs.SelectedIndexChanged += (s, e) =>
        {
            // Index 1 is the block page because of the order the pages are added below. Other code
            // also selects pages by index 0 and 1.
            if (_detailTabs.SelectedIndex == 1) SyncScriptToBlocks();
        };
        _detailTabs.Dock = DockStyle.Fill;
        _detailTabs.Font = new Font("Microsoft YaHei UI", 9.5f);
        _detailTabs.TabPages.Add(BuildScriptPage());
        _detailTabs.TabPages.Add(BuildBlockPage());
        _detailTabs.TabPages.Add(BuildRecordPage());
        _detailTabs.TabPages.Add(BuildBrowserPage());

        pane.Controls.Add(_detailTabs);
        pane.Controls.Add(props);
        return pane;
    }

    TabPage BuildScriptPage()
    {
        var page = new TabPage("脚本代码");
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(6, 5, 0, 0), WrapContents = false, BackColor = C_Bg };
        bar.Controls.Add(MakeButton("▶ 运行 (F8)", (s, e) => RunEditorScript(), C_Green));
        bar.Controls.Add(MakeButton("校验", (s, e) => ValidateScript()));
        bar.Controls.Add(MakeButton("打开", (s, e) => OpenLua()));
        bar.Controls.Add(MakeButton("保存", (s, e) => SaveLua(false)));
        bar.Controls.Add(MakeButton("转成积木 ▶", (s, e) => _detailTabs.SelectedIndex = 1, C_Blue));
        bar.Controls.Add(MakeButton("插入示例", (s, e) => _editor!.Script = DefaultScript));
        bar.Controls.Add(MakeButton("A＋", (s, e) => _editor!.Inner.Font = new Font("Consolas", _editor.Inner.Font.Size + 1)));
        bar.Controls.Add(MakeButton("A－", (s, e) => _editor!.Inner.Font = new Font("Consolas", Math.Max(8, _editor.Inner.Font.Size - 1))));

        _editor = new LuaEditor { Dock = DockStyle.Fill };
        _editor.CaretMoved += (line, col) => _ssCaret.Text = $"行 {line}, 列 {col}";
        // The selected task's script is taken straight from the editor on every change.
        _editor.ScriptChanged += (s, e) => { if (_current != null) _current.Script = _editor.Script; };

        page.Controls.Add(_editor);
        page.Controls.Add(bar);
        return page;
    }

    TabPage BuildBlockPage()
    {
        var page = new TabPage("积木编程");
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(6, 5, 0, 0), WrapContents = true, BackColor = C_Bg };
        bar.Controls.Add(MakeButton("◀ 从脚本载入", (s, e) => SyncScriptToBlocks(), C_Blue));
        bar.Controls.Add(MakeButton("▶ 运行积木", (s, e) => RunBlocks(), C_Green));
        bar.Controls.Add(MakeButton("上移", (s, e) => _canvas!.MoveSelected(-1)));
        bar.Controls.Add(MakeButton("下移", (s, e) => _canvas!.MoveSelected(1)));
        bar.Controls.Add(MakeButton("复制", (s, e) => _canvas!.DuplicateSelected()));
        bar.Controls.Add(MakeButton("删除", (s, e) => _canvas!.RemoveSelected()));
        bar.Controls.Add(MakeButton("保存积木", (s, e) => SaveBlocks(false)));
        bar.Controls.Add(MakeButton("清空", (s, e) => _canvas!.ClearAll()));

        // 命令库（左）
        _lib = new TreeView
        {
            Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 9f),
            FullRowSelect = true, HideSelection = false, ShowLines = false,
            ItemHeight = 24, BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(252, 253, 255)
        };
        BuildLibrary();
        _lib.ItemDrag += (s, e) =>
        {
            // Only leaf nodes carry a key in Tag. Category nodes are not draggable.
            if (e.Item is TreeNode tn && tn.Tag is string key)
                DoDragDrop(new DataObject("aj_block_key", key), DragDropEffects.Copy);
        };
        _lib.DoubleClick += (s, e) =>
        {
            if (_lib.SelectedNode?.Tag is string key) AddBlockFromLibrary(key);
        };
        _lib.AfterSelect += (s, e) =>
        {
            if (_lib.SelectedNode?.Tag is string key)
            {
                var def = BlockCatalog.Find(key);
                if (def != null && def.Help.Length > 0) _lblBlockInfo.Text = def.Help;
            }
        };

        // 画布（中）
        _canvas = new BlockCanvas { Dock = DockStyle.Fill };
        _canvas.SelectionChanged += b => BuildParamPanel(b);
        _canvas.EditRequested += b => BuildParamPanel(b);
        _canvas.Changed += () =>
        {
            _lblBlockInfo.Text = $"共 {CountBlocks(_canvas.Blocks)} 个积木";
            // Any canvas edit replaces the editor text with Lua generated from the blocks. Through
            // ScriptChanged, this also replaces the selected task's script. The check is skipped
            // while a conversion is running, which avoids an endless script ↔ blocks loop.
            if (!_converting && _current != null)
            {
                _converting = true;
                try { _editor!.Script = BlockCatalog.ToLua(_canvas.Blocks); }
                finally { _converting = false; }
            }
        };

        // 参数面板（右）
        _paramPanel = new Panel { Dock = DockStyle.Right, Width = 230, BackColor = Color.FromArgb(252, 253, 255), Padding = new Padding(10), AutoScroll = true };

        var libHeader = PaneHeader("命令库（双击 / 拖入）", DockStyle.Top);
        var libPane = new Panel { Dock = DockStyle.Left, Width = 198 };
        libPane.Controls.Add(_lib);
        libPane.Controls.Add(libHeader);

        var mid = new Panel { Dock = DockStyle.Fill };
        mid.Controls.Add(_canvas);
        _lblBlockInfo.Text = "从左侧命令库双击或拖入积木";
        _lblBlockInfo.Dock = DockStyle.Bottom; _lblBlockInfo.Height = 24;
        _lblBlockInfo.TextAlign = ContentAlignment.MiddleLeft;
        _lblBlockInfo.Padding = new Padding(10, 0, 0, 0);
        _lblBlockInfo.BackColor = C_Head; _lblBlockInfo.ForeColor = Color.FromArgb(90, 105, 130);
        _lblBlockInfo.Font = _fSub;

        var right = new Panel { Dock = DockStyle.Right, Width = 230 };
        right.Controls.Add(_paramPanel);
        right.Controls.Add(PaneHeader("参数", DockStyle.Top));

        page.Controls.Add(mid);
        page.Controls.Add(right);
        page.Controls.Add(libPane);
        page.Controls.Add(_lblBlockInfo);
        page.Controls.Add(bar);

        BuildParamPanel(null);
        return page;
    }

    TabPage BuildRecordPage()
    {
        var page = new TabPage("录制 / 录屏");

        // 上半：操作录制
        var recGroup = new GroupBox { Text = "  操作录制（键盘鼠标 → 生成 Lua）", Dock = DockStyle.Fill, Padding = new Padding(8), Font = new Font("Microsoft YaHei UI", 9f) };
        var recBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
        _btnRecToggle = MakeButton("● 开始录制 (F12)", (s, e) => ToggleRecord(), C_Red);
        _lblRecState = new Label { Text = "未录制", AutoSize = true, Margin = new Padding(14, 9, 0, 0), ForeColor = C_Sub };
        recBar.Controls.Add(_btnRecToggle);
        recBar.Controls.Add(_lblRecState);

        var recOpt = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
        _chkRecMove.Text = "录鼠标移动"; _chkRecMove.Checked = true; _chkRecMove.AutoSize = true; _chkRecMove.Margin = new Padding(4, 7, 0, 0);
        _chkRecText.Text = "字符聚合"; _chkRecText.Checked = true; _chkRecText.AutoSize = true; _chkRecText.Margin = new Padding(12, 7, 0, 0);
        _numRecDelay.Minimum = 200; _numRecDelay.Maximum = 60000; _numRecDelay.Value = 2000; _numRecDelay.Increment = 500; _numRecDelay.Width = 76; _numRecDelay.Margin = new Padding(10, 6, 0, 0);
        recOpt.Controls.AddRange(new Control[] { _chkRecMove, _chkRecText, new Label { Text = "最大延时(ms)", AutoSize = true, Margin = new Padding(12, 9, 0, 0) }, _numRecDelay });

        var recActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, WrapContents = false };
        recActions.Controls.Add(MakeButton("填入当前任务 →", (s, e) =>
        {
            if (_txtRecPreview!.Text.Length == 0) { _log.Write("还没有录制结果"); return; }
            _editor!.Script = _txtRecPreview.Text;
            _detailTabs.SelectedIndex = 0;
            _log.Write("录制脚本已填入当前任务");
        }, C_Blue));
        recActions.Controls.Add(MakeButton("▶ 直接运行", (s, e) =>
        {
            if (_txtRecPreview!.Text.Length > 0) _engine.Run(_txtRecPreview.Text);
        }, C_Green));
        recActions.Controls.Add(MakeButton("清空", (s, e) => { _txtRecPreview!.Select(0, 0); _txtRecPreview.Clear(); }));

        _txtRecPreview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                                       Font = new Font("Consolas", 10f), BackColor = Color.FromArgb(252, 253, 255), BorderStyle = BorderStyle.FixedSingle };
        _txtRecPreview.SizeChanged += (s, e) => recGroup.PerformLayout();   // Mono 建句柄时把多行框缩回一行高：重新铺满
        recGroup.Controls.Add(_txtRecPreview);
        recGroup.Controls.Add(recActions);
        recGroup.Controls.Add(recOpt);
        recGroup.Controls.Add(recBar);

        // 下半：屏幕录像
        var capGroup = new GroupBox { Text = "  屏幕录像（AVI / MJPG）", Dock = DockStyle.Fill, Padding = new Padding(8), Font = new Font("Microsoft YaHei UI", 9f) };
        var capBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
        capBar.Controls.Add(MakeButton("全屏录像", (s, e) => StartCapture(null), C_Red));
        capBar.Controls.Add(MakeButton("框选区域", (s, e) => PickCaptureRegion()));
        capBar.Controls.Add(MakeButton("停止录像", (s, e) => { _screenRec.Stop(); UpdateCapStatus(); }));

        var capOpt = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
        _numFps.Minimum = 1; _numFps.Maximum = 30; _numFps.Value = 15; _numFps.Width = 56; _numFps.Margin = new Padding(6, 6, 0, 0);
        _chkCursor.Text = "录鼠标指针"; _chkCursor.Checked = true; _chkCursor.AutoSize = true; _chkCursor.Margin = new Padding(12, 7, 0, 0);
        capOpt.Controls.AddRange(new Control[] { new Label { Text = "帧率", AutoSize = true, Margin = new Padding(4, 9, 0, 0) }, _numFps, _chkCursor });

        _lblCapState = new Label { Dock = DockStyle.Fill, Text = "空闲。录像保存在程序目录 recordings/ 下。", ForeColor = C_Sub, Padding = new Padding(4, 8, 0, 0) };
        capGroup.Controls.Add(_lblCapState);
        capGroup.Controls.Add(capOpt);
        capGroup.Controls.Add(capBar);

        var tableBody = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 5, BackColor = C_Bg };
        bool init = false;
        tableBody.Layout += (s, e) => { if (!init && tableBody.Height >= 200) { try { tableBody.SplitterDistance = (int)(tableBody.Height * 0.64); init = true; } catch { /* 下次再试 */ } } };
        tableBody.Panel1.Controls.Add(recGroup);
        tableBody.Panel2.Controls.Add(capGroup);
        page.Controls.Add(tableBody);

        // This may be raised off the UI thread. The status label is updated through BeginInvoke.
        _screenRec.Finished += (path, frames) =>
        {
            _log.Write($"录屏完成：{path}（{frames} 帧）");
            BeginInvoke(new Action(() => UpdateCapStatus()));
        };
        return page;
    }

    // ==================== WebView2 浏览器 ====================

    TabPage BuildBrowserPage()
    {
        var page = new TabPage("内嵌浏览器");
        var bar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = C_Bg };
        var btnBack = MiniNav("←", 6);
        var btnFwd = MiniNav("→", 44);
        var btnRefresh = MiniNav("⟳", 82);
        var btnGo = new Button { Text = "转到", Left = 0, Top = 6, Width = 68, Height = 26, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _txtUrl.Left = 124; _txtUrl.Top = 7; _txtUrl.Width = 600; _txtUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _txtUrl.Font = new Font("Microsoft YaHei UI", 9.5f);
        // The Go button stays 78 px from the right edge, no further left than 200. The URL box
        // starts at 124 and ends 8 px before the button, e.g. a bar 900 wide → Go at 822, box 690
        // wide.
        bar.Layout += (s, e) => { btnGo.Left = Math.Max(200, bar.Width - 78); _txtUrl.Width = Math.Max(120, btnGo.Left - 132); };
        btnBack.Click += (s, e) => { if (_web.CoreWebView2?.CanGoBack ?? false) _web.CoreWebView2.GoBack(); };
        btnFwd.Click += (s, e) => { if (_web.CoreWebView2?.CanGoForward ?? false) _web.CoreWebView2.GoForward(); };
        btnRefresh.Click += (s, e) => _web.CoreWebView2?.Reload();
        btnGo.Click += (s, e) => NavigateUrl();
        _txtUrl.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) NavigateUrl(); };

        _web = new WebView2 { Dock = DockStyle.Fill };
        bar.Controls.AddRange(new Control[] { btnBack, btnFwd, btnRefresh, _txtUrl, btnGo });
        page.Controls.Add(_web);
        page.Controls.Add(bar);
        return page;
    }

    Button MiniNav(string text, int left) => new()
    { Text = text, Left = left, Width = 34, Top = 6, Height = 26, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

    // ==================== 插件面板 ====================
    Control BuildPluginPane()
    {
        var pane = new Panel { Dock = DockStyle.Fill, BackColor = C_Panel };
        pane.Controls.Add(PaneHeader("插件", DockStyle.Top));
        pane.Controls.Add(_pluginPanel);
        pane.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 24, Text = "插件面板 · 点击直接调用", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Font = _fSub, ForeColor = C_Sub, BackColor = C_Head });

        _pluginPanel.Dock = DockStyle.Fill;
        _pluginPanel.FlowDirection = FlowDirection.TopDown;
        _pluginPanel.WrapContents = false;
        _pluginPanel.AutoScroll = true;
        _pluginPanel.BackColor = C_Panel;
        _pluginPanel.Padding = new Padding(0, 4, 0, 4);

        PluginGroup("屏幕与定位", Color.FromArgb(139, 92, 246));
        PluginItem("坐标取色器", () => OpenPicker());
        PluginItem("框选截图 (F11)", () => TakeClipShot());
        PluginItem("全屏截图", () => { ScreenShot("images/shot_" + DateTime.Now.ToString("HHmmss") + ".png"); });
        PluginItem("找图测试…", () => TestFindImage());
        PluginItem("打开图库目录", () =>
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "images");
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
        });

        PluginGroup("录制", Color.FromArgb(226, 104, 72));
        PluginItem("开始/停止键鼠录制", () => ToggleRecord());
        PluginItem("全屏录屏", () => StartCapture(null));
        PluginItem("框选区域录屏", () => PickCaptureRegion());
        PluginItem("停止录屏", () => { _screenRec.Stop(); UpdateCapStatus(); });
        PluginItem("打开录像目录", () =>
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "recordings");
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
        });

        PluginGroup("脚本", Color.FromArgb(59, 130, 246));
        PluginItem("运行当前任务", () => RunSelectedTask());
        PluginItem("积木 → 脚本", () => BlocksToLua());
        PluginItem("脚本 → 积木", () => { _detailTabs.SelectedIndex = 1; SyncScriptToBlocks(); });
        PluginItem("打开脚本…", () => OpenLua());
        PluginItem("载入积木…", () => OpenBlocks());

        PluginGroup("系统与帮助", Color.FromArgb(100, 116, 139));
        PluginItem("窗口列表", () =>
        {
            var ws = _windows.GetWindows();
            _log.Write($"当前可见窗口 {ws.Count} 个：");
            // Only the first 40 windows are listed, with their handles in hex.
            foreach (var w in ws.Take(40)) _log.Write($"  · {w.Title}  [0x{w.Handle.ToInt64():X}]");
        });
        PluginItem("Lua 语法速查", () => ShowHelp());
        PluginItem("关于", () => MessageBox.Show(this,
            "按键精灵 · 全 C# 实现\n\nLua 引擎 MoonSharp / 自绘积木 / 键鼠录制 / AVI 录屏",
            "关于", MessageBoxButtons.OK, MessageBoxIcon.Information));
        return pane;
    }

    void PluginGroup(string title, Color color)
    {
        _pluginPanel.Controls.Add(new Label
        {
            Text = "▍ " + title, Width = 186, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 6, 0, 0), Margin = new Padding(6, 8, 6, 2),
            Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold), ForeColor = color
        });
    }

    void PluginItem(string text, Action onClick)
    {
        var b = new Button
        {
            Text = "  " + text, Width = 186, Height = 30, Margin = new Padding(6, 2, 6, 2),
            FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.White, ForeColor = Color.FromArgb(45, 55, 72),
            Cursor = Cursors.Hand, Font = new Font("Microsoft YaHei UI", 9f)
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(224, 229, 238);
        b.FlatAppearance.BorderSize = 1;
        b.MouseEnter += (s, e) => { b.BackColor = Color.FromArgb(232, 240, 254); b.FlatAppearance.BorderColor = Color.FromArgb(160, 190, 240); };
        b.MouseLeave += (s, e) => { b.BackColor = Color.White; b.FlatAppearance.BorderColor = Color.FromArgb(224, 229, 238); };
        // A failing plugin action is logged and does not reach the message loop.
        b.Click += (s, e) => { try { onClick(); } catch (Exception ex) { _log.Write("插件执行失败：" + ex.Message); } };
        _pluginPanel.Controls.Add(b);
    }

    // ==================== 日志 & 工具栏 ====================
    Control BuildLogPane()
    {
        var pane = new Panel { Dock = DockStyle.Fill, BackColor = C_Panel };
        var header = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = C_Head };
        header.Controls.Add(new Label { Text = "运行日志", Dock = DockStyle.Left, Width = 120, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Font = _fHead, ForeColor = C_HeadText });
        var clearBtn = new Button { Text = "清空", Dock = DockStyle.Right, Width = 56, FlatStyle = FlatStyle.Flat, BackColor = C_Head, ForeColor = C_HeadText, Font = _fSub, Cursor = Cursors.Hand };
        clearBtn.FlatAppearance.BorderSize = 0;
        clearBtn.Click += (s, e) => _logBox.Clear();
        header.Controls.Add(clearBtn);

        _logBox.Dock = DockStyle.Fill;
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = RichTextBoxScrollBars.Vertical;
        _logBox.BackColor = Color.FromArgb(28, 32, 40);
        _logBox.ForeColor = Color.FromArgb(214, 222, 235);
        _logBox.BorderStyle = BorderStyle.None;
        _logBox.Font = new Font("Consolas", 9.5f);
        _logBox.WordWrap = false;
        _logBox.DetectUrls = false;
        pane.Controls.Add(_logBox);
        pane.Controls.Add(header);
        return pane;
    }

    void FlushLog()
    {
        var lines = _log.Drain();
        if (lines.Count == 0) return;
        _logBox.SuspendLayout();
        foreach (var line in lines)
        {
            // Collapse the selection at the end before setting the color, so the appended text
            // takes that color.
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.SelectionLength = 0;
            // Error keywords are checked first, so a line containing both 失败 and 完成 is shown red.
            _logBox.SelectionColor = line.Contains("失败") || line.Contains("错误") || line.Contains("✘")
                ? Color.FromArgb(255, 138, 128)
                : line.Contains("✔") || line.Contains("完成") || line.Contains("已保存")
                    ? Color.FromArgb(140, 225, 160)
                    : Color.FromArgb(214, 222, 235);
            _logBox.AppendText(line + Environment.NewLine);
        }
        // Once the text passes 200 000 chars, the oldest 80 000 are cut, leaving about 120 000.
        if (_logBox.TextLength > 200000)
        {
            _logBox.Select(0, 80000);
            _logBox.SelectedText = "";
        }
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
        _logBox.ResumeLayout();
    }

    Control BuildToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = C_Panel, Padding = new Padding(6, 6, 0, 0) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = C_Panel };

        _btnStart = MakeButton("▶ 启动 (F8)", (s, e) => StartQueue(), C_Green);
        _btnStart.Width = 108;
        _btnPause = MakeButton("‖ 暂停 (F9)", (s, e) => _engine.PauseOrResume());
        _btnStop = MakeButton("■ 停止 (F10)", (s, e) => _engine.Stop(), C_Red);
        flow.Controls.Add(_btnStart);
        flow.Controls.Add(_btnPause);
        flow.Controls.Add(_btnStop);
        flow.Controls.Add(Sep());
        flow.Controls.Add(MakeButton("＋ 新建任务", (s, e) => AddTask(), C_Blue));
        flow.Controls.Add(MakeButton("复制", (s, e) => DuplicateTask()));
        flow.Controls.Add(MakeButton("删除", (s, e) => DeleteTask()));
        flow.Controls.Add(Sep());
        flow.Controls.Add(MakeButton("录制 (F12)", (s, e) => ToggleRecord()));
        flow.Controls.Add(MakeButton("截图 (F11)", (s, e) => TakeClipShot()));
        flow.Controls.Add(Sep());
        _chkJitter.Text = "拟人化";
        _chkJitter.Checked = true;
        _chkJitter.CheckedChanged += (s, e) => _jitter = _chkJitter.Checked;
        _chkJitter.AutoSize = true;
        _chkJitter.Margin = new Padding(4, 11, 0, 0);
        flow.Controls.Add(_chkJitter);

        bar.Controls.Add(flow);
        return bar;
    }

    static Label Sep() => new Label
    { Text = "│", AutoSize = true, ForeColor = Color.FromArgb(210, 216, 226), Margin = new Padding(8, 8, 8, 0) };

    Control BuildStatusBar()
    {
        var bar = new StatusStrip { BackColor = C_Head, SizingGrip = false };
        _ssState.Text = "状态：空闲"; _ssState.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        _ssState.ForeColor = C_Green;
        _ssCaret.Text = "行 1, 列 1"; _ssCaret.ForeColor = C_Sub;
        _ssCaret.BorderSides = ToolStripStatusLabelBorderSides.Left; _ssCaret.BorderStyle = Border3DStyle.Etched;
        _ssHint.Text = "F8 启动 · F9 暂停 · F10 停止 · F11 截图 · F12 录制 · 鼠标到 (0,0) 急停";
        _ssHint.ForeColor = C_Sub; _ssHint.Spring = true; _ssHint.TextAlign = ContentAlignment.MiddleRight;
        bar.Items.Add(_ssState);
        bar.Items.Add(_ssHint);
        bar.Items.Add(_ssCaret);
        return bar;
    }

    static Control PaneHeader(string text, DockStyle dock) => new Label
    {
        Text = "  " + text, Dock = dock, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
        BackColor = C_Head, ForeColor = C_HeadText
    };

    static Button MakeButton(string text, EventHandler onClick, Color? back = null)
    {
        var b = new Button
        {
            Text = text, AutoSize = false, Height = 28, Width = Math.Max(78, text.Length * 13 + 16),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            Font = new Font("Microsoft YaHei UI", 9f),
            Margin = new Padding(4, 3, 0, 0)
        };
        if (back is { } bc)
        {
            b.BackColor = bc;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
        }
        else
        {
            b.BackColor = Color.White;
            b.FlatAppearance.BorderColor = Color.FromArgb(214, 220, 230);
        }
        b.Click += onClick;
        return b;
    }

    // ==================== 任务 ====================
    void AddTask()
    {
        // The number comes from the count before adding, e.g. 3 existing tasks give "任务 4". Names
        // are not checked for uniqueness.
        var t = new LuaTask { Name = $"任务 {_tasks.Count + 1}", Script = NewTaskScript,
                              Source = "新建", LoopCount = 1, IntervalMs = 1000 };
        _tasks.Add(t);
        // Setting SelectedItem raises SelectedIndexChanged with _sync false, which makes the new
        // task current and loads it.
        _taskList.SelectedItem = t;
        _txtName.Focus();
        _txtName.SelectAll();
        _log.Write("已新建任务：" + t.Name);
    }

    void DuplicateTask()
    {
        if (_current == null) return;
        var copy = new LuaTask
        {
            Name = _current.Name + " 副本", Enabled = _current.Enabled, Infinite = _current.Infinite,
            LoopCount = _current.LoopCount, IntervalMs = _current.IntervalMs, Script = _current.Script,
            Hotkey = _current.Hotkey, Source = _current.Source
        };
        int idx = _tasks.IndexOf(_current);
        _tasks.Insert(idx + 1, copy);
        _taskList.SelectedItem = copy;
        _log.Write("已复制任务：" + copy.Name);
    }

    void DeleteTask()
    {
        if (_current == null) return;
        var name = _current.Name;
        int idx = _tasks.IndexOf(_current);
        // Clear _current first so the rebuild fired by RemoveAt does not try to reselect the
        // removed task.
        _current = null;
        _tasks.RemoveAt(idx);
        // The task that moved into the deleted slot is selected, or the new last one. Deleting
        // index 2 of 3 selects index 1.
        if (_tasks.Count > 0) _taskList.SelectedIndex = Math.Min(idx, _tasks.Count - 1);
        else LoadTaskDetail(null);
        _log.Write("已删除任务：" + name);
    }

    void MoveTask(int dir)
    {
        if (_current == null) return;
        int i = _tasks.IndexOf(_current), j = i + dir;
        if (j < 0 || j >= _tasks.Count) return;
        // j is valid on the list after removal too: moving index 2 up gives j = 1. Each of the two
        // edits triggers a rebuild, so the selection is restored afterwards.
        _tasks.RemoveAt(i);
        _tasks.Insert(j, _current);
        _taskList.SelectedItem = _current;
    }

    void SelectTask(LuaTask? t)
    {
        // Assign _current before loading the detail panel. LoadTaskDetail sets the editor text,
        // and the editor's ScriptChanged handler writes that text into _current. If the old task
        // were still current, it would be overwritten with the new task's script.
        _current = t;
        LoadTaskDetail(t);
        _taskList.Invalidate();
    }

    void RefreshTaskList()
    {
        // Restore the previous value instead of clearing it. This keeps a caller that already set
        // _sync from having it reset underneath it.
        bool old = _sync;
        _sync = true;
        try
        {
            _taskList.BeginUpdate();
            // Rebuilding Items fires SelectedIndexChanged. _sync makes the list handler ignore
            // those events so the detail panel is not reloaded mid-rebuild.
            _taskList.Items.Clear();
            foreach (var t in _tasks) _taskList.Items.Add(t);
            // The previously current task is reselected only if it is still in the list. Otherwise
            // the selection is cleared.
            if (_current != null && _tasks.Contains(_current)) _taskList.SelectedItem = _current;
            else _taskList.ClearSelected();
            _taskList.EndUpdate();
        }
        finally { _sync = old; }
        _taskList.Invalidate();
    }

    void LoadTaskDetail(LuaTask? t)
    {
        _sync = true;
        // _sync keeps the property controls' change handlers from writing values back into the
        // task while they are being filled. _converting keeps canvas changes from rewriting the
        // editor.
        _converting = true;
        try
        {
            bool has = t != null;
            _txtName.Enabled = has; _chkEnabled.Enabled = has; _chkInfinite.Enabled = has;
            // t! is reached only when has is true, because && short-circuits.
            _numLoop.Enabled = has && !t!.Infinite; _numInterval.Enabled = has;
            _txtName.Text = t?.Name ?? "";
            _chkEnabled.Checked = t?.Enabled ?? false;
            _chkInfinite.Checked = t?.Infinite ?? false;
            // A stored hotkey that is not in the drop-down shows as "无" (index 0). Since _sync is
            // set, the task keeps its stored value until the user picks another one.
            _cboHotkey.SelectedIndex = Math.Max(0, t?.Hotkey is { Length: > 0 } hk && _cboHotkey.Items.Contains(hk) ? _cboHotkey.Items.IndexOf(hk) : 0);
            // NumericUpDown.Value throws outside Minimum..Maximum, so values from a file are
            // clamped. A LoopCount of 0 shows as 1.
            _numLoop.Value = Math.Clamp(t?.LoopCount ?? 1, 1, 999999);
            _numInterval.Value = Math.Clamp(t?.IntervalMs ?? 1000, 0, 3600000);
            _lblSource.Text = t == null ? "未选中任务 · 在左侧任务列表点一个任务"
                : "来源 " + (string.IsNullOrEmpty(t.Source) ? "内置" : t.Source)
                  + " · 热键 " + (string.IsNullOrEmpty(t.Hotkey) ? "未绑定" : t.Hotkey);

            // A task that has only block JSON gets its script generated once and stored on the
            // task.
            if (has && string.IsNullOrWhiteSpace(t!.Script) && !string.IsNullOrWhiteSpace(t.Blocks))
                t.Script = BlockCatalog.ToLua(BlockCatalog.FromJson(t.Blocks));
            _editor!.Script = t?.Script ?? "";
            // Clearing the canvas raises Changed. _converting is still true here, so that handler
            // does not regenerate Lua from an empty canvas over the script that was just loaded.
            _canvas!.ClearAll();
        }
        finally { _converting = false; _sync = false; }
        // This runs after both flags are reset, because SyncScriptToBlocks returns at once while
        // _converting is true.
        SyncScriptToBlocks();
    }

    void SyncScriptToBlocks()
    {
        if (_converting) return;
        // Loading blocks raises canvas Changed. The flag stops that event from converting the same
        // blocks straight back into the editor. On a parse failure the canvas keeps its previous
        // blocks and the error only goes to the log.
        _converting = true;
        try
        {
            var blocks = BlockCatalog.FromLua(_editor!.Script);
            _canvas!.LoadBlocks(blocks);
            _lblBlockInfo.Text = $"共 {CountBlocks(_canvas.Blocks)} 个积木（由脚本转换）";
        }
        catch (Exception ex) { _log.Write("脚本转积木失败：" + ex.Message); }
        finally { _converting = false; }
    }

    void RunSelectedTask()
    {
        if (_current == null) { _log.Write("请先在左侧选中一个任务"); return; }
        var src = _current.Script;
        if (string.IsNullOrWhiteSpace(src)) { _log.Write("任务脚本为空"); return; }
        // The script is validated before starting, so syntax errors are reported without the
        // engine running anything.
        var err = _engine.Validate(src);
        if (err != null) { _log.Write("语法错误：" + err); return; }
        _log.Write("运行任务：" + _current.Name);
        _engine.Run(src);
    }

    // ==================== 积木库 ====================
    void BuildLibrary()
    {
        _lib!.BeginUpdate();
        _lib.Nodes.Clear();
        foreach (var cat in BlockCatalog.Categories)
        {
            var node = new TreeNode(cat) { NodeFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold) };
            foreach (var d in BlockCatalog.All.Where(d => d.Category == cat))
            {
                string t = d.Title;
                for (int i = 0; i < d.Args.Length; i++)
                {
                    // Placeholders {0}, {1} … take the arg default, or its label when there is
                    // none: "Delay {0} ms" with default "1000" → "Delay 1000 ms".
                    string def = string.IsNullOrWhiteSpace(d.Args[i].Default) ? d.Args[i].Label : d.Args[i].Default!;
                    t = t.Replace("{" + i + "}", def);
                }
                var n = new TreeNode(t) { Tag = d.Key };
                if (d.Help.Length > 0) n.ToolTipText = d.Help;
                node.Nodes.Add(n);
            }
            _lib.Nodes.Add(node);
        }
        _lib.ExpandAll();
        _lib.EndUpdate();
    }

    void AddBlockFromLibrary(string key)
    {
        var def = BlockCatalog.Find(key);
        if (def == null) return;
        var block = new LuaBlock { Key = key };
        _canvas!.AddBlock(block, true);
        _lblBlockInfo.Text = "已添加：" + BlockCatalog.RenderTitle(block);
    }

    static int CountBlocks(IEnumerable<LuaBlock> blocks)
    {
        int n = 0;
        foreach (var b in blocks)
        {
            n++;
            // Both branches are counted recursively: an if with 2 children and 1 else child counts
            // as 4.
            n += CountBlocks(b.Children);
            n += CountBlocks(b.ElseChildren);
        }
        return n;
    }

    // ==================== 积木参数面板 ====================
    void BuildParamPanel(LuaBlock? block)
    {
        _paramPanel!.SuspendLayout();
        while (_paramPanel.Controls.Count > 0) _paramPanel.Controls[0].Dispose();   // 旧参数控件连同子控件释放（释放即移出面板）
        if (block == null)
        {
            _paramPanel.Controls.Add(new Label { Text = "选中一个积木后\n在这里修改参数", Dock = DockStyle.Top, Height = 60, ForeColor = C_Sub, Padding = new Padding(4, 12, 0, 0) });
            _paramPanel.ResumeLayout();
            return;
        }
        var def = BlockCatalog.Find(block.Key);
        if (def == null) { _paramPanel.ResumeLayout(); return; }

        while (block.Values.Count < def.Args.Length) block.Values.Add("");
        var host = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var head = new Label { Text = BlockCatalog.RenderTitle(block), AutoSize = false, Width = 224, Height = 46, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 45, 65) };
        host.Controls.Add(head);
        if (def.Help.Length > 0) host.Controls.Add(new Label { Text = def.Help, Width = 224, Height = 34, ForeColor = C_Sub, Font = new Font("Microsoft YaHei UI", 8f) });

        for (int i = 0; i < def.Args.Length; i++)
        {
            var arg = def.Args[i];
            // Copy the loop variable. A C# for-loop shares one `i` across iterations, so closures
            // capturing `i` would all see def.Args.Length.
            int idx = i;
            host.Controls.Add(new Label { Text = arg.Label, AutoSize = true, ForeColor = Color.FromArgb(90, 105, 130), Margin = new Padding(3, 8, 3, 2) });
            if (arg.Options is { Length: > 0 })
            {
                var combo = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 9f) };
                combo.Items.AddRange(arg.Options);
                var cur = block.Value(idx);
                // The initial selection is made before the handler is attached, so opening the
                // panel does not mark the canvas changed. A stored value that is not among the
                // options is shown as the first option, but it is not written back until the user
                // picks one.
                combo.SelectedItem = arg.Options.Contains(cur) ? cur : arg.Options[0];
                combo.SelectedIndexChanged += (s, e) => { block.Values[idx] = combo.SelectedItem?.ToString() ?? ""; head.Text = BlockCatalog.RenderTitle(block); _canvas!.NotifyChanged(); };
                host.Controls.Add(combo);
            }
            else
            {
                var tb = new TextBox { Width = 220, Text = block.Value(idx), Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.FixedSingle };
                tb.TextChanged += (s, e) => { block.Values[idx] = tb.Text; head.Text = BlockCatalog.RenderTitle(block); _canvas!.NotifyChanged(); };
                host.Controls.Add(tb);
            }
        }
        if (def.Shape is BlockShape.If or BlockShape.ElseIf or BlockShape.IfExists)
        {
            // ToggleElse acts on the canvas selection, and the panel is rebuilt so the button
            // label matches the new state.
            var elBtn = MakeButton(block.HasElse ? "移除 否则 分支" : "添加 否则 分支", (s, e) => { _canvas!.ToggleElse(); BuildParamPanel(block); });
            elBtn.Margin = new Padding(3, 14, 3, 3);
            host.Controls.Add(elBtn);
        }
        var delBtn = MakeButton("删除此积木", (s, e) => _canvas!.RemoveSelected());
        delBtn.Margin = new Padding(3, 6, 3, 3);
        host.Controls.Add(delBtn);

        _paramPanel.Controls.Add(host);
        _paramPanel.ResumeLayout();
    }

    // ==================== 录制 / 录屏 ====================
    void UpdateCapStatus()
    {
        if (_lblCapState == null) return;
        if (_screenRec.IsRecording)
        {
            // Seconds = frames / fps, e.g. 450 frames at 15 fps → 30.0 s. Math.Max guards against
            // a zero fps.
            double sec = _screenRec.FrameCount / (double)Math.Max(1, _screenRec.Fps);
            _lblCapState.Text = $"● 录制中… {_screenRec.FrameCount} 帧 / {sec:0.0} 秒 → {_screenRec.OutputPath}";
            _lblCapState.ForeColor = C_Red;
        }
        else if (_screenRec.OutputPath != null)
        {
            _lblCapState.Text = $"已保存：{_screenRec.OutputPath}（{_screenRec.FrameCount} 帧）";
            _lblCapState.ForeColor = C_Sub;
        }
        else
        {
            _lblCapState.Text = "空闲。录像保存在程序目录 recordings/ 下。";
            _lblCapState.ForeColor = C_Sub;
        }
    }

    void PickCaptureRegion()
    {
        // Only the rectangle is wanted here, so the overlay does not write an image.
        using var ov = new OverlayForm { SaveToFile = false };
        // A width of 16 px or less is treated as a stray click and does not start recording.
        if (ov.ShowDialog(this) == DialogResult.OK && ov.SelectedRect.Width > 16)
        {
            _capRegion = ov.SelectedRect;
            StartCapture(_capRegion);
        }
    }

    void StartCapture(Rectangle? region)
    {
        if (_screenRec.IsRecording) { _log.Write("正在录像中，请先停止"); return; }
        // With no region, the whole virtual screen across all monitors is recorded.
        var r = region ?? SystemInformation.VirtualScreen;
        string dir = Path.Combine(AppContext.BaseDirectory, "recordings");
        string path = Path.Combine(dir, "rec_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".avi");
        try
        {
            // Fps and cursor options must be set before Start.
            _screenRec.Fps = (int)_numFps.Value;
            _screenRec.DrawCursor = _chkCursor.Checked;
            _screenRec.Start(path, r);
            _log.Write($"开始录屏：{r.Width}x{r.Height} @ {_screenRec.Fps}fps → {path}");
            UpdateCapStatus();
        }
        catch (Exception ex) { _log.Write("录屏启动失败：" + ex.Message); }
    }

    void ToggleRecord()
    {
        if (_recorder.IsRecording)
        {
            string text = _recorder.Stop();
            _txtRecPreview!.Text = text;
            // The count is pieces split on '\n', so a trailing newline counts as an extra line:
            // "a\nb\n" → 3.
            _lblRecState!.Text = "已停止，生成 " + (text.Split('\n').Length) + " 行";
            _lblRecState.ForeColor = C_Green;
            _log.Write("录制结束，已生成 Lua 脚本");
        }
        else
        {
            _recorder.RecordMouseMove = _chkRecMove.Checked;
            _recorder.SmartText = _chkRecText.Checked;
            _recorder.MaxDelayMs = (int)_numRecDelay.Value;
            _recorder.Start();
            _log.Write("开始录制，按 F12 停止");
        }
    }

    void OnRecordState(bool recording)
    {
        // Recorder and engine state events may come from other threads, so UI changes are
        // marshalled. On stop, ToggleRecord writes the label text with the line count.
        BeginInvoke(new Action(() =>
        {
            if (_btnRecToggle == null || _lblRecState == null) return;
            _btnRecToggle.Text = recording ? "■ 停止录制 (F12)" : "● 开始录制 (F12)";
            _btnRecToggle.BackColor = recording ? Color.FromArgb(90, 100, 120) : C_Red;
            if (recording)
            {
                _lblRecState.Text = "● 录制中… 去操作目标程序";
                _lblRecState.ForeColor = C_Red;
            }
        }));
    }

    void OpenPicker()
    {
        // Only one picker window is kept. An open one is brought to the front.
        foreach (Form f in Application.OpenForms)
            if (f is PickerForm pf) { pf.Activate(); return; }
        new PickerForm(_log).Show(this);
    }

    void TestFindImage()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "images");
        using var dlg = new OpenFileDialog
        {
            Filter = "图片 (*.png;*.jpg;*.bmp)|*.png;*.jpg;*.bmp|所有文件 (*.*)|*.*",
            InitialDirectory = Directory.Exists(dir) ? dir : AppContext.BaseDirectory
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var screen = SystemInformation.VirtualScreen;
        var sw = Stopwatch.StartNew();
        // The virtual screen's Left/Top can be negative with several monitors. They are passed as
        // the offset so hits come back in screen coordinates.
        using var shot = _capture.CaptureRegion(screen.Left, screen.Top, screen.Width, screen.Height);
        var r = _finder.Find(shot, dlg.FileName, 0.85, screen.Left, screen.Top);
        sw.Stop();
        // A negative X is the not-found result.
        if (r.X < 0) _log.Write($"找图测试：未找到（{sw.ElapsedMilliseconds}ms）");
        else _log.Write($"找图测试：命中 ({r.X}, {r.Y})，相似度 {r.Similarity:0.000}，耗时 {sw.ElapsedMilliseconds}ms");
    }

    // ==================== 热键 ====================
    // 任务热键（动态）：每个已绑热键的任务 → RegisterHotKey
    void RebindTaskHotkeys()
    {
        // Checking IsHandleCreated avoids forcing handle creation just by reading Handle during
        // construction.
        if (!IsHandleCreated) return;
        // Task hotkeys use ids counted up from HK_TASK_BASE with no gaps. The whole 200–223 block
        // is released each time, then only tasks with a usable key get ids. For example, hotkeys
        // F1, none and F3 become ids 200 and 201.
        for (int i = HK_TASK_BASE; i < HK_TASK_BASE + 24; i++) Win32.UnregisterHotKey(Handle, i);
        _taskHotkeys.Clear();
        int n = 0;
        foreach (var t in _tasks)
        {
            if (string.IsNullOrWhiteSpace(t.Hotkey)) continue;
            // Parsing is case-insensitive ("f1" → Keys.F1). For plain keys the Keys value equals
            // the Win32 virtual-key code that RegisterHotKey expects.
            if (!Enum.TryParse<Keys>(t.Hotkey, true, out var key) || key == Keys.None) continue;
            int id = HK_TASK_BASE + n++;
            // MOD_NOREPEAT stops a held key from sending repeated WM_HOTKEY messages, so one press
            // starts one run.
            Win32.RegisterHotKey(Handle, id, Win32.MOD_NOREPEAT, (uint)key);
            _taskHotkeys[id] = t;
        }
    }

    void RunTaskByHotkey(LuaTask t)
    {
        _taskList.SelectedItem = t;    // 同步选中任务 + 详情面板（经 SelectedIndexChanged）
        _detailTabs.SelectedIndex = 0; // 切脚本页
        RunSelectedTask();
    }

    const int HK_START = 100, HK_PAUSE = 101, HK_STOP = 102, HK_SHOT = 103, HK_REC = 104;

    void RegisterHotkeys()
    {
        Win32.RegisterHotKey(Handle, HK_START, Win32.MOD_NOREPEAT, (uint)Keys.F8);
        Win32.RegisterHotKey(Handle, HK_PAUSE, Win32.MOD_NOREPEAT, (uint)Keys.F9);
        Win32.RegisterHotKey(Handle, HK_STOP, Win32.MOD_NOREPEAT, (uint)Keys.F10);
        Win32.RegisterHotKey(Handle, HK_SHOT, Win32.MOD_NOREPEAT, (uint)Keys.F11);
        Win32.RegisterHotKey(Handle, HK_REC, Win32.MOD_NOREPEAT, (uint)Keys.F12);
    }

    void UnregisterHotkeys()
    {
        for (int id = HK_START; id <= HK_REC; id++) Win32.UnregisterHotKey(Handle, id);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Win32.WM_HOTKEY)
        {
            int id = m.WParam.ToInt32();
            // Ids from 200 up are task hotkeys. The fixed F8–F12 ids live at 100–104 and are
            // handled by the switch.
            if (id >= HK_TASK_BASE)
            {
                if (_taskHotkeys.TryGetValue(id, out var ht)) RunTaskByHotkey(ht);
            }
            else switch (id)
            {
                case HK_START: StartQueue(); break;
                case HK_PAUSE: _engine.PauseOrResume(); break;
                case HK_STOP: _engine.Stop(); break;
                case HK_SHOT: TakeClipShot(); break;
                case HK_REC: ToggleRecord(); break;
            }
        }
        // Always pass the message on, including WM_HOTKEY, so default processing still happens.
        base.WndProc(ref m);
    }

    // ==================== 文本编辑区 ====================
    void RunEditorScript()
    {
        var err = _engine.Validate(_editor!.Script);
        if (err != null) { _log.Write("语法错误：" + err); return; }
        _engine.Run(_editor.Script);
    }

    void ValidateScript()
    {
        var err = _engine.Validate(_editor!.Script);
        _log.Write(err == null ? "✔ 语法校验通过" : "✘ 语法错误：" + err);
    }

    void StartQueue()
    {
        // Only one run at a time. The Start button is disabled in the same non-Idle states via
        // OnEngineState.
        if (_engine.State != LuaState.Idle) { _log.Write("已有脚本在运行"); return; }
        if (!_tasks.Any(t => t.Enabled)) { _log.Write("没有勾选的任务"); return; }
        // The list is copied for the queue, but the task objects are shared with the UI.
        _engine.RunQueue(_tasks.ToList());
    }

    void BlocksToLua()
    {
        if (_canvas!.Blocks.Count == 0) { _log.Write("画布上没有积木"); return; }
        _converting = true;
        try { _editor!.Script = BlockCatalog.ToLua(_canvas.Blocks); }
        finally { _converting = false; }
        _detailTabs.SelectedIndex = 0;
        _log.Write($"积木已写回脚本（{CountBlocks(_canvas.Blocks)} 个积木）");
    }

    void RunBlocks()
    {
        if (_canvas!.Blocks.Count == 0) { _log.Write("画布上没有积木"); return; }
        var lua = BlockCatalog.ToLua(_canvas.Blocks);
        var err = _engine.Validate(lua);
        if (err != null) { _log.Write("积木生成的脚本有语法错误：" + err); return; }
        _engine.Run(lua);
    }

    void OnEngineState(LuaState state)
    {
        BeginInvoke(new Action(() =>
        {
            var text = state == LuaState.Running ? "运行中" : state == LuaState.Paused ? "已暂停" : "空闲";
            _ssState.Text = "状态：" + text;
            _ssState.ForeColor = state == LuaState.Running ? C_Blue
                : state == LuaState.Paused ? Color.FromArgb(200, 140, 40) : C_Green;
            if (_btnStart != null) _btnStart.Enabled = state == LuaState.Idle;
        }));
    }

    // ==================== 文件 ====================
    void OpenLua()
    {
        using var dlg = new OpenFileDialog { Filter = "Lua 脚本 (*.lua)|*.lua|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _editor!.Script = File.ReadAllText(dlg.FileName);
        _luaPath = dlg.FileName;
        _detailTabs.SelectedIndex = 0;
        _log.Write("已打开脚本：" + dlg.FileName);
    }

    void SaveLua(bool saveAs)
    {
        // The path is remembered after the first open or save. Later plain saves write there
        // without asking.
        if (saveAs || _luaPath == null)
        {
            using var dlg = new SaveFileDialog { Filter = "Lua 脚本 (*.lua)|*.lua", FileName = (_current?.Name ?? "script") + ".lua" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _luaPath = dlg.FileName;
        }
        File.WriteAllText(_luaPath!, _editor!.Script);
        _log.Write("脚本已保存：" + _luaPath);
    }

    void OpenBlocks()
    {
        using var dlg = new OpenFileDialog { Filter = "积木文件 (*.ajb)|*.ajb|所有文件 (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var blocks = BlockCatalog.FromJson(File.ReadAllText(dlg.FileName));
            // The canvas and editor are set together explicitly, so the canvas's Changed handler
            // must not regenerate the script as well.
            _converting = true;
            try { _canvas!.LoadBlocks(blocks); _editor!.Script = BlockCatalog.ToLua(blocks); }
            finally { _converting = false; }
            _blockPath = dlg.FileName;
            _detailTabs.SelectedIndex = 1;
            _log.Write("已载入积木并转成脚本：" + dlg.FileName);
        }
        catch (Exception ex) { _log.Write("积木文件读取失败：" + ex.Message); }
    }

    void SaveBlocks(bool saveAs)
    {
        if (saveAs || _blockPath == null)
        {
            using var dlg = new SaveFileDialog { Filter = "积木文件 (*.ajb)|*.ajb", FileName = (_current?.Name ?? "blocks") + ".ajb" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _blockPath = dlg.FileName;
        }
        File.WriteAllText(_blockPath!, BlockCatalog.ToJson(_canvas!.Blocks));
        _log.Write("积木已保存：" + _blockPath);
    }

    void OpenTaskList()
    {
        using var dlg = new OpenFileDialog { Filter = "任务列表 (*.ajt)|*.ajt|所有文件 (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        List<LuaTask> loaded;   // 先读好再清空：坏文件不动现有列表
        try { loaded = LuaTaskFile.FromJson(File.ReadAllText(dlg.FileName)); }
        catch (Exception ex) { _log.Write("任务列表读取失败：" + ex.Message); return; }
        // Clear the current task so the rebuild does not reselect a task from the previous list.
        _current = null;
        // Events are suspended during the bulk load so that ResetBindings raises a single Reset
        // and one rebuild, not one per task.
        _tasks.RaiseListChangedEvents = false;
        _tasks.Clear();
        foreach (var t in loaded) _tasks.Add(t);
        _tasks.RaiseListChangedEvents = true;
        _tasks.ResetBindings();
        _taskPath = dlg.FileName;
        if (_tasks.Count > 0) _taskList.SelectedIndex = 0;
        else LoadTaskDetail(null);
        _log.Write("已打开任务列表：" + dlg.FileName);
    }

    void SaveTaskList()
    {
        if (_taskPath == null)
        {
            using var dlg = new SaveFileDialog { Filter = "任务列表 (*.ajt)|*.ajt", FileName = "tasks.ajt" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _taskPath = dlg.FileName;
        }
        File.WriteAllText(_taskPath!, LuaTaskFile.ToJson(_tasks));
        _log.Write("任务列表已保存：" + _taskPath);
    }

    // ==================== 截图 / 帮助 ====================
    void TakeClipShot()
    {
        using var ov = new OverlayForm();
        ov.OnSaved += f => _log.Write("截图已保存（可直接当模板图用）：" + f);
        ov.ShowDialog(this);
    }

    void ShowHelp()
    {
        MessageBox.Show(this, HelpText, "Lua 语法速查", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ==================== ILuaHost：内嵌浏览器 ====================
    Task EnsureWeb()
    {
        // Initialisation is cached, so the environment is created at most once. Later callers
        // share the same task, including its outcome.
        if (_webInit == null) _webInit = InitWeb();
        return _webInit;
    }

    async Task InitWeb()
    {
        var dataDir = Path.Combine(AppContext.BaseDirectory, "webview2_data");
        // A null browser folder uses the installed WebView2 runtime. User data is kept beside the
        // program.
        var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
        await _web.EnsureCoreWebView2Async(env);
        _bridge = new WebViewBridge(_web);
        _web.CoreWebView2.Navigate("about:blank");
        // This event can arrive outside the UI thread's normal flow, so the URL box is updated
        // through BeginInvoke.
        _web.CoreWebView2.SourceChanged += (s, e) => BeginInvoke(new Action(() =>
            _txtUrl.Text = _web.Source?.AbsoluteUri ?? ""));
    }

    void NavigateUrl()
    {
        var url = _txtUrl.Text.Trim();
        if (url.Length == 0) return;
        if (!url.StartsWith("http") && !url.StartsWith("about:")) url = "https://" + url;
        // The continuation runs on a pool thread, so navigation is marshalled back to the UI
        // thread. It runs even if initialisation failed. The null-conditional then skips it.
        _ = EnsureWeb().ContinueWith(_ => BeginInvoke(new Action(() => _web.CoreWebView2?.Navigate(url))));
    }

    public void Log(string msg) => _log.Write(msg);
    public bool JitterEnabled => _jitter;
    /// <summary>
    /// Relative script paths resolve against the program directory, not the working directory:
    /// "images/btn.png" → &lt;BaseDirectory&gt;/images/btn.png.
    /// </summary>
    string ResolvePath(string p) => Path.IsPathRooted(p) ? p : Path.Combine(AppContext.BaseDirectory, p);

    void ILuaHost.MouseMove(int x, int y) => _mouse.MoveTo(x, y);
    void ILuaHost.MouseMoveR(int dx, int dy) => _mouse.MoveR(dx, dy);
    void ILuaHost.MouseClick(string button, int? x, int? y)
    { var b = button.ToLowerInvariant() switch { "right" => MouseButton.Right, "middle" => MouseButton.Middle, _ => MouseButton.Left };
      // Jitter applies only when explicit coordinates are given, so a click at the current cursor
      // position stays exact. Unknown button names fall back to the left button.
      _mouse.Click(b, x, y, JitterEnabled && x.HasValue); }
    void ILuaHost.MouseDoubleClick(int? x, int? y) => _mouse.DoubleClick(x, y, JitterEnabled && x.HasValue);
    void ILuaHost.MouseDown(string button) => _mouse.ButtonDown(ToBtn(button));
    void ILuaHost.MouseUp(string button) => _mouse.ButtonUp(ToBtn(button));
    void ILuaHost.MouseWheel(int delta) => _mouse.Wheel(delta);
    void ILuaHost.MouseDrag(int x1, int y1, int x2, int y2, int ms) => _mouse.Drag(x1, y1, x2, y2, ms);
    (int X, int Y) ILuaHost.MousePosition() { var p = _mouse.Position; return (p.X, p.Y); }
    static MouseButton ToBtn(string b) => b.ToLowerInvariant() switch
    { "right" => MouseButton.Right, "middle" => MouseButton.Middle, _ => MouseButton.Left };

    void ILuaHost.KeyPress(string key) => _keyboard.KeyPress(key);
    void ILuaHost.KeyDown(string key) => _keyboard.KeyDown(key);
    void ILuaHost.KeyUp(string key) => _keyboard.KeyUp(key);
    void ILuaHost.HotKey(string expr) => _keyboard.HotKey(expr);
    void ILuaHost.TypeText(string text) => _keyboard.TypeText(text);

    public (int W, int H) ScreenSize()
    {
        var s = SystemInformation.VirtualScreen;
        return (s.Width, s.Height);
    }

    public string ColorAt(int x, int y)
    {
        using var bmp = _capture.CaptureRegion(x, y, 1, 1);
        var c = bmp.GetPixel(0, 0);
        // Upper-case RRGGBB, e.g. (255, 0, 0) → "FF0000", the same form findColor takes.
        return $"{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    public (int X, int Y) FindColor(int x1, int y1, int x2, int y2, string hex, int tolerance)
    {
        // The rectangle is inclusive: x1 = 10, x2 = 19 captures 10 px. Math.Max keeps equal or
        // reversed corners at one pixel.
        using var bmp = _capture.CaptureRegion(x1, y1, Math.Max(1, x2 - x1 + 1), Math.Max(1, y2 - y1 + 1));
        var p = _colorFinder.FindColor(bmp, 0, 0, bmp.Width - 1, bmp.Height - 1, ColorFinder.ParseHex(hex), tolerance);
        // Hits are relative to the captured bitmap, so the region origin is added back. (-1, -1)
        // means not found.
        return p.X < 0 ? (-1, -1) : (p.X + x1, p.Y + y1);
    }

    public (int X, int Y, double Sim) FindImage(int x1, int y1, int x2, int y2, string templatePath, double similarity)
    {
        var path = ResolvePath(templatePath);
        // A missing template throws, so the script sees an error instead of an ordinary "not
        // found".
        if (!File.Exists(path)) throw new FileNotFoundException("模板图片不存在：" + path);
        using var bmp = _capture.CaptureRegion(x1, y1, Math.Max(1, x2 - x1 + 1), Math.Max(1, y2 - y1 + 1));
        return _finder.Find(bmp, path, similarity, x1, y1);
    }

    public void ScreenShot(string path)
    {
        path = ResolvePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bmp = _capture.CaptureScreen();
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        _log.Write("截图已保存：" + path);
    }

    public string? PickRegion(string? savePath)
    {
        string? result = null;
        // The overlay is shown on the UI thread. Invoke blocks the caller until the dialog closes,
        // so result is final when returned.
        Invoke(new Action(() =>
        {
            using var ov = new OverlayForm { SavePath = savePath == null ? null : ResolvePath(savePath) };
            ov.OnSaved += f => { result = f; };
            ov.ShowDialog(this);
            // Fallback when the overlay recorded a saved path without raising OnSaved.
            if (result == null && ov.SavedPath != null) result = ov.SavedPath;
        }));
        return result;
    }

    public void Launch(string path, string arguments) => _windows.Launch(path, arguments);

    public bool ActivateWindow(string titleKeyword)
    {
        bool ok = _windows.ActivateByTitle(titleKeyword);
        _log.Write(ok ? "已激活窗口：" + titleKeyword : "未找到窗口：" + titleKeyword);
        return ok;
    }

    public string[] ListWindows() => _windows.GetWindows().Select(w => w.Title).ToArray();

    public string ClipGet()
    {
        string s = "";
        // The clipboard is accessed through the UI thread. Failures, such as the clipboard being
        // held by another process, are swallowed and yield an empty string.
        Invoke(new Action(() => { try { s = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { } }));
        return s;
    }

    public void ClipSet(string text) => Invoke(new Action(() => { try { Clipboard.SetText(text); } catch { } }));

    public void BrowserOpen(string url)
    {
        // Blocks the calling thread for up to 30 s while the embedded browser initialises.
        EnsureWeb().Wait(30000);
        _bridge!.Open(url);
        _log.Write("浏览器已打开：" + url);
    }

    public bool BrowserClick(string sel) { EnsureWeb().Wait(30000); return _bridge!.Click(sel); }
    public bool BrowserType(string sel, string text) { EnsureWeb().Wait(30000); return _bridge!.Type(sel, text); }
    public bool BrowserWaitFor(string sel, int ms) { EnsureWeb().Wait(30000); return _bridge!.WaitFor(sel, ms); }
    public string BrowserGetText(string sel) { EnsureWeb().Wait(30000); return _bridge!.GetText(sel); }
    public string BrowserExecJs(string js) { EnsureWeb().Wait(30000); return _bridge!.ExecJs(js); }
    public void BrowserShot(string path) { EnsureWeb().Wait(30000); _bridge!.Shot(ResolvePath(path)); }

    public void BrowserBack() { EnsureWeb().Wait(30000); BeginInvoke(new Action(() => { if (_web.CoreWebView2?.CanGoBack ?? false) _web.CoreWebView2.GoBack(); })); }
    public void BrowserForward() { EnsureWeb().Wait(30000); BeginInvoke(new Action(() => { if (_web.CoreWebView2?.CanGoForward ?? false) _web.CoreWebView2.GoForward(); })); }
    public void BrowserReload() { EnsureWeb().Wait(30000); BeginInvoke(new Action(() => _web.CoreWebView2?.Reload())); }
}
