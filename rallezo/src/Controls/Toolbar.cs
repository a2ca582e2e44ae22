using Avalonia;
using Avalonia.Controls;

namespace rallezo.Controls;

/// <summary>
/// Content control with an InsideClipping flag, true by default; the property is registered with
/// Toolbar as owner.
/// </summary>
public class Toolbar : ContentControl
{
    public static readonly StyledProperty<bool> InsideClippingProperty =
        AvaloniaProperty.Register<Toolbar, bool>(nameof(InsideClipping), true);

    public bool InsideClipping
    {
        get => GetValue(InsideClippingProperty);
        set => SetValue(InsideClippingProperty, value);
    }
}
