using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace rallezo.Controls;

/// <summary>
/// Templated control for choosing a text alignment; both properties bind two-way by default, so a
/// choice flows back to the source.
/// </summary>
public class TextAlignmentButtons : TemplatedControl
{
    public static readonly StyledProperty<TextAlignment> TextAlignmentProperty =
        AvaloniaProperty.Register<TextAlignmentButtons, TextAlignment>(
            nameof(TextAlignment), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Defaults to "TextAlignment"; give each instance its own name when several share a scope so
    /// their groups stay apart.
    /// </summary>
    public static readonly StyledProperty<string> GroupNameProperty =
        AvaloniaProperty.Register<TextAlignmentButtons, string>(
            nameof(GroupName), "TextAlignment", defaultBindingMode: BindingMode.TwoWay);

    public TextAlignment TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    public string GroupName
    {
        get => GetValue(GroupNameProperty);
        set => SetValue(GroupNameProperty, value);
    }
}
