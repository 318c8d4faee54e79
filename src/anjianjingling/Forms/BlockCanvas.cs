using anjianjingling.Lua;

namespace anjianjingling.Forms;

/// <summary>积木画布（自绘拖拽控件）：按树形画出积木，单击选中、双击编辑、拖动换位置，
/// 接收命令库拖来的 "aj_block_key"。</summary>
public sealed class BlockCanvas : Panel
{
    private enum RowKind { Block, Else, Slot, End }

    /// <summary>画面上的一行：积木、「否则」标签、空分支的占位或容器结尾；List/Index 是在这一行放下积木时的插入位置。</summary>
    private sealed record Row(RowKind Kind, LuaBlock Block, List<LuaBlock> List, int Index, Rectangle Rect);

    private const int Pad = 12, RowH = 30, Gap = 4, Indent = 22;
    private static readonly Dictionary<string, Color> CatColors = new()
    {
        ["流程"] = Color.FromArgb(226, 138, 36), ["鼠标"] = Color.FromArgb(59, 118, 222), ["键盘"] = Color.FromArgb(138, 88, 208),
        ["视觉"] = Color.FromArgb(38, 148, 98), ["系统"] = Color.FromArgb(0, 138, 162), ["浏览器"] = Color.FromArgb(206, 78, 112),
    };
    private static readonly Pen SelPen = new(Color.FromArgb(30, 40, 60), 3f), MarkPen = new(Color.FromArgb(37, 99, 235), 3f);
    private static readonly StringFormat Middle = new(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

    private LuaBlock? _selected, _pressed;
    private Point _pressAt;
    private Point? _mark;   // 拖动时插入位置的指示线

    public List<LuaBlock> Blocks { get; } = new();
    public event Action<LuaBlock?>? SelectionChanged;
    public event Action<LuaBlock>? EditRequested;
    public event Action? Changed;

    public BlockCanvas()
    {
        DoubleBuffered = true; ResizeRedraw = true; AutoScroll = true; AllowDrop = true;
        BackColor = Color.FromArgb(248, 250, 253);
        SetStyle(ControlStyles.Selectable, true);
    }

    public void LoadBlocks(List<LuaBlock> blocks)
    {
        Blocks.Clear();
        Blocks.AddRange(blocks);
        SetSelected(null);
        OnBlocksChanged();
    }

    public void ClearAll() => LoadBlocks(new());

    /// <summary>加在选中积木之后；选中的是容器则加为它的最后一个子积木；没有选中则加在末尾。</summary>
    public void AddBlock(LuaBlock block, bool select)
    {
        if (_selected != null && IsContainer(_selected)) Insert(_selected.Children, _selected.Children.Count, block, select);
        else if (SelectedList is { } list) Insert(list, list.IndexOf(_selected!) + 1, block, select);
        else Insert(Blocks, Blocks.Count, block, select);
    }

    /// <summary>在自己所在的列表里上下移动，到头时不动。</summary>
    public void MoveSelected(int delta)
    {
        if (SelectedList is not { } list) return;
        int i = list.IndexOf(_selected!), j = i + delta;
        if (j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        OnBlocksChanged();
    }

    public void DuplicateSelected()
    {
        if (SelectedList is { } list)
            Insert(list, list.IndexOf(_selected!) + 1, BlockCatalog.FromJson(BlockCatalog.ToJson(new[] { _selected! }))[0], true);
    }

    public void RemoveSelected()
    {
        if (SelectedList is not { } list) return;
        list.Remove(_selected!);
        SetSelected(null);
        OnBlocksChanged();
    }

    /// <summary>选中的 如果 / 如果屏幕上有图片：添加或移除 否则 分支（移除时丢掉分支里的积木）。</summary>
    public void ToggleElse()
    {
        if (_selected == null || BlockCatalog.Find(_selected.Key)?.Shape is not (BlockShape.If or BlockShape.IfExists)) return;
        _selected.HasElse = !_selected.HasElse;
        if (!_selected.HasElse) _selected.ElseChildren.Clear();
        OnBlocksChanged();
    }

    public void NotifyChanged() => OnBlocksChanged();

    private List<LuaBlock>? SelectedList => _selected == null ? null : ListOf(_selected, Blocks);

    /// <summary>插入一块积木；新积木（参数为空）取积木定义里的默认值。</summary>
    private void Insert(List<LuaBlock> list, int index, LuaBlock block, bool select)
    {
        if (block.Values.Count == 0 && BlockCatalog.Find(block.Key) is { } def) block.Values.AddRange(def.Args.Select(a => a.Default ?? ""));
        list.Insert(index, block);
        OnBlocksChanged();
        if (!select) return;
        SetSelected(block);
        var r = Rows().Find(x => x.Block == block).Rect;
        if (r.Bottom > ClientSize.Height - AutoScrollPosition.Y) AutoScrollPosition = new(-AutoScrollPosition.X, r.Bottom + Pad - ClientSize.Height);
    }

    private void OnBlocksChanged()
    {
        var rows = Rows();
        AutoScrollMinSize = rows.Count == 0 ? Size.Empty : new(rows.Max(r => r.Rect.Right) + Pad, rows[^1].Rect.Bottom + Pad);
        Invalidate();
        Changed?.Invoke();
    }

    private void SetSelected(LuaBlock? b)
    {
        if (_selected == b) return;
        _selected = b;
        Invalidate();
        SelectionChanged?.Invoke(b);
    }

    private void ShowMark(Point? mark) { _mark = mark; Invalidate(); }

    private static bool IsContainer(LuaBlock b) =>
        BlockCatalog.Find(b.Key)?.Shape is BlockShape.If or BlockShape.IfExists or BlockShape.LoopN or BlockShape.LoopWhile;

    private static List<LuaBlock>? ListOf(LuaBlock b, List<LuaBlock> list) =>
        list.Contains(b) ? list : list.Select(c => ListOf(b, c.Children) ?? ListOf(b, c.ElseChildren)).FirstOrDefault(l => l != null);

    private static bool Owns(LuaBlock b, List<LuaBlock> list) =>
        b.Children == list || b.ElseChildren == list || b.Children.Concat(b.ElseChildren).Any(c => Owns(c, list));

    // ---------------- 布局 ----------------
    private List<Row> Rows()
    {
        var rows = new List<Row>();
        int y = Pad;
        Lay(Blocks, null, Pad, ref y, rows);
        return rows;
    }

    private void Lay(List<LuaBlock> list, LuaBlock? owner, int x, ref int y, List<Row> rows)
    {
        if (list.Count == 0 && owner != null) Add(new(RowKind.Slot, owner, list, 0, new(x, y, 150, 24)), ref y, rows);
        for (int i = 0; i < list.Count; i++)
        {
            var b = list[i];
            int w = Math.Max(180, TextRenderer.MeasureText(BlockCatalog.RenderTitle(b), Font).Width + 30);
            Add(new(RowKind.Block, b, list, i, new(x, y, w, RowH)), ref y, rows);
            if (!IsContainer(b)) continue;
            Lay(b.Children, b, x + Indent, ref y, rows);
            if (b.HasElse)
            {
                Add(new(RowKind.Else, b, b.ElseChildren, 0, new(x, y, 80, 24)), ref y, rows);
                Lay(b.ElseChildren, b, x + Indent, ref y, rows);
            }
            Add(new(RowKind.End, b, list, i + 1, new(x, y, 80, 10)), ref y, rows);
        }
    }

    private static void Add(Row r, ref int y, List<Row> rows) { rows.Add(r); y = r.Rect.Bottom + Gap; }

    private Point ToContent(Point p) => new(p.X - AutoScrollPosition.X, p.Y - AutoScrollPosition.Y);

    /// <summary>在 p（内容坐标）放下积木时插到哪里：积木上半部 → 它之前，下半部 → 它之后（容器 → 它的第一个子积木），
    /// 否则 / 占位 → 那个分支的开头，结尾 → 容器之后，空白处 → 最后。</summary>
    private (List<LuaBlock> List, int Index, Point Mark) DropAt(Point p)
    {
        var rows = Rows();
        var r = rows.Find(x => p.Y < x.Rect.Bottom);
        if (r == null) return (Blocks, Blocks.Count, new(Pad, rows.Count == 0 ? Pad : rows[^1].Rect.Bottom + Gap / 2));
        var (x, top, bottom) = (r.Rect.X, r.Rect.Top - Gap / 2, r.Rect.Bottom + Gap / 2);
        if (r.Kind != RowKind.Block) return (r.List, r.Index, new(r.Kind == RowKind.Else ? x + Indent : x, r.Kind == RowKind.Slot ? top : bottom));
        if (p.Y < r.Rect.Top + RowH / 2) return (r.List, r.Index, new(x, top));
        return IsContainer(r.Block) ? (r.Block.Children, 0, new(x + Indent, bottom)) : (r.List, r.Index + 1, new(x, bottom));
    }

    // ---------------- 鼠标：选中、双击编辑、拖动换位置 ----------------
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var p = ToContent(e.Location);
        var b = Rows().Find(r => r.Rect.Contains(p))?.Block;
        _pressed = e.Button == MouseButtons.Left ? b : null;
        _pressAt = e.Location;
        SetSelected(b);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_pressed != null && (_mark != null || Math.Abs(e.X - _pressAt.X) + Math.Abs(e.Y - _pressAt.Y) > 5))
            ShowMark(DropAt(ToContent(e.Location)).Mark);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var b = _pressed;
        _pressed = null;
        if (b == null || _mark == null) return;
        ShowMark(null);
        var (dst, i, _) = DropAt(ToContent(e.Location));
        var src = ListOf(b, Blocks)!;
        int from = src.IndexOf(b);
        if (Owns(b, dst) || src == dst && (i == from || i == from + 1)) return;   // 不能拖进自己里面；原地不动
        src.RemoveAt(from);
        dst.Insert(src == dst && i > from ? i - 1 : i, b);
        OnBlocksChanged();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_selected != null) EditRequested?.Invoke(_selected);
    }

    // ---------------- 命令库拖入 ----------------
    protected override void OnDragEnter(DragEventArgs e) => OnDragOver(e);

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effect = e.Data.GetDataPresent("aj_block_key") ? DragDropEffects.Copy : DragDropEffects.None;
        if (e.Effect == DragDropEffects.Copy) ShowMark(DropAt(ToContent(PointToClient(new(e.X, e.Y)))).Mark);
    }

    protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); ShowMark(null); }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        ShowMark(null);
        if (e.Data.GetData("aj_block_key") is not string key || BlockCatalog.Find(key) == null) return;
        var (list, i, _) = DropAt(ToContent(PointToClient(new(e.X, e.Y))));
        Insert(list, i, new LuaBlock { Key = key }, true);
    }

    // ---------------- 绘制 ----------------
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        var rows = Rows();
        foreach (var r in rows)
        {
            var c = CatColors.TryGetValue(BlockCatalog.Find(r.Block.Key)?.Category ?? "", out var cc) ? cc : Color.Gray;
            using var fill = new SolidBrush(r.Kind == RowKind.Slot ? Color.FromArgb(40, c) : c);
            if (r.Kind == RowKind.Block && IsContainer(r.Block))   // 容器左边的竖条，一直连到结尾
                g.FillRectangle(fill, r.Rect.X, r.Rect.Bottom, Indent - 8, rows.Find(x => x.Kind == RowKind.End && x.Block == r.Block).Rect.Top - r.Rect.Bottom);
            g.FillRectangle(fill, r.Rect);
            var text = r.Kind switch { RowKind.Block => BlockCatalog.RenderTitle(r.Block), RowKind.Else => "否则", RowKind.Slot => "拖入积木", _ => "" };
            g.DrawString(text, Font, r.Kind == RowKind.Slot ? Brushes.Gray : Brushes.White, new RectangleF(r.Rect.X + 8, r.Rect.Y, r.Rect.Width - 8, r.Rect.Height), Middle);
            if (r.Kind == RowKind.Block && r.Block == _selected) g.DrawRectangle(SelPen, r.Rect);
        }
        if (_mark is { } m) g.DrawLine(MarkPen, m.X, m.Y, m.X + 180, m.Y);
    }
}
