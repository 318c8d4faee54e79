using anjianjingling.Common;

namespace anjianjingling.Forms;

public sealed class PickerForm : Form
{
    public PickerForm(LogBus log) { }
}
