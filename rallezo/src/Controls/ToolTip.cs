using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace rallezo.Controls;

/// <summary>
/// Templated tooltip showing Message, which defaults to an empty string; the property is registered
/// with ToolTip as owner.
/// </summary>
public class ToolTip : TemplatedControl
{
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<ToolTip, string?>(nameof(Message),
            "");

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}
