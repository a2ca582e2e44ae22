/*
 * Defines a content control that runs a bound command when a pointer is released over it, and
 * holds styled properties for its title, header and layout that nothing in this class reads. On
 * pointer release the base class handles the event first, then Command runs with the current
 * DataContext as parameter. Selection state lives in a plain field exposed as a direct property,
 * so bindings can set it and receive change notifications.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System.Windows.Input;

namespace rallezo.Controls;

public class Card : ContentControl
{
    public static readonly StyledProperty<bool> IsSelectableProperty =
        AvaloniaProperty.Register<Card, bool>(nameof(IsSelectable));

    public static readonly StyledProperty<object?> TitleProperty =
        AvaloniaProperty.Register<Card, object?>(nameof(Title));

    /// <summary>
    /// TitleFontSize falls back to 14.0 when no style or local value sets it; the other styled
    /// properties fall back to their type's default.
    /// </summary>
    public static readonly StyledProperty<double> TitleFontSizeProperty =
        AvaloniaProperty.Register<Card, double>(nameof(TitleFontSize), 14.0);

    public static readonly StyledProperty<CornerRadius> HeaderCornerRadiusProperty =
        AvaloniaProperty.Register<Card, CornerRadius>(nameof(HeaderCornerRadius));

    public static readonly StyledProperty<Thickness> HeaderPaddingProperty =
        AvaloniaProperty.Register<Card, Thickness>(nameof(HeaderPadding));

    public static readonly StyledProperty<bool> InsideClippingProperty =
        AvaloniaProperty.Register<Card, bool>(nameof(InsideClipping));

    public static readonly StyledProperty<object?> SwitchViewContentProperty =
        AvaloniaProperty.Register<Card, object?>(nameof(SwitchViewContent));

    public static readonly StyledProperty<Control> ControlProperty =
        AvaloniaProperty.Register<Card, Control>(nameof(Control));

    public static readonly StyledProperty<ICommand> CommandProperty =
        AvaloniaProperty.Register<Card, ICommand>(nameof(Command));

    /// <summary>
    /// Direct registration keeps the value in the isSelected field rather than the property store,
    /// so it starts as false.
    /// </summary>
    public static readonly DirectProperty<Card, bool> IsSelectedProperty =
        AvaloniaProperty.RegisterDirect<Card, bool>(nameof(IsSelected),
            x => x.IsSelected,
            (x, v) => x.IsSelected = v);

    private bool isSelected;

    public bool IsSelectable
    {
        get => GetValue(IsSelectableProperty);
        set => SetValue(IsSelectableProperty, value);
    }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public double TitleFontSize
    {
        get => GetValue(TitleFontSizeProperty);
        set => SetValue(TitleFontSizeProperty, value);
    }

    public CornerRadius HeaderCornerRadius
    {
        get => GetValue(HeaderCornerRadiusProperty);
        set => SetValue(HeaderCornerRadiusProperty, value);
    }

    public Thickness HeaderPadding
    {
        get => GetValue(HeaderPaddingProperty);
        set => SetValue(HeaderPaddingProperty, value);
    }

    public bool InsideClipping
    {
        get => GetValue(InsideClippingProperty);
        set => SetValue(InsideClippingProperty, value);
    }

    public object? SwitchViewContent
    {
        get => GetValue(SwitchViewContentProperty);
        set => SetValue(SwitchViewContentProperty, value);
    }

    public Control Control
    {
        get => GetValue(ControlProperty);
        set => SetValue(ControlProperty, value);
    }

    public ICommand Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        // SetAndRaise raises a change notification only when the new value differs from the field.
        set => SetAndRaise(IsSelectedProperty, ref isSelected, value);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // A null Command returns before CanExecute is reached, and a disabled card never runs its
        // command even when CanExecute would allow it; DataContext is the parameter for both
        // calls.
        if (Command is null || !IsEnabled || !Command.CanExecute(DataContext)) return;

        Command.Execute(DataContext);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new CardAutomationPeer(this);
}
