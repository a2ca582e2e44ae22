/*
 * A box for a font size in points: a number box that steps a point at a time and takes no size
 * below 1.
 */
using Avalonia.Controls;

namespace rallezo.Controls;

public class FontSizeBox : NumericUpDown
{
    protected override Type StyleKeyOverride => typeof(NumericUpDown);

    public FontSizeBox()
    {
        Minimum = 1;
        Increment = 1;
        FormatString = "0.#";
    }
}
