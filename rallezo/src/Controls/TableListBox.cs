using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace rallezo.Controls;

/// <summary>
/// List box with optional header and placeholder content, each with its own template, plus a delete
/// command for the control template to bind.
/// </summary>
public class TableListBox : ListBox
{
    public static readonly StyledProperty<object?> HeaderContentProperty =
        AvaloniaProperty.Register<TableListBox, object?>(nameof(HeaderContent));

    public static readonly StyledProperty<IDataTemplate> HeaderContentTemplateProperty =
        AvaloniaProperty.Register<TableListBox, IDataTemplate>(nameof(HeaderContentTemplate));

    public static readonly StyledProperty<object?> PlaceholderContentProperty =
        AvaloniaProperty.Register<TableListBox, object?>(nameof(PlaceholderContent));

    public static readonly StyledProperty<IDataTemplate> PlaceholderContentTemplateProperty =
        AvaloniaProperty.Register<TableListBox, IDataTemplate>(nameof(PlaceholderContentTemplate));

    public static readonly StyledProperty<ICommand> DeleteCommandProperty =
        AvaloniaProperty.Register<TableListBox, ICommand>(nameof(DeleteCommand));

    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public IDataTemplate HeaderContentTemplate
    {
        get => GetValue(HeaderContentTemplateProperty);
        set => SetValue(HeaderContentTemplateProperty, value);
    }

    public object? PlaceholderContent
    {
        get => GetValue(PlaceholderContentProperty);
        set => SetValue(PlaceholderContentProperty, value);
    }

    public IDataTemplate PlaceholderContentTemplate
    {
        get => GetValue(PlaceholderContentTemplateProperty);
        set => SetValue(PlaceholderContentTemplateProperty, value);
    }

    public ICommand? DeleteCommand
    {
        get => GetValue(DeleteCommandProperty);
        set => SetValue(DeleteCommandProperty, value);
    }

}
