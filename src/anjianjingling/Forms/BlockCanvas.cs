using anjianjingling.Lua;

namespace anjianjingling.Forms;

public sealed class BlockCanvas : Control
{
    public List<LuaBlock> Blocks { get; } = new();
    public event Action<LuaBlock?>? SelectionChanged;
    public event Action<LuaBlock>? EditRequested;
    public event Action? Changed;
    public void LoadBlocks(List<LuaBlock> blocks) { Blocks.Clear(); Blocks.AddRange(blocks); }
    public void AddBlock(LuaBlock block, bool select) => Blocks.Add(block);
    public void ClearAll() => Blocks.Clear();
    public void MoveSelected(int delta) { }
    public void DuplicateSelected() { }
    public void RemoveSelected() { }
    public void ToggleElse() { }
    public void NotifyChanged() { }
}
