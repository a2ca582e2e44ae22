// Stand-in for Projektanker.Icons.Avalonia's Attached.Icon: puts an Icon showing the named icon into a
// button's (or any content control's) content.
using Avalonia;
using Avalonia.Controls;

namespace Projektanker.Icons.Avalonia;

public static class Attached
{
    public static readonly AttachedProperty<string?> IconProperty =
        AvaloniaProperty.RegisterAttached<ContentControl, string?>("Icon", typeof(Attached));

    static Attached()
    {
        IconProperty.Changed.AddClassHandler<ContentControl>((control, e) =>
            control.Content = new Icon { Value = e.GetNewValue<string?>() });
    }

    public static string? GetIcon(ContentControl control) => control.GetValue(IconProperty);

    public static void SetIcon(ContentControl control, string? value) => control.SetValue(IconProperty, value);
}
