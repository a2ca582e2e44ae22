/*
 * Builds one row of the instrument list in code instead of markup. The row is a seven-column grid
 * whose columns use shared size groups, so cells line up across rows. The row's controls bind
 * against the row's own data context, the list item. The remove button instead looks up the tree:
 * it takes its command from the enclosing UserControl's data context and its parameter from the
 * row grid's context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Styling;
using rallezo.Lang;
using Projektanker.Icons.Avalonia;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsEditView
{
    /// <summary>
    /// Builds one row of the instrument list: default choice, new name, visibility and remove button.
    /// </summary>
    private Control BuildInstrumentRow(object? data, INameScope scope)
    {
        var grid = new Grid();
        // Controls sit only in columns 0, 2, 4 and 6. The shared groups make each column as wide
        // as the widest matching cell among rows within the same shared-size scope.
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "B" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "D" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "E" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "F" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "G" });

        var defaultPanel = new Panel();
        grid.Children.Add(defaultPanel);
        Grid.SetColumn(defaultPanel, 0);
        defaultPanel.Classes.Add("list");
        var defaultRadio = new RadioButton();
        defaultPanel.Children.Add(defaultRadio);
        defaultRadio.Classes.Add("list");
        // Every row uses this same group name, so checking one row's radio button unchecks the
        // others. Only one default can be selected at a time.
        defaultRadio.GroupName = "CurrentCultureDefaultName";
        defaultRadio.Bind(ToggleButton.IsCheckedProperty, new Binding("DefaultTemperatureRange"));

        var namePanel = new Panel();
        grid.Children.Add(namePanel);
        Grid.SetColumn(namePanel, 2);
        namePanel.Classes.Add("list");
        var nameBox = new TextBox();
        namePanel.Children.Add(nameBox);
        nameBox.Classes.Add("list");
        nameBox.Bind(TextBox.TextProperty, new Binding("NewName"));

        var visibilityPanel = new Panel();
        grid.Children.Add(visibilityPanel);
        Grid.SetColumn(visibilityPanel, 4);
        visibilityPanel.Classes.Add("list");
        var visibilityBox = new CheckBox();
        visibilityPanel.Children.Add(visibilityBox);
        visibilityBox.Classes.Add("list");
        visibilityBox.Bind(ToggleButton.IsCheckedProperty, new Binding("ToggleVis"));

        var removePanel = new Panel();
        grid.Children.Add(removePanel);
        Grid.SetColumn(removePanel, 6);
        removePanel.Classes.Add("list");
        var removeButton = new Button();
        removePanel.Children.Add(removeButton);
        removeButton.Classes.Add("list");
        // The nearest UserControl ancestor carries the screen's view model, so the command lives
        // there rather than on the row item.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // The nearest Grid ancestor is this row's grid, so the parameter is the row item's Model.
        removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.Model")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
        });
        // If the resource is not found, the button keeps its default theme.
        if (this.TryFindResource("TransparentButton", out var theme))
        {
            removeButton.Theme = theme as ControlTheme;
        }
        // The translated text may come back as a binding, which has to be attached with Bind, or
        // as a plain value, which is set directly.
        var tip = new Translation("Remove").ProvideValue(null!);
        if (tip is IBinding tipBinding)
        {
            removeButton.Bind(ToolTip.TipProperty, tipBinding);
        }
        else
        {
            ToolTip.SetTip(removeButton, tip);
        }
        var removeIcon = new Icon();
        removeButton.Content = removeIcon;
        removeIcon.FontSize = 18d;
        removeIcon.Value = "mdi-delete";

        return grid;
    }
}
