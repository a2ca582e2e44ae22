/*
 * ListBox subclass that reuses the ListBox styles through StyleKeyOverride.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace rallezo.Controls;

class DragableListBox : ListBox
{
    /// <inheritdoc/>
    protected override Type StyleKeyOverride => typeof(ListBox);
}
