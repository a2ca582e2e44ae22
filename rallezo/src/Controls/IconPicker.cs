/*
 * A drop-down control for choosing one string from a list, with the choice exposed through two-way
 * bindable properties. When the template is applied, the control keeps the SplitButton named
 * PART_Button. Running SelectIconCommand sets SelectedIcon, clears IsExpanded and hides that
 * button's flyout. Every change to IsExpanded is copied into the :expanded pseudo-class so styles
 * can react to it.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ReactiveUI;

namespace rallezo.Controls;

public class IconPicker : SelectingItemsControl
{
    public static readonly StyledProperty<string> SelectedIconProperty =
        AvaloniaProperty.Register<IconPicker, string>(
            nameof(SelectedIcon),
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<IReadOnlyList<string>> IconListProperty =
        AvaloniaProperty.Register<IconPicker, IReadOnlyList<string>>(
            nameof(IconList),
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<IconPicker, bool>(
            nameof(IsExpanded),
            defaultValue: false,
            defaultBindingMode: BindingMode.TwoWay);

    static IconPicker()
    {
        // A class handler runs for every instance. The pseudo-class therefore follows IsExpanded
        // whether a binding changes it or OnSelectIcon does.
        IsExpandedProperty.Changed.AddClassHandler<IconPicker>((x, e) => x.OnIsExpandedChanged(e));
        IconListProperty.Changed.AddClassHandler<IconPicker>((x, e) =>
        {
            x.OnIconListChanged(e);
        });
    }

    private SplitButton? _splitButton;

    public IconPicker()
    {
        SelectIconCommand = ReactiveCommand.Create<string>(OnSelectIcon);
        // Each instance gets its own empty collection, so IconList is not null until a binding or
        // caller replaces it.
        IconList = new ObservableCollection<string>();
    }

    public string SelectedIcon
    {
        get => GetValue(SelectedIconProperty);
        set => SetValue(SelectedIconProperty, value);
    }

    public IReadOnlyList<string> IconList
    {
        get => GetValue(IconListProperty);
        set => SetValue(IconListProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public System.Windows.Input.ICommand SelectIconCommand { get; }

    private void OnSelectIcon(string icon)
    {
        SelectedIcon = icon;
        IsExpanded = false;

        // _splitButton stays null before the template is applied, or when the template has no
        // PART_Button. In that case only the properties change.
        if (_splitButton?.Flyout != null)
        {
            _splitButton.Flyout.Hide();
        }
    }

    private void OnIsExpandedChanged(AvaloniaPropertyChangedEventArgs e)
    {
        // A null new value is treated as false.
        PseudoClasses.Set(":expanded", ((bool?)e.NewValue).GetValueOrDefault());
    }

    private void OnIconListChanged(AvaloniaPropertyChangedEventArgs e)
    {
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Find returns null when the template has no element with this name.
        _splitButton = e.NameScope.Find<SplitButton>("PART_Button");
    }
}
