/*
 * Builds in code the row control for one entry of the instrument settings list, plus a helper that
 * places each cell in a grid column. Most of the row's controls bind to the entry that is the
 * row's data context. The delete button instead reaches up to the enclosing view for its command
 * and to the row grid for the entry's Id.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Styling;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrument;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;

namespace rallezo.Views.Settings.Instrument;

/// <summary>
/// See https://docs.avaloniaui.net/docs/reactiveui, for more documentation<br/>
/// Interaction logic for <see cref="InstrumentSettingsEditView"/>.xaml
/// </summary>
public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
{
    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="InstrumentSettingsEditView" /> class.
    /// </summary>
    public InstrumentSettingsEditView()
    {
        InitializeComponent();
    }

    #endregion

    #region Templates

    /// <summary>
    /// Builds the row shown for a single <see cref="StringObjectViewModel"/> entry.
    /// </summary>
    private Control BuildStringObjectRow()
    {
        // Each of the seven columns gets its own shared size group, so when an ancestor sets a
        // shared size scope, every row's column with the same letter takes one width. Cells sit in
        // the even columns 0, 2, 4 and 6.
        var grid = new Grid();
        foreach (var group in new[] { "A", "B", "C", "D", "E", "F", "G" })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group });
        }

        var defaultPanel = CreateListPanel(0);
        // Every row's radio button uses the same group name, so checking one entry's IsDefault
        // unchecks it on the others, leaving at most one default.
        var radioButton = new RadioButton { GroupName = "EnglishDefaultName" };
        radioButton.Classes.Add("list");
        radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefault"));
        defaultPanel.Children.Add(radioButton);
        grid.Children.Add(defaultPanel);

        var valuePanel = CreateListPanel(2);
        var textBox = new TextBox();
        textBox.Classes.Add("list");
        textBox.Bind(TextBox.TextProperty, new Binding("Value"));
        valuePanel.Children.Add(textBox);
        grid.Children.Add(valuePanel);

        var enabledPanel = CreateListPanel(4);
        var checkBox = new CheckBox();
        checkBox.Classes.Add("list");
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        enabledPanel.Children.Add(checkBox);
        grid.Children.Add(enabledPanel);

        var removePanel = CreateListPanel(6);
        var removeButton = new Button();
        removeButton.Classes.Add("list");
        // The command lives on the view model of the nearest UserControl rather than on the entry,
        // so the binding walks up to that ancestor.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // The nearest Grid ancestor is this row's grid, whose data context is the entry, so its Id
        // tells RemoveCommand which entry to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.Id")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
        });
        removeButton.Theme = this.FindResource("TransparentButton") as ControlTheme;
        ToolTip.SetTip(removeButton, new Translation("Remove").ProvideValue(null!));
        removeButton.Content = new Icon { FontSize = 18d, Value = "mdi-delete" };
        removePanel.Children.Add(removeButton);
        grid.Children.Add(removePanel);

        return grid;
    }

    /// <summary>
    /// Creates a list cell panel placed in the given grid column.
    /// </summary>
    private static Panel CreateListPanel(int column)
    {
        // The "list" class lets list styles apply to each cell, and the column value takes effect
        // once the panel is added to a grid.
        var panel = new Panel();
        Grid.SetColumn(panel, column);
        panel.Classes.Add("list");
        return panel;
    }

    #endregion
}
