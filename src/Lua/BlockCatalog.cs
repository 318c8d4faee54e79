using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace anjianjingling.Lua;

// ============================================================
// 积木目录 —— 用积木拼编程 + 脚本互转的核心
//
//  ① 积木 → Lua 文本（运行时用，ToLua）
//  ② Lua 文本 → 积木（解析脚本用，FromLua）
//
//  保证：FromLua(ToLua(积木)) ≈ 积木，读回来换个文本框也能跑。
// ============================================================
public static class BlockCatalog
{
    public static readonly List<BlockDef> All = new();
    private static readonly Dictionary<string, BlockDef> ByKey = new();

    private static void Add(BlockDef d) { All.Add(d); ByKey[d.Key] = d; }

    public static BlockDef? Find(string key) => ByKey.TryGetValue(key, out var d) ? d : null;

    public static IEnumerable<string> Categories => All.Select(d => d.Category).Distinct();

    static BlockCatalog()
    {
        // ---------- 流程 ----------
        Add(new BlockDef { Key = "delay", Category = "流程", Title = "等待 {0} 毫秒",
            Template = "delay({0})", Args = new[] { new BlockArg("ms", "毫秒", ArgKind.Number, "500") },
            Help = "暂停指定时间" });
        Add(new BlockDef { Key = "delayRandom", Category = "流程", Title = "随机等待 {0} ~ {1} 毫秒",
            Template = "delayRandom({0}, {1})",
            Args = new[] { new BlockArg("min", "最小", ArgKind.Number, "300"), new BlockArg("max", "最大", ArgKind.Number, "800") } });
        Add(new BlockDef { Key = "loopN", Category = "流程", Title = "循环 {0} 次", Shape = BlockShape.LoopN,
            Args = new[] { new BlockArg("n", "次数", ArgKind.Number, "10") } });
        Add(new BlockDef { Key = "loopWhile", Category = "流程", Title = "当 {0} 时循环", Shape = BlockShape.LoopWhile,
            Args = new[] { new BlockArg("cond", "条件", ArgKind.Expr, "i < 10") } });
        Add(new BlockDef { Key = "loopForever", Category = "流程", Title = "无限循环", Shape = BlockShape.LoopWhile });
        Add(new BlockDef { Key = "if", Category = "流程", Title = "如果 {0}", Shape = BlockShape.If,
            Args = new[] { new BlockArg("cond", "条件", ArgKind.Expr, "x >= 0") } });
        Add(new BlockDef { Key = "break", Category = "流程", Title = "跳出循环", Shape = BlockShape.Break });
        Add(new BlockDef { Key = "varSet", Category = "流程", Title = "设置变量 {0} = {1}",
            Template = "{0} = {1}",
            Args = new[] { new BlockArg("name", "变量名", ArgKind.Raw, "x"), new BlockArg("val", "值", ArgKind.Expr, "0") } });
        Add(new BlockDef { Key = "varAdd", Category = "流程", Title = "变量 {0} 增加 {1}",
            Template = "{0} = {0} + {1}",
            Args = new[] { new BlockArg("name", "变量名", ArgKind.Raw, "x"), new BlockArg("val", "增量", ArgKind.Number, "1") } });
        Add(new BlockDef { Key = "comment", Category = "流程", Title = "注释：{0}", Template = "-- {0}",
            Args = new[] { new BlockArg("text", "内容", ArgKind.Raw, "说明") } });
        Add(new BlockDef { Key = "lua", Category = "流程", Title = "自定义代码 {0}", Template = "{0}",
            Args = new[] { new BlockArg("code", "代码", ArgKind.Raw, "-- 原生 Lua") },
            Help = "脚本转换时无法识别的语句会变成此块，原样执行" });

        // ---------- 鼠标 ----------
        Add(new BlockDef { Key = "moveTo", Category = "鼠标", Title = "移动鼠标到 ({0}, {1})", Template = "moveTo({0}, {1})",
            Args = new[] { new BlockArg("x", "X", ArgKind.Number, "500"), new BlockArg("y", "Y", ArgKind.Number, "300") } });
        Add(new BlockDef { Key = "moveR", Category = "鼠标", Title = "相对移动 ({0}, {1})", Template = "moveR({0}, {1})",
            Args = new[] { new BlockArg("dx", "X 偏移", ArgKind.Number, "10"), new BlockArg("dy", "Y 偏移", ArgKind.Number, "10") } });
        Add(new BlockDef { Key = "leftClickXY", Category = "鼠标", Title = "左键点击 ({0}, {1})", Template = "leftClick({0}, {1})",
            Args = new[] { new BlockArg("x", "X", ArgKind.Number, "500"), new BlockArg("y", "Y", ArgKind.Number, "300") } });
        Add(new BlockDef { Key = "leftClick", Category = "鼠标", Title = "左键点击（当前位置）", Template = "leftClick()" });
        Add(new BlockDef { Key = "rightClickXY", Category = "鼠标", Title = "右键点击 ({0}, {1})", Template = "rightClick({0}, {1})",
            Args = new[] { new BlockArg("x", "X", ArgKind.Number, "500"), new BlockArg("y", "Y", ArgKind.Number, "300") } });
        Add(new BlockDef { Key = "rightClick", Category = "鼠标", Title = "右键点击（当前位置）", Template = "rightClick()" });
        Add(new BlockDef { Key = "middleClick", Category = "鼠标", Title = "中键点击（当前位置）", Template = "middleClick()" });
        Add(new BlockDef { Key = "doubleClick", Category = "鼠标", Title = "双击 ({0}, {1})", Template = "doubleClick({0}, {1})",
            Args = new[] { new BlockArg("x", "X", ArgKind.Number, "500"), new BlockArg("y", "Y", ArgKind.Number, "300") } });
        Add(new BlockDef { Key = "mouseDown", Category = "鼠标", Title = "按下鼠标 {0}", Template = "mouse.down({0})",
            Args = new[] { new BlockArg("btn", "按键", ArgKind.Key, "left", new[] { "left", "right", "middle" }) } });
        Add(new BlockDef { Key = "mouseUp", Category = "鼠标", Title = "弹起鼠标 {0}", Template = "mouse.up({0})",
            Args = new[] { new BlockArg("btn", "按键", ArgKind.Key, "left", new[] { "left", "right", "middle" }) } });
        Add(new BlockDef { Key = "wheel", Category = "鼠标", Title = "滚轮 {0} 格（正上负下）", Template = "wheel({0})",
            Args = new[] { new BlockArg("n", "格数", ArgKind.Number, "-1") } });
        Add(new BlockDef { Key = "drag", Category = "鼠标", Title = "拖拽 ({0},{1}) → ({2},{3}) 用时 {4} 毫秒",
            Template = "drag({0}, {1}, {2}, {3}, {4})",
            Args = new[] { new BlockArg("x1", "起点X", ArgKind.Number, "100"), new BlockArg("y1", "起点Y", ArgKind.Number, "100"),
                           new BlockArg("x2", "终点X", ArgKind.Number, "600"), new BlockArg("y2", "终点Y", ArgKind.Number, "400"),
                           new BlockArg("ms", "时长", ArgKind.Number, "500") } });

        // ---------- 键盘 ----------
        Add(new BlockDef { Key = "keyPress", Category = "键盘", Title = "按键 {0}", Template = "keyPress({0})",
            Args = new[] { new BlockArg("k", "键名", ArgKind.Key, "ENTER") },
            Help = "ENTER / SPACE / TAB / ESC / F1~F12 / A~Z / LEFT / UP …" });
        Add(new BlockDef { Key = "hotkey", Category = "键盘", Title = "组合键 {0}", Template = "hotkey({0})",
            Args = new[] { new BlockArg("k", "组合", ArgKind.Key, "Ctrl+A") } });
        Add(new BlockDef { Key = "typeText", Category = "键盘", Title = "输入文本 {0}", Template = "typeText({0})",
            Args = new[] { new BlockArg("t", "文本", ArgKind.Text, "你好，世界") },
            Help = "支持中文，使用 Unicode 注入，不受输入法影响" });
        Add(new BlockDef { Key = "keyDown", Category = "键盘", Title = "按下键 {0}", Template = "keyDown({0})",
            Args = new[] { new BlockArg("k", "键名", ArgKind.Key, "SHIFT") } });
        Add(new BlockDef { Key = "keyUp", Category = "键盘", Title = "弹起键 {0}", Template = "keyUp({0})",
            Args = new[] { new BlockArg("k", "键名", ArgKind.Key, "SHIFT") } });

        // ---------- 视觉 ----------
        Add(new BlockDef { Key = "findImage", Category = "视觉", Title = "找图 {0}，相似度 {1} → 变量 {2}, {3}",
            Template = "{2}, {3} = findImage({0}, {1})",
            Args = new[] { new BlockArg("path", "图片", ArgKind.Text, "images/btn.png"),
                           new BlockArg("sim", "相似度", ArgKind.Number, "0.85"),
                           new BlockArg("vx", "X 变量", ArgKind.Raw, "x"),
                           new BlockArg("vy", "Y 变量", ArgKind.Raw, "y") },
            Help = "找不到时变量为 -1；模板图片放程序目录 images/ 下" });
        Add(new BlockDef { Key = "waitImage", Category = "视觉", Title = "等待图片 {0}，超时 {1} 毫秒 → 变量 {2}, {3}",
            Template = "{2}, {3} = waitImage({0}, {1})",
            Args = new[] { new BlockArg("path", "图片", ArgKind.Text, "images/btn.png"),
                           new BlockArg("ms", "超时", ArgKind.Number, "10000"),
                           new BlockArg("vx", "X 变量", ArgKind.Raw, "x"),
                           new BlockArg("vy", "Y 变量", ArgKind.Raw, "y") } });
        Add(new BlockDef { Key = "findColor", Category = "视觉", Title = "找色 {0}，容差 {1} → 变量 {2}, {3}",
            Template = "{2}, {3} = findColor({0}, {1})",
            Args = new[] { new BlockArg("hex", "颜色", ArgKind.Text, "FF0000"), new BlockArg("tol", "容差", ArgKind.Number, "10"),
                           new BlockArg("vx", "X 变量", ArgKind.Raw, "x"), new BlockArg("vy", "Y 变量", ArgKind.Raw, "y") } });
        Add(new BlockDef { Key = "ifExists", Category = "视觉", Title = "如果屏幕上有图片 {0}（相似度 {1}）", Shape = BlockShape.IfExists,
            Args = new[] { new BlockArg("path", "图片", ArgKind.Text, "images/btn.png"), new BlockArg("sim", "相似度", ArgKind.Number, "0.85") } });
        Add(new BlockDef { Key = "screenshot", Category = "视觉", Title = "截图保存到 {0}", Template = "screenshot({0})",
            Args = new[] { new BlockArg("path", "路径", ArgKind.Text, "shot.png") } });
        Add(new BlockDef { Key = "pickRegion", Category = "视觉", Title = "框选截图存为 {0}", Template = "screen.pick({0})",
            Args = new[] { new BlockArg("path", "路径", ArgKind.Text, "images/btn.png") },
            Help = "运行时弹窗框选一块屏幕区域，直接存成模板图" });

        // ---------- 系统 ----------
        Add(new BlockDef { Key = "run", Category = "系统", Title = "启动程序 {0}", Template = "run({0})",
            Args = new[] { new BlockArg("path", "路径", ArgKind.Text, "notepad.exe") } });
        Add(new BlockDef { Key = "activate", Category = "系统", Title = "激活窗口 {0}", Template = "activate({0})",
            Args = new[] { new BlockArg("title", "标题关键字", ArgKind.Text, "记事本") } });
        Add(new BlockDef { Key = "log", Category = "系统", Title = "日志 {0}", Template = "log({0})",
            Args = new[] { new BlockArg("msg", "内容", ArgKind.Text, "提示信息") } });
        Add(new BlockDef { Key = "clipSet", Category = "系统", Title = "复制到剪贴板 {0}", Template = "clipSet({0})",
            Args = new[] { new BlockArg("text", "内容", ArgKind.Text, "") } });
        Add(new BlockDef { Key = "stop", Category = "系统", Title = "停止脚本", Template = "stop()" });

        // ---------- 网页 ----------
        Add(new BlockDef { Key = "browserOpen", Category = "浏览器", Title = "打开网页 {0}", Template = "browser.open({0})",
            Args = new[] { new BlockArg("url", "网址", ArgKind.Text, "https://www.baidu.com") } });
        Add(new BlockDef { Key = "browserClick", Category = "浏览器", Title = "点击网页元素 {0}", Template = "browser.click({0})",
            Args = new[] { new BlockArg("sel", "选择器", ArgKind.Text, "#btn") } });
        Add(new BlockDef { Key = "browserType", Category = "浏览器", Title = "网页元素 {0} 输入 {1}", Template = "browser.type({0}, {1})",
            Args = new[] { new BlockArg("sel", "选择器", ArgKind.Text, "#input"), new BlockArg("text", "文本", ArgKind.Text, "内容") } });
        Add(new BlockDef { Key = "browserWait", Category = "浏览器", Title = "等待网页元素 {0}，超时 {1} 毫秒", Template = "browser.wait({0}, {1})",
            Args = new[] { new BlockArg("sel", "选择器", ArgKind.Text, ".loaded"), new BlockArg("ms", "超时", ArgKind.Number, "10000") } });
        Add(new BlockDef { Key = "browserText", Category = "浏览器", Title = "读取网页元素 {0} → 变量 {1}", Template = "{1} = browser.text({0})",
            Args = new[] { new BlockArg("sel", "选择器", ArgKind.Text, ".result"), new BlockArg("v", "变量", ArgKind.Raw, "text") } });
        Add(new BlockDef { Key = "browserJs", Category = "浏览器", Title = "执行 JS {0}", Template = "browser.js({0})",
            Args = new[] { new BlockArg("js", "JS 代码", ArgKind.Text, "document.title") } });
        Add(new BlockDef { Key = "browserShot", Category = "浏览器", Title = "网页截图 {0}", Template = "browser.shot({0})",
            Args = new[] { new BlockArg("path", "路径", ArgKind.Text, "web.png") } });
    }

    // ============================================================
    // ① 积木 → Lua
    // ============================================================
    public static string RenderTitle(LuaBlock b)
    {
        var d = Find(b.Key);
        if (d == null) return "未知积木：" + b.Key;
        var parts = new object[d.Args.Length];
        for (int i = 0; i < d.Args.Length; i++)
        {
            var v = b.Value(i);
            if (d.Args[i].Kind == ArgKind.Text) v = "\"" + v + "\"";   // 显示时给文本值加引号
            parts[i] = v;
        }
        try { return string.Format(d.Title, parts); } catch { return d.Title; }
    }

    public static string ToLua(IEnumerable<LuaBlock> blocks)
    {
        var sb = new StringBuilder();
        Emit(blocks, 0, sb);
        return sb.ToString();
    }

    private static void Emit(IEnumerable<LuaBlock> blocks, int level, StringBuilder sb)
    {
        string pad = new string(' ', level * 4);
        foreach (var b in blocks)
        {
            var d = Find(b.Key);
            if (d == null) continue;
            switch (d.Shape)
            {
                case BlockShape.If:
                    sb.AppendLine($"{pad}if {ArgText(d, b, 0)} then");
                    Emit(b.Children, level + 1, sb);
                    if (b.HasElse)   // 只有设置了否则分支才输出 else
                    {
                        sb.AppendLine($"{pad}else");
                        Emit(b.ElseChildren, level + 1, sb);
                    }
                    sb.AppendLine($"{pad}end");
                    break;

                case BlockShape.IfExists:
                    // 用 do 块包住 local，避免 __ix / __iy 泄漏到外层
                    sb.AppendLine($"{pad}do");
                    sb.AppendLine($"{pad}    local __ix, __iy = findImage({ArgText(d, b, 0)}, {ArgText(d, b, 1)})");
                    sb.AppendLine($"{pad}    if __ix >= 0 then");
                    Emit(b.Children, level + 2, sb);
                    if (b.HasElse)
                    {
                        sb.AppendLine($"{pad}    else");
                        Emit(b.ElseChildren, level + 2, sb);
                    }
                    sb.AppendLine($"{pad}    end");
                    sb.AppendLine($"{pad}end");
                    break;

                case BlockShape.LoopN:
                    sb.AppendLine($"{pad}for i = 1, {ArgText(d, b, 0)} do");
                    Emit(b.Children, level + 1, sb);
                    sb.AppendLine($"{pad}end");
                    break;

                case BlockShape.LoopWhile:
                    string cond = d.Args.Length == 0 ? "true" : ArgText(d, b, 0);
                    sb.AppendLine($"{pad}while {cond} do");
                    Emit(b.Children, level + 1, sb);
                    sb.AppendLine($"{pad}end");
                    break;

                case BlockShape.Break:
                    sb.AppendLine($"{pad}break");
                    break;

                default:
                    if (string.IsNullOrEmpty(d.Template)) break;
                    var args = new object[d.Args.Length];
                    for (int i = 0; i < d.Args.Length; i++) args[i] = ArgText(d, b, i);
                    try { sb.AppendLine(pad + string.Format(d.Template, args)); }
                    catch { sb.AppendLine(pad + d.Template); }
                    break;
            }
        }
    }

    /// <summary>按积木槽位的类型取出可直接拼进 Lua 源码的值：
    /// Number 留原文、Expr 留原文（可以引用变量）、Text/Key 自动包双引号。</summary>
    private static string ArgText(BlockDef def, LuaBlock b, int i)
    {
        if (i >= def.Args.Length) return "";
        var spec = def.Args[i];
        var v = b.Value(i);
        return spec.Kind switch
        {
            ArgKind.Number => string.IsNullOrWhiteSpace(v) ? "0" : v.Trim(),
            ArgKind.Expr or ArgKind.Raw => v,
            _ => Quote(v),
        };
    }

    private static string Quote(string s) =>
        "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";

    // ============================================================
    // ② Lua → 积木
    // ============================================================

    /// <summary>模板拆解后的调用信息：函数名、返回值个数、实参对应的槽位。</summary>
    private sealed class TplInfo
    {
        public BlockDef Def = null!;
        public string Call = "";     // findImage
        public int RetCount;         // 0=无赋值 1=x=... 2=x,y=...
        public List<int> ArgIdx = new();   // 每个调用实参对应哪个积木 slot
        public List<int> RetIdx = new();   // 每个返回变量对应哪个积木 slot
    }

    private static List<TplInfo>? _tplCache;
    private static List<TplInfo> TplCache => _tplCache ??= BuildTplCache();

    private static List<TplInfo> BuildTplCache()
    {
        var list = new List<TplInfo>();
        foreach (var d in All)
        {
            if (d.Shape != BlockShape.Plain || d.Template.Length == 0) continue;

            var t = d.Template;
            string left = "";
            int sep = d.Template.IndexOf(" = ", StringComparison.Ordinal);
            if (sep >= 0) { left = d.Template[..sep]; t = d.Template[(sep + 3)..]; }

            var m = Regex.Match(t, @"^([A-Za-z_][\w\.]*)\s*\((.*)\)$");
            if (!m.Success) continue;

            // 只接受「槽位, 槽位 = 调用(槽位, ...)」这种形状的模板：
            //  left 里只能有逗号 + 槽位 + 空白，调用里只能有槽位 + 逗号 + 空白，
            //  并且左边有内容时至少要有一个槽位才算赋值
            string leftDebris = Regex.Replace(left, @"\{\d+\}", "").Trim().Replace(",", "").Replace(" ", "");
            if (!string.IsNullOrEmpty(left) && leftDebris.Length > 0) continue;

            string callDebris = Regex.Replace(m.Groups[2].Value, @"\{\d+\}", "").Trim().Replace(",", "").Replace(" ", "");
            if (callDebris.Length > 0) continue;

            if (!string.IsNullOrEmpty(left) && !Regex.IsMatch(left, @"\{\d+\}")) continue;

            var info = new TplInfo { Def = d, Call = m.Groups[1].Value };
            if (left.Length > 0) info.RetCount = Regex.Matches(left, @"\{\d+\}").Count;
            foreach (Match ma in Regex.Matches(left, @"\{(\d+)\}")) info.RetIdx.Add(int.Parse(ma.Groups[1].Value));
            foreach (Match ma in Regex.Matches(m.Groups[2].Value, @"\{(\d+)\}"))
                info.ArgIdx.Add(int.Parse(ma.Groups[1].Value));
            list.Add(info);
        }
        return list;
    }

    private sealed class Frame
    {
        public LuaBlock Block = null!;
        public List<LuaBlock> ParentList = null!;   // 这个块自己写在哪个列表里（下一次关闭时回退到 if 外面去）
        public int Ends = 1;                         // 还剩几个 end 才算结束（findImage 那种 if do 合成一块 2）
        public bool Verbatim;                        // 自定义代码自带的块（function / do / for … in）：它的 end 也原样保留
    }

    public static List<LuaBlock> FromLua(string code)
    {
        var root = new List<LuaBlock>();
        var stack = new Stack<Frame>();
        var into = root;

        var lines = (code ?? "").Replace("\r\n", "\n").Split('\n');
        for (int ln = 0; ln < lines.Length; ln++)
        {
            var raw = lines[ln].Trim();
            if (raw.Length == 0) continue;

            // 独立成行的注释 → 注释积木（保留，方便读回来还能看到意图）
            if (raw.StartsWith("--"))
            {
                into.Add(new LuaBlock { Key = "comment", Values = { raw[2..].Trim() } });
                continue;
            }

            string bare = StripComment(raw).Trim();
            if (bare.Length == 0) continue;

            // ---------- do + findImage + if 三行 → ifExists 合成一块 ----------
            // do\n  local __ix, __iy = findImage(...)\n  if __ix >= 0 then\n  <body>\n  end\nend
            // 这正是 ifExists 自己产生的形状；不合成会读回来一对混乱的空块
            if (bare == "do" && ln + 2 < lines.Length)
            {
                var b1 = StripComment(lines[ln + 1]).Trim();
                var b2 = StripComment(lines[ln + 2]).Trim();
                var mf = Regex.Match(b1, @"^local\s+__\w+\s*,\s*__\w+\s*=\s*findImage\s*\((.*)\)$");
                if (mf.Success && Regex.IsMatch(b2, @"^if\s+__\w+\s*>=\s*0\s+then$"))
                {
                    var b = new LuaBlock { Key = "ifExists" };
                    FillArgs(b, SplitArgs(mf.Groups[1].Value), new List<int> { 0, 1 });
                    into.Add(b);
                    stack.Push(new Frame { Block = b, ParentList = into, Ends = 2 });
                    into = b.Children;
                    ln += 2;
                    continue;
                }
            }

            // end —— 专门用来闭合块结构（for/while/if/ifExists），自定义代码的 end 原样保留
            if (bare == "end")
            {
                if (stack.Count > 0)
                {
                    if (stack.Peek().Verbatim) into.Add(CustomCode(raw));
                    stack.Peek().Ends--;
                    while (stack.Count > 0 && stack.Peek().Ends <= 0)
                        into = stack.Pop().ParentList;
                }
                continue;
            }

            // else / elseif —— if 块里的分支。
            // 只有最顶上那个开放块是 if（而不是嵌在 if 里面的 for），else 才属于它
            if (bare == "else" || bare.StartsWith("elseif "))
            {
                bool handled = false;
                if (stack.Count > 0)
                {
                    var top = stack.Peek();
                    bool isIf = top.Block.Key is "if" or "ifExists";
                    if (isIf)
                    {
                        if (bare == "else" && !top.Block.HasElse)
                        {
                            top.Block.HasElse = true;
                            into = top.Block.ElseChildren;
                            handled = true;
                        }
                        else if (bare.StartsWith("elseif "))
                        {
                            // elseif 没有对应积木：把 elseif 当新 if 塞进 else 分支里，
                            // 本 if 让出一个 end，由新 if 的 end 一并闭合
                            var mm = Regex.Match(bare, @"^elseif\s+(.+?)\s+then$");
                            if (mm.Success)
                            {
                                top.Ends--;   // 放弃占用这里的 end
                                top.Block.HasElse = true;
                                into = top.Block.ElseChildren;
                                var nif = new LuaBlock { Key = "if", Values = { mm.Groups[1].Value.Trim() } };
                                into.Add(nif);
                                stack.Push(new Frame { Block = nif, ParentList = into, Ends = 1 });
                                into = nif.Children;
                                handled = true;
                            }
                        }
                    }
                }
                if (!handled) into.Add(CustomCode(raw));  // else 冒出来时栈不对？不吞，原样放
                continue;
            }

            // 先试识别结构标记（打开新块）
            // 循环 N 次积木只写得出 for i = 1, N：别的起点或变量名留作自定义代码
            var mFor = Regex.Match(bare, @"^for\s+i\s*=\s*1\s*,\s*(.+?)\s+do$");
            if (mFor.Success)
            {
                var b = new LuaBlock { Key = "loopN", Values = { mFor.Groups[1].Value.Trim() } };
                into.Add(b);
                stack.Push(new Frame { Block = b, ParentList = into });
                into = b.Children;
                continue;
            }

            var mWhile = Regex.Match(bare, @"^while\s+(.+?)\s+do$");
            if (mWhile.Success)
            {
                var cond = mWhile.Groups[1].Value.Trim();
                var b = cond == "true" ? new LuaBlock { Key = "loopForever" } : new LuaBlock { Key = "loopWhile", Values = { cond } };
                into.Add(b);
                stack.Push(new Frame { Block = b, ParentList = into });
                into = b.Children;
                continue;
            }

            var mIf = Regex.Match(bare, @"^if\s+(.+?)\s+then$");
            if (mIf.Success)
            {
                var b = new LuaBlock { Key = "if", Values = { mIf.Groups[1].Value.Trim() } };
                into.Add(b);
                stack.Push(new Frame { Block = b, ParentList = into });
                into = b.Children;
                continue;
            }

            if (bare == "break") { into.Add(new LuaBlock { Key = "break" }); continue; }

            // 常规命令模板匹配
            var matched = MatchTemplate(bare);
            if (matched != null) { into.Add(matched); continue; }

            // x = x + n （模板匹配认不出这个样子，单拿出来）
            var mAdd = Regex.Match(bare, @"^(\w+)\s*=\s*\1\s*\+\s*(.+)$");
            if (mAdd.Success)
            {
                into.Add(new LuaBlock { Key = "varAdd", Values = { mAdd.Groups[1].Value, mAdd.Groups[2].Value.Trim() } });
                continue;
            }

            // 纯变量赋值
            var mSet = Regex.Match(bare, @"^([A-Za-z_]\w*)\s*=\s*(.+)$");
            int open = OpenEnds(bare);   // x = function(...) 这种带块的赋值留作自定义代码
            if (mSet.Success && open == 0)
            {
                into.Add(new LuaBlock { Key = "varSet", Values = { mSet.Groups[1].Value, mSet.Groups[2].Value.Trim() } });
                continue;
            }

            var custom = CustomCode(raw);
            into.Add(custom);
            if (open > 0) stack.Push(new Frame { Block = custom, ParentList = into, Ends = open, Verbatim = true });
            for (; open < 0 && stack.Count > 0 && stack.Peek().Verbatim; open++)   // end) 之类闭合自定义代码的块
                if (--stack.Peek().Ends <= 0) stack.Pop();
        }

        return root;
    }

    /// <summary>一行代码打开了几个要用 end 闭合的块（function / do / if 减去 end，字符串里的不算）。</summary>
    private static int OpenEnds(string bare)
    {
        var code = Regex.Replace(bare, @"""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*'", "");
        return Regex.Matches(code, @"\b(?:function|do|if)\b").Count - Regex.Matches(code, @"\bend\b").Count;
    }

    private static LuaBlock CustomCode(string line)
    {
        // 剩下的一律作为"自定义代码"保留，转来转去最后也能原样跑
        return new LuaBlock { Key = "lua", Values = { line.Trim() } };
    }

    /// <summary>去掉行末的 -- 注释，但保留字符串里的 --。</summary>
    private static string StripComment(string s)
    {
        bool inStr = false;
        for (int i = 0; i < s.Length - 1; i++)
        {
            char c = s[i];
            if (c == '\\' && inStr) { i++; continue; }
            if (c == '"') { inStr = !inStr; continue; }
            if (!inStr && c == '-' && s[i + 1] == '-') return s[..i];
        }
        return s;
    }

    /// <summary>把一行代码归类到具体的积木。
    /// 按模板正则捕获参数，实参个数与模板一致时逐个填进槽位。</summary>
    private static LuaBlock? MatchTemplate(string line)
    {
        foreach (var t in TplCache)
        {
            // ① 调用名里的点号必须先转义
            // ② RetCount 0/1/2 → 0 无返回值 · 1 单变量赋值 · 2 双变量赋值，
            //    0 用整行捕获所有槽位，带返回值的用左右两边分开捕获
            string esc = Regex.Escape(t.Call);
            string reCallPart;
            if (t.RetCount == 0) reCallPart = @"^(?:local\s+)?" + esc + @"\s*\((.*)\)$";
            else if (t.RetCount == 1)
                reCallPart = @"^(?:local\s+)?([A-Za-z_][\w\.]*)\s*=\s*" + esc + @"\s*\((.*)\)$";
            else
                reCallPart = @"^(?:local\s+)?([A-Za-z_][\w\.]*\s*,\s*[A-Za-z_][\w\.]*)\s*=\s*" + esc + @"\s*\((.*)\)$";
            var m = Regex.Match(line, reCallPart);
            if (!m.Success) continue;

            var args = SplitArgs(t.RetCount == 0 ? m.Groups[1].Value : m.Groups[2].Value);
            if (args.Count != t.ArgIdx.Count) continue;

            if (t.RetCount > 0)
            {
                // 模板左边带返回值，实际行左边也得同样多
                int rc = m.Groups[1].Value.Split(',').Length;
                if (rc != t.RetCount) continue;
            }

            // 文本 / 键名槽位只收一个字符串字面量；表达式（变量、拼接）留给「自定义代码」原样保留
            if (t.ArgIdx.Where((slot, k) => t.Def.Args[slot].Kind is ArgKind.Text or ArgKind.Key && !Regex.IsMatch(args[k], @"^""(?:[^""\\]|\\.)*""$")).Any()) continue;

            var b = new LuaBlock { Key = t.Def.Key };
            FillArgs(b, args, t.ArgIdx);
            if (t.RetCount > 0) FillArgs(b, m.Groups[1].Value.Split(',').ToList(), t.RetIdx);
            return b;
        }
        return null;
    }

    /// <summary>把实参值按积木类型填进去：文本类先去掉引号再还原转义，
    /// 数值/表达式/变量名原样保留。</summary>
    private static void FillArgs(LuaBlock b, List<string> args, List<int> slotIdx)
    {
        var def = Find(b.Key)!;
        for (int k = 0; k < slotIdx.Count && k < args.Count; k++)
        {
            int slot = slotIdx[k];
            while (b.Values.Count < def.Args.Length) b.Values.Add("");
            b.Values[slot] = def.Args[slot].Kind is ArgKind.Text or ArgKind.Key
                ? Unquote(args[k]) : args[k].Trim();
        }
    }

    /// <summary>按逗号切分参数列表，括号/引号里的逗号不切（findImage("a","b",0.8) 这种一定要对）。</summary>
    private static List<string> SplitArgs(string s)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(s)) return list;
        int depth = 0;
        bool inStr = false;
        bool escaped = false;
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (inStr)
            {
                sb.Append(c);
                if (escaped) escaped = false;
                else if (c == '"') inStr = false;
                else if (c == '\\') escaped = true;   // 转义符原样保留，由 Unquote 还原
                continue;
            }
            switch (c)
            {
                case '"': inStr = true; sb.Append(c); continue;
                case '(': case '[': case '{': depth++; sb.Append(c); continue;
                case ')': case ']': case '}': depth--; sb.Append(c); continue;
                case ',' when depth == 0: list.Add(sb.ToString().Trim()); sb.Clear(); continue;
                default: sb.Append(c); break;
            }
        }
        if (sb.Length > 0) list.Add(sb.ToString().Trim());
        return list;
    }

    private static string Unquote(string s)
    {
        s = s.Trim();
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
        {
            s = Regex.Replace(s[1..^1], @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "t" => "\t", var c => c });
        }
        return s;
    }

    // ============================================================
    // JSON 序列化（工程文件用，方便版本管理、手动改 JSON 也能看懂）
    // ============================================================
    private static readonly JsonSerializerOptions JsonOpt = new() { WriteIndented = true };

    public static string ToJson(IEnumerable<LuaBlock> blocks) => JsonSerializer.Serialize(blocks, JsonOpt);

    public static List<LuaBlock> FromJson(string json) =>
        JsonSerializer.Deserialize<List<LuaBlock>>(json) ?? new List<LuaBlock>();
}
