/*
 * Extends a list box with header and placeholder content properties and tags the container of the
 * final item with a "last" style class, so styles can treat the closing row differently.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Threading;
using System.Collections.Generic;

namespace rallezo.Controls;

public class TableListBox : ListBox
{
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<TableListBox, object?>(nameof(HeaderContent));

    public static readonly StyledProperty<object?> PlaceholderContentProperty =
        AvaloniaProperty.Register<TableListBox, object?>(nameof(PlaceholderContent));

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public object? PlaceholderContent
    {
        get => GetValue(PlaceholderContentProperty);
        set => SetValue(PlaceholderContentProperty, value);
    }

    protected override void ContainerForItemPreparedOverride(Control container, object? item, int index)
    {
        base.ContainerForItemPreparedOverride(container, item, index);

        if (container is null)
            return;

        var count = ItemCount;

        var isLast = index == count - 1;

        // Appending a fourth item prepares index 3 with count 4: it gains "last" and index 2 loses
        // it. Any non-last container has the class removed, which matters when a recycled
        // container moves to another index.
        if (isLast)
        {
            container.Classes.Add("last");
            if (index > 0)
                ContainerFromIndex(index - 1)?.Classes.Remove("last");
        }
        else
            container.Classes.Remove("last");
    }
}
