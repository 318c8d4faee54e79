using System.Text.Json.Serialization;
using OpenCvSharp;

namespace anjianjingling.Lua;

public enum ArgKind { Number, Text, Key, Expr, Raw }

public enum BlockShape { Simple, If, IfExists, LoopN, LoopWhile, Break }
