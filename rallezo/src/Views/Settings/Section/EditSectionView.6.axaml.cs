/*
 * Builds in code the row shown for each section entry: a Grid of seven shared-size columns holding
 * a radio button for IsDefault, a text box for Value, a check box for IsActive and a delete
 * button, with the last three enabled only while IsEditable is true. Each control sits in a "list"
 * panel at columns 0, 2, 4 and 6, which leaves the odd columns empty.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Section;

namespace rallezo.Views.Settings.Section;

public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
    private static class ItemTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            var grid = new Grid();
            // Columns with the same SharedSizeGroup name take a common width across grids in one
            // shared-size scope, so every row lines up with the others.
            foreach (var group in new[] { "A", "B", "C", "D", "E", "F", "G" })
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group });
            }

            // All rows use one GroupName, so checking the default on one row unchecks it on the
            // rest.
            var defaultButton = new RadioButton { GroupName = "EnglishDefaultName" };
            defaultButton.Classes.Add("list");
            defaultButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefault"));
            AddCell(grid, 0, defaultButton);

            var textBox = new TextBox();
            textBox.Classes.Add("list");
            textBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));
            AddCell(grid, 2, textBox);

            var checkBox = new CheckBox();
            checkBox.Classes.Add("list");
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive"));
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            AddCell(grid, 4, checkBox);

            var removeButton = new Button();
            removeButton.Classes.Add("list");
            // The row's own DataContext is the entry, so the command is taken from the nearest
            // UserControl, whose DataContext holds RemoveCommand.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // The nearest Grid is this row's grid, so the parameter is the entry's Model.
            removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.Model")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
            });
            removeButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            // The theme is taken from a resource observable, so it applies once the button can
            // find TransparentButton in the tree.
            removeButton.Bind(StyledElement.ThemeProperty, removeButton.GetResourceObservable("TransparentButton"));

            // The translation may come back as a binding or as a plain value, and each needs a
            // different way to set the tooltip.
            var tip = new Translation("Remove").ProvideValue(serviceProvider);
            if (tip is BindingBase tipBinding)
            {
                removeButton.Bind(ToolTip.TipProperty, tipBinding);
            }
            else
            {
                ToolTip.SetTip(removeButton, tip);
            }

            removeButton.Content = new Icon { FontSize = 18d, Value = "mdi-delete" };
            AddCell(grid, 6, removeButton);

            return grid;
        }

        /// <summary>
        /// Wraps the child in a styled panel placed in the given column.
        /// </summary>
        private static void AddCell(Grid grid, int column, Control child)
        {
            var cell = new Panel();
            Grid.SetColumn(cell, column);
            cell.Classes.Add("list");
            cell.Children.Add(child);
            grid.Children.Add(cell);
        }
    }
}
