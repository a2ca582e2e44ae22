/*
 * Builds in code the visual tree for one row of the quick instrumentation list. The row is an
 * eleven-column grid holding a selection check box, an icon picker, name, value and unit text
 * boxes, and a delete button. Per-item values bind to the row's own data context. List-wide
 * values, such as the icon list and the remove command, come from the DataContext of the enclosing
 * UserControl. Static resources are resolved through the service provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.ViewModels.Settings.Instrumentation;
using Projektanker.Icons.Avalonia;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUI.Avalonia.ReactiveUserControl<InstrumentationSettingsViewModel>
{
    private partial class ItemTemplates
    {
        public static object BuildQuickInstrumentationItem(IServiceProvider serviceProvider)
        {
            var grid = new Grid { ClipToBounds = true };
            // Each column gets its own shared size group letter, so it takes one width with
            // same-lettered columns of other rows in a shared size scope; cells sit only in even
            // columns, leaving odd ones empty.
            foreach (var sharedSizeGroup in new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K" })
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = sharedSizeGroup });

            var dragBehavior = new ContextDragBehavior();
            // A Binding with no path binds to the DataContext itself, so the drag carries the
            // whole row item to the drop handler.
            dragBehavior[!ContextDragBehaviorBase.ContextProperty] = new Binding();
            dragBehavior.SetValue(ContextDragBehavior.HandlerProperty,
                FindStaticResource(serviceProvider, "QuickInstrumentationsListBoxDropHandler"));
            Interaction.GetBehaviors(grid).Add(dragBehavior);

            var selectionCell = AddListCell(grid, 0);
            var selectionCheckBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            selectionCheckBox.Classes.Add("list");
            selectionCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            selectionCell.Children.Add(selectionCheckBox);

            var iconCell = AddListCell(grid, 2);
            var iconPicker = new IconPicker();
            iconPicker.Bind(IconPicker.IconListProperty, ViewModelBinding("Icons"));
            iconPicker.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            iconPicker.Bind(IconPicker.SelectedIconProperty, new Binding("Icon"));
            iconCell.Children.Add(iconPicker);

            var nameCell = AddListCell(grid, 4);
            // The ^ is Avalonia's stream operator, so the name cell follows the latest value
            // pushed by IsExtendedView rather than the observable or task object itself.
            nameCell.Bind(Visual.IsVisibleProperty, ViewModelBinding("IsExtendedView^"));
            nameCell.Children.Add(CreateListTextBox("Name"));

            var valueCell = AddListCell(grid, 6);
            valueCell.Children.Add(CreateListTextBox("Value"));

            var unitCell = AddListCell(grid, 8);
            unitCell.Children.Add(CreateListTextBox("Unit"));

            var deleteCell = AddListCell(grid, 10);
            var deleteButton = new Button { Padding = new Thickness(4, 4, 4, 4) };
            deleteButton.Classes.Add("list");
            deleteButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveQuickInstrumentationCommand"));
            // The parameter is the DataContext of the enclosing ListBoxItem, which is the row item
            // the command should remove.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding("DataContext")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
            });
            // Negating IsBuiltIn both disables and hides the button for built-in items.
            deleteButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBuiltIn"));
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsBuiltIn"));
            deleteButton.Theme = FindStaticResource(serviceProvider, "TransparentButton") as ControlTheme;
            deleteButton.Content = new Icon
            {
                Margin = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                Value = "mdi-delete"
            };
            deleteCell.Children.Add(deleteButton);

            return grid;
        }

        /// <summary>
        /// Creates a panel, places it in the given grid column and tags it with the list class so
        /// styles can target it; the caller fills it.
        /// </summary>
        private static Panel AddListCell(Grid grid, int column)
        {
            var cell = new Panel();
            grid.Children.Add(cell);
            Grid.SetColumn(cell, column);
            cell.Classes.Add("list");
            return cell;
        }

        /// <summary>
        /// Text boxes are editable only while the item's IsEditable is true.
        /// </summary>
        private static TextBox CreateListTextBox(string textPath)
        {
            var textBox = new TextBox { VerticalAlignment = VerticalAlignment.Center };
            textBox.Classes.Add("list");
            textBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            textBox.Bind(TextBox.TextProperty, new Binding(textPath));
            return textBox;
        }

        /// <summary>
        /// Prefixing DataContext and searching for the nearest UserControl ancestor lets row
        /// templates reach the view model, which resolves only once the row sits inside that
        /// control.
        /// </summary>
        private static Binding ViewModelBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            };
        }

        /// <summary>
        /// The resource is resolved once at this call, so later changes to it do not reach the
        /// built row.
        /// </summary>
        private static object? FindStaticResource(IServiceProvider serviceProvider, string key)
        {
            return new StaticResourceExtension(key).ProvideValue(serviceProvider);
        }
    }
}
