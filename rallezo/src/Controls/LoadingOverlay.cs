/*
 * A templated control whose only state is its Text, which defaults to "Loading..." and binds
 * two-way. Its appearance comes entirely from its template.
 */
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;

namespace rallezo.Controls;

public class LoadingOverlay : TemplatedControl
{
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<LoadingOverlay, string>(nameof(Text), "Loading...",
            defaultBindingMode: BindingMode.TwoWay);

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
