namespace anjianjingling.Forms;

public sealed class OverlayForm : Form
{
    public bool SaveToFile { get; set; } = true;
    public string? SavePath { get; set; }
    public Rectangle SelectedRect { get; private set; }
    public string? SavedPath { get; private set; }
    public event Action<string>? OnSaved;
}
