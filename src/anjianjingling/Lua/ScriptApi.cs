using MoonSharp.Interpreter;

namespace anjianjingling.Lua;

internal static class ScriptApi
{
    public static void Bind(Script script, LuaEngine engine, ILuaHost host) { }
}
