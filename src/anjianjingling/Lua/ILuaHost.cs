/*
 * Defines everything a script runtime can ask of its host application: logging, mouse and keyboard
 * input, screen reading and image search, programs and windows, the clipboard, and an embedded
 * browser. Coordinates are ints paired in tuples, and colours and key combinations are passed as
 * strings.
 */
namespace anjianjingling.Lua;

public enum LuaState { Idle, Running, Paused }

public interface ILuaHost
{
    void Log(string msg);
    bool JitterEnabled { get; }

    void MouseMove(int x, int y);
    void MouseMoveR(int dx, int dy);
    /// <summary>
    /// A null x or y means no coordinates are supplied.
    /// </summary>
    void MouseClick(string button, int? x, int? y);
    void MouseDoubleClick(int? x, int? y);
    void MouseDown(string button);
    void MouseUp(string button);
    void MouseWheel(int delta);
    void MouseDrag(int x1, int y1, int x2, int y2, int durationMs);
    (int X, int Y) MousePosition();

    void KeyPress(string key);
    void KeyDown(string key);
    void KeyUp(string key);
    void HotKey(string expression);
    void TypeText(string text);

    (int W, int H) ScreenSize();
    string ColorAt(int x, int y);
    (int X, int Y) FindColor(int x1, int y1, int x2, int y2, string hex, int tolerance);
    (int X, int Y, double Sim) FindImage(int x1, int y1, int x2, int y2, string templatePath, double similarity);
    void ScreenShot(string path);
    string PickRegion(string savePath);

    void Launch(string path, string arguments);
    bool ActivateWindow(string titleKeyword);
    string[] ListWindows();

    string ClipGet();
    void ClipSet(string text);

    /// <summary>
    /// These calls carry the same names and signatures as the WebViewBridge methods, which block
    /// until the browser work finishes.
    /// </summary>
    void BrowserOpen(string url);
    bool BrowserClick(string selector);
    bool BrowserType(string selector, string text);
    bool BrowserWaitFor(string selector, int timeoutMs);
    string BrowserGetText(string selector);
    string BrowserExecJs(string js);
    void BrowserShot(string path);
    void BrowserBack();
    void BrowserForward();
    void BrowserReload();
}
