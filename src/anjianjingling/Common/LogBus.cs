using System.Collections.Concurrent;

namespace anjianjingling.Common;

/// <summary>日志总线：任意线程写入，界面定时取走尚未显示的行。</summary>
public sealed class LogBus
{
    private readonly ConcurrentQueue<string> _lines = new();

    public void Write(string line) => _lines.Enqueue(line.Replace('\t', ' '));   // 制表符换成空格：Mono 的 RichTextBox 绘制制表符会崩溃

    public List<string> Drain()
    {
        var list = new List<string>();
        while (_lines.TryDequeue(out var line)) list.Add(line);
        return list;
    }
}
