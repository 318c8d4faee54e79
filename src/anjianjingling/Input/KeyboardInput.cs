namespace anjianjingling.Input;

public sealed class KeyboardInput
{
    public void KeyPress(string key) => throw new NotImplementedException();
    public void KeyDown(string key) => throw new NotImplementedException();
    public void KeyUp(string key) => throw new NotImplementedException();
    public void HotKey(string expression) => throw new NotImplementedException();
    public void TypeText(string text) => throw new NotImplementedException();
}
