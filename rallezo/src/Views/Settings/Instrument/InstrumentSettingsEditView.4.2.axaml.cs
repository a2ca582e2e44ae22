/*
 * Builds a one-row template in code: a five-column grid whose columns 0, 2 and 4 hold a radio
 * button, a text box and a delete button, each inside a panel with the "list" style class. The
 * radio button and text box bind to the row's own data context. The delete button looks up the
 * visual tree for its command and parameter.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrument;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
{
    private partial class XamlClosure_67
    {
        public static object Build_4(IServiceProvider serviceProvider)
        {
            var grid = new Grid();
            // Giving each column a shared size group lets grids built by this method share column
            // widths when an ancestor turns on a shared size scope.
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "B" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "D" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "E" });

            var defaultPanel = new Panel();
            grid.Children.Add(defaultPanel);
            Grid.SetColumn(defaultPanel, 0);
            defaultPanel.Classes.Add("list");

            var radioButton = new RadioButton();
            defaultPanel.Children.Add(radioButton);
            radioButton.Classes.Add("list");
            // Radio buttons with the same group name uncheck one another, so checking one row
            // clears the others.
            radioButton.GroupName = "CurrentCultureDefaultAbbreviation";
            radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("Abbreviation"));

            var valuePanel = new Panel();
            grid.Children.Add(valuePanel);
            Grid.SetColumn(valuePanel, 2);
            valuePanel.Classes.Add("list");

            var textBox = new TextBox();
            valuePanel.Children.Add(textBox);
            textBox.Classes.Add("list");
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));

            var removePanel = new Panel();
            grid.Children.Add(removePanel);
            Grid.SetColumn(removePanel, 4);
            removePanel.Classes.Add("list");

            var button = new Button();
            removePanel.Children.Add(button);
            button.Classes.Add("list");
            // The command is on the enclosing UserControl's data context, not on the row item, so
            // the binding searches upward for the first UserControl.
            button.Bind(Button.CommandProperty, new Binding("DataContext.RemoveTemplateStringCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // The first Grid above the button is the grid built here, so the parameter comes from
            // that grid's data context.
            button.Bind(Button.CommandParameterProperty, new Binding("DataContext.RemoveObara")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Grid)
                }
            });

            var icon = new Projektanker.Icons.Avalonia.Icon();
            button.Content = icon;
            icon.FontSize = 12.0;
            icon.Value = "mdi-delete";

            return grid;
        }
    }
}
