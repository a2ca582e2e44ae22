using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace rallezo.Controls;

/// <summary>
/// Tree view that ignores pointer presses, focus and key input, so nothing can be selected or
/// expanded by the user; it keeps the stock TreeView style.
/// </summary>
public sealed class ReadOnlyTreeView : TreeView
{
    protected override Type StyleKeyOverride => typeof(TreeView);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {

    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
    }

}
