/*
 * Content control with an IsSelected styled property that defaults to false and binds two-way by
 * default, so selection set through the control reaches the bound source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using rallezo.Domain.Entities;

namespace rallezo.Controls;

public class CanvasRectangleSelectionBorder : ContentControl {

    public static readonly StyledProperty<bool> IsSelectedProperty = AvaloniaProperty.Register<CanvasRectangleSelectionBorder, bool>(
            nameof(IsSelected), false, false, Avalonia.Data.BindingMode.TwoWay);

    public bool IsSelected {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

}
