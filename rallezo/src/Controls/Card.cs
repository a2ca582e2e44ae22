using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using System.Windows.Input;

namespace rallezo.Controls;

/// <summary>
/// Content panel with a title header, a command with parameter and hotkey, and optional extra slots
/// for switch-view and title-suffix content.
/// </summary>
public class Card : ContentControl {
    /// <summary>
    /// Defines the <see cref="InsideClipping"/> property.
    /// </summary>
    public static readonly StyledProperty<bool> InsideClippingProperty =
        AvaloniaProperty.Register<Card, bool>(nameof(InsideClipping), true, false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="Title"/> property.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<Card, string>(nameof(Title), "", false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="HotKey"/> property.
    /// </summary>
    public static readonly StyledProperty<KeyGesture> HotKeyProperty =
        AvaloniaProperty.Register<Card, KeyGesture>(nameof(HotKey));

    /// <summary>
    /// Defines the <see cref="Command"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand> CommandProperty =
        AvaloniaProperty.Register<Card, ICommand>(nameof(Command), null, false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="CommandParameter"/> property.
    /// </summary>
    public static readonly StyledProperty<string> CommandParameterProperty =
        AvaloniaProperty.Register<Card, string>(nameof(CommandParameter), null, false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ClearToolTip"/> property.
    /// </summary>
    public static readonly StyledProperty<string?> ClearToolTipProperty =
        AvaloniaProperty.Register<Card, string?>(nameof(ClearToolTip));

    /// <summary>
    /// Defines the <see cref="HeaderPadding"/> property.
    /// </summary>
    public static readonly StyledProperty<Thickness> HeaderPaddingProperty =
        AvaloniaProperty.Register<Card, Thickness>(nameof(HeaderPadding), Thickness.Parse("0"));

    /// <summary>
    /// Defines the <see cref="SwitchViewContent"/> property.
    /// </summary>
    public static readonly StyledProperty<object> SwitchViewContentProperty =
        AvaloniaProperty.Register<Card, object>(nameof(SwitchViewContent), null, false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="SwitchViewContentTemplate"/> property.
    /// </summary>
    public static readonly StyledProperty<IDataTemplate> SwitchViewContentTemplateProperty =
        AvaloniaProperty.Register<Card, IDataTemplate>(nameof(SwitchViewContentTemplate), null, false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="TitleSuffixContent"/> property.
    /// </summary>
    public static readonly StyledProperty<object> TitleSuffixContentProperty =
        AvaloniaProperty.Register<Card, object>(nameof(TitleSuffixContent), null, false, Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="TitleSuffixContentTemplate"/> property.
    /// </summary>
    public static readonly StyledProperty<IDataTemplate> TitleSuffixContentTemplateProperty =
        AvaloniaProperty.Register<Card, IDataTemplate>(nameof(TitleSuffixContentTemplate), null, false, Avalonia.Data.BindingMode.OneWay);

    public bool InsideClipping {
        get => GetValue(InsideClippingProperty);
        set => SetValue(InsideClippingProperty, value);
    }

    public string Title {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public KeyGesture? HotKey {
        get => GetValue(HotKeyProperty);
        set => SetValue(HotKeyProperty, value);
    }

    public ICommand? Command {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public string? CommandParameter {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// The tooltip of the header's button, which runs <see cref="Command"/> to clear the card.
    /// </summary>
    public string? ClearToolTip {
        get => GetValue(ClearToolTipProperty);
        set => SetValue(ClearToolTipProperty, value);
    }

    public Thickness HeaderPadding {
        get => GetValue(HeaderPaddingProperty);
        set => SetValue(HeaderPaddingProperty, value);
    }

    public object SwitchViewContent {
        get => GetValue(SwitchViewContentProperty);
        set => SetValue(SwitchViewContentProperty, value);
    }

    public IDataTemplate SwitchViewContentTemplate {
        get => GetValue(SwitchViewContentTemplateProperty);
        set => SetValue(SwitchViewContentTemplateProperty, value);
    }

    public object TitleSuffixContent {
        get => GetValue(TitleSuffixContentProperty);
        set => SetValue(TitleSuffixContentProperty, value);
    }

    public IDataTemplate TitleSuffixContentTemplate {
        get => GetValue(TitleSuffixContentTemplateProperty);
        set => SetValue(TitleSuffixContentTemplateProperty, value);
    }
}
