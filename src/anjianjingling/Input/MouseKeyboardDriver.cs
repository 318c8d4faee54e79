/*
 * Lists the mouse buttons input code can name.
 */
namespace anjianjingling.Input;

public enum MouseButton { Left, Right, Middle }
