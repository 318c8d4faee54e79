/*
 * Holds the data model for code blocks. BlockDef and its BlockArg slots are read-only descriptions
 * of a block type with its template and shape. LuaBlock is a placed block with settable lists for
 * JSON round-tripping. LuaBlock nests further blocks in Children and ElseChildren.
 */
namespace anjianjingling.Lua;

public enum ArgKind { Number, Text, Key, Expr, Raw }

public enum BlockShape { Plain, If, ElseIf, IfExists, LoopN, LoopWhile, Break }

/// <summary>画布上的一个积木实例（.ajb 文件与 LuaTask.Blocks 用 JSON 存它）。</summary>
public sealed class LuaBlock
{
    public string Key { get; set; } = "";
    public List<string> Values { get; set; } = new();
    public List<LuaBlock> Children { get; set; } = new();
    public List<LuaBlock> ElseChildren { get; set; } = new();
    public bool HasElse { get; set; }

    /// <summary>第 i 个参数值，越界时返回空串。</summary>
    public string Value(int i) => i >= 0 && i < Values.Count ? Values[i] : "";
}

/// <summary>积木定义：标题 / Lua 模板 / 参数槽位 / 形状。</summary>
public sealed class BlockDef
{
    public string Key { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Template { get; init; } = "";
    public string Help { get; init; } = "";
    public BlockArg[] Args { get; init; } = Array.Empty<BlockArg>();
    public BlockShape Shape { get; init; } = BlockShape.Plain;
}

/// <summary>积木的一个参数槽位。</summary>
public sealed class BlockArg(string name, string label, ArgKind kind, string? @default, string[]? options = null)
{
    public string Name { get; } = name;
    public string Label { get; } = label;
    public ArgKind Kind { get; } = kind;
    public string? Default { get; } = @default;
    public string[]? Options { get; } = options;
}
