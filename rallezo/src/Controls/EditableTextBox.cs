/*
 * A text box for editing a value in place in a table row; it looks like any text box.
 */
using Avalonia.Controls;

namespace rallezo.Controls;

public class EditableTextBox : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);
}
