/*
 * A toolbar for choosing the ensemble a settings page is about: the word "Ensemble" and a list of
 * ItemsSource, each item shown through DisplayMemberBinding, whose choice is SelectedItem.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Metadata;
using rallezo.Lang;

namespace rallezo.Controls;

public class EnsemblePickerToolbar : Toolbar
{
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<EnsemblePickerToolbar, IEnumerable?>(nameof(ItemsSource));

    /// <summary>
    /// The default two-way mode lets a page's binding receive the choice made in the list without
    /// declaring a mode.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<EnsemblePickerToolbar, object?>(nameof(SelectedItem),
            defaultBindingMode: BindingMode.TwoWay);

    private readonly ComboBox _ensembles;

    public EnsemblePickerToolbar()
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // When App.TryGetService yields a TranslationSource, the label binds to its "[Ensemble]"
        // indexer entry; without one it shows the fixed English word.
        if (App.TryGetService<TranslationSource>() is { } translations)
            label.Bind(TextBlock.TextProperty, new Binding("[Ensemble]") { Source = translations });
        else
            label.Text = "Ensemble";

        _ensembles = new ComboBox { MinWidth = 200, VerticalAlignment = VerticalAlignment.Center };
        // The combo box follows ItemsSource through an observable of that property, so replacing
        // the list here replaces the combo box's items.
        _ensembles.Bind(ItemsControl.ItemsSourceProperty, this.GetObservable(ItemsSourceProperty));
        // With this toolbar as the two-way source, a choice made in the combo box updates
        // SelectedItem, and setting SelectedItem moves the combo box's selection.
        _ensembles.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(SelectedItem)) { Source = this, Mode = BindingMode.TwoWay });

        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { label, _ensembles },
        };
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// How each ensemble is named in the list.
    /// </summary>
    [AssignBinding]
    public BindingBase? DisplayMemberBinding
    {
        // There is no styled property behind this; the value is read from and written straight to
        // the combo box, which the constructor creates.
        get => _ensembles.DisplayMemberBinding;
        set => _ensembles.DisplayMemberBinding = value;
    }
}
