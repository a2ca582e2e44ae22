/*
 * Builds in code the wrap-panel layout and item template for this view's lists. Each item is a
 * fixed-height panel that overlays its centred text with a small bin button pinned to the top
 * right. The button's command comes from the enclosing UserControl's view model. Its parameter
 * pairs the owning ListBox's ItemsSource with the clicked entry, so one command can serve every
 * list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    public InstrumentationSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Items flow left to right and wrap onto a new row when the width runs out.
    /// </summary>
    internal static ITemplate<Panel?> CreateItemsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    internal static IDataTemplate CreateItemTemplate() =>
        new FuncDataTemplate<object?>((_, _) => BuildItem());

    private static Control BuildItem()
    {
        var panel = new Panel { Height = 40 };

        var text = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        // A binding with no path shows the item's DataContext, which is the entry itself.
        text.Bind(TextBlock.TextProperty, new Binding());
        panel.Children.Add(text);

        var removeButton = new Button
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Content = new Icon
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Value = "mdi-delete"
            }
        };

        // Searching up to the UserControl reaches the view model, since each item's own
        // DataContext is only the entry.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        removeButton.Bind(StyledElement.ThemeProperty, removeButton.GetResourceObservable("TransparentButton"));

        // ProvideValue may return either a binding or a plain value, so both cases are handled
        // below.
        var tip = new Translation("Remove").ProvideValue(null!);
        if (tip is IBinding tipBinding)
            removeButton.Bind(ToolTip.TipProperty, tipBinding);
        else
            ToolTip.SetTip(removeButton, tip);

        // Pairs the list with the entry so the command can tell which collection to remove from;
        // if the converter resource is not found, Converter stays null.
        var parameter = new MultiBinding
        {
            Converter = Application.Current?.FindResource("NoopMultiValueConverter") as IMultiValueConverter,
            Bindings =
            {
                new Binding("ItemsSource")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
                },
                new Binding("DataContext")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
                }
            }
        };
        removeButton.Bind(Button.CommandParameterProperty, parameter);

        panel.Children.Add(removeButton);

        return panel;
    }
}
