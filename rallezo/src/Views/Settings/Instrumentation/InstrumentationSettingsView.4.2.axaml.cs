/*
 * Builds in code the pieces that list boxes in the instrumentation settings view use to show
 * items: a horizontal wrapping panel, and a template that shows each item as text with a small
 * delete button over its top-right corner. The button's command is looked up by name on the data
 * context of the nearest UserControl. Its parameter is made from two values: the owning ListBox's
 * items source and the clicked item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Mapping;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    /// <summary>
    /// Returns a new template each call, so each ListBox gets its own WrapPanel and items flow left
    /// to right, then wrap to the next row.
    /// </summary>
    private static FuncTemplate<Panel?> CreateHorizontalItemsPanel() =>
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// The command name is put into a binding path, so a name such as "RemoveEntry" becomes
    /// "DataContext.RemoveEntry" on the ancestor UserControl.
    /// </summary>
    private FuncDataTemplate<object> CreateRemovableItemTemplate(string removeCommandName) =>
        new((_, _) =>
        {
            var text = new TextBlock
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            // An empty binding path binds to the item itself, so the item's text form is shown.
            text.Bind(TextBlock.TextProperty, new Binding());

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

            removeButton.Bind(Button.CommandProperty, new Binding($"DataContext.{removeCommandName}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });

            // If the resource is missing or is not a ControlTheme, the button keeps its default
            // theme.
            if (this.FindResource("TransparentButton") is ControlTheme theme)
                removeButton.Theme = theme;

            // The `as` cast gives a null converter when the resource is missing or has another
            // type.
            removeButton.Bind(Button.CommandParameterProperty, new MultiBinding
            {
                Converter = this.FindResource("NoopMultiValueConverter") as IMultiValueConverter,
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
            });

            // A plain Panel stacks its children in the same cell, so the top-right button overlays
            // the centered text.
            return new Panel
            {
                Height = 40,
                Children = { text, removeButton }
            };
        });
}
