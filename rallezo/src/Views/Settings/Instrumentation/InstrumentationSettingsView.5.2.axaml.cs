/*
 * Builds two list box templates in code: an item template that shows each item as centered text
 * with a small delete button in the top-right corner, and a panel template that lays items out in
 * wrapping rows. The delete button gets its command from the enclosing user control and a
 * multi-binding parameter built from the list and the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using rallezo.ViewModels.Settings.Instrumentation;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrumentation;
public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    private IDataTemplate CreateRemovableItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new Panel { Height = 40d };

            var text = new TextBlock
            {
                Margin = new Thickness(8d, 0d, 8d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            // An empty-path binding shows the item's data context itself as the text.
            text.Bind(TextBlock.TextProperty, new Binding());
            panel.Children.Add(text);

            var removeButton = new Button
            {
                Width = 16d,
                Height = 16d,
                Margin = new Thickness(0d),
                Padding = new Thickness(0d),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The item's own data context is the item, so the command is looked up on the
            // enclosing UserControl's data context.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveItemCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });

            // If the resource is missing, the button keeps its default theme; if it is present but
            // not a ControlTheme, the as cast sets Theme to null.
            if (this.TryFindResource("TransparentButton", out var theme))
            {
                removeButton.Theme = theme as ControlTheme;
            }

            // The command parameter combines the owning ListBox's ItemsSource with this item's
            // data context, so the command receives both the collection and the item.
            var parameter = new MultiBinding();
            if (this.TryFindResource("NoopMultiValueConverter", out var converter))
            {
                parameter.Converter = converter as IMultiValueConverter;
            }
            parameter.Bindings.Add(new Binding("ItemsSource")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
            });
            parameter.Bindings.Add(new Binding("DataContext")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
            });
            removeButton.Bind(Button.CommandParameterProperty, parameter);

            removeButton.Content = new Icon
            {
                FontSize = 14d,
                FontWeight = FontWeight.Bold,
                Value = "mdi-delete"
            };
            panel.Children.Add(removeButton);

            return panel;
        });
    }

    /// <summary>
    /// Items flow left to right and start a new row when the width runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateWrapItemsPanel()
    {
        return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }
}
