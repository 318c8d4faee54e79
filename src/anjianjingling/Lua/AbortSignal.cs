namespace anjianjingling.Lua;

/// <summary>脚本被中止时抛出的内部异常，不暴露给脚本。</summary>
internal sealed class AbortSignal : Exception
{
    /// <summary>是否由鼠标移到左上角（紧急停止）触发。</summary>
    public bool ByPanic { get; }

    /// <summary>
    /// The engine logs its own text for this case, so the message matters only where the exception
    /// surfaces elsewhere.
    /// </summary>
    public AbortSignal(bool byPanic) : base(byPanic ? "鼠标触及屏幕左上角" : "脚本已停止")
        => ByPanic = byPanic;
}
