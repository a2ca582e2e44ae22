/*
 * A button with two bindable properties, IsLoading and SpinnerSize. This class does not react to
 * either one, so the spinner is shown only by the control's style or template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;

namespace rallezo.Controls;

public sealed class LoadingButton : Button
{
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<LoadingButton, bool>(nameof(IsLoading));

    /// <summary>
    /// Defaults to 16 when not set.
    /// </summary>
    public static readonly StyledProperty<double> SpinnerSizeProperty =
        AvaloniaProperty.Register<LoadingButton, double>(nameof(SpinnerSize), 16);

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public double SpinnerSize
    {
        get => GetValue(SpinnerSizeProperty);
        set => SetValue(SpinnerSizeProperty, value);
    }
}
