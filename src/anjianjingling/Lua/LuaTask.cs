using System.Text.Json;

namespace anjianjingling.Lua;

/// <summary>任务队列中的一个独立任务：有自己的名称和源码。
/// Enabled 决定「执行全部」时是否运行。</summary>
public sealed class LuaTask
{
    public string Name { get; set; } = "新任务";
    public bool Enabled { get; set; } = true;
    public bool Infinite { get; set; } = false;
    public int LoopCount { get; set; } = 1;
    public int IntervalMs { get; set; } = 1000;
    /// <summary>任务源码（引擎直接执行它）。</summary>
    public string Script { get; set; } = "";

    /// <summary>函数块序列。</summary>
    public string Blocks { get; set; } = "";
    /// <summary>启动热键（可选）。</summary>
    public string Hotkey { get; set; } = "";
    public string Source { get; set; } = "";

    /// <summary>
    /// This text appears in the queue's start-of-task log line.
    /// </summary>
    public string ModeText => Infinite ? "无限循环" : $"{LoopCount} 次";

    public override string ToString() => Name;
}

/// <summary>任务列表 JSON 读写。</summary>
public static class LuaTaskFile
{
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static string ToJson(IEnumerable<LuaTask> tasks)
        => JsonSerializer.Serialize(tasks, Opt);

    public static List<LuaTask> FromJson(string json)
        => JsonSerializer.Deserialize<List<LuaTask>>(json) ?? new();
}
