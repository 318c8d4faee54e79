using System.Collections.Concurrent;

namespace anjianjingling.Common;

/// <summary>日志总线：任意线程写入，界面定时取走尚未显示的行。</summary>
public sealed class LogBus
{
    private readonly ConcurrentQueue<string> _lines = new();

    public void Write(string line) => _lines.Enqueue(line);

    public List<string> Drain()
    {
        var list = new List<string>();
        while (_lines.TryDequeue(out var line)) list.Add(line);
        return list;
    }
}
