/*
 * Builds the row template for the abbreviation list in code. Each row is a five-column grid, and
 * columns 0, 2 and 4 hold a default radio button, a text box and a delete button bound to the row
 * item. Deletion reaches up to the view's own view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrument;

namespace rallezo.Views.Settings.Instrument;

public class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
{
    /// <summary>
    /// Both factory arguments are ignored: each item gets a fresh grid whose bindings resolve
    /// against that item's DataContext.
    /// </summary>
    public static FuncDataTemplate<StringObjectViewModel> AbbreviationItemTemplate { get; } =
        new((_, _) => BuildAbbreviationItem());

    public InstrumentSettingsEditView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildAbbreviationItem()
    {
        var grid = new Grid();
        // All rows use the same group names, so column widths align across rows inside a shared
        // size scope; columns 1 and 3 stay empty as gaps.
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "B" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "D" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "E" });

        var defaultPanel = new Panel();
        grid.Children.Add(defaultPanel);
        Grid.SetColumn(defaultPanel, 0);
        defaultPanel.Classes.Add("list");

        var defaultRadio = new RadioButton();
        defaultPanel.Children.Add(defaultRadio);
        defaultRadio.Classes.Add("list");
        // Because every row uses one group name, checking one row's radio unchecks the others.
        defaultRadio.GroupName = "EnglishDefaultAbbreviation";
        defaultRadio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefault"));

        var textPanel = new Panel();
        grid.Children.Add(textPanel);
        Grid.SetColumn(textPanel, 2);
        textPanel.Classes.Add("list");

        var textBox = new TextBox();
        textPanel.Children.Add(textBox);
        textBox.Classes.Add("list");
        textBox.Bind(TextBox.TextProperty, new Binding("Value"));

        var removePanel = new Panel();
        grid.Children.Add(removePanel);
        Grid.SetColumn(removePanel, 4);
        removePanel.Classes.Add("list");

        var removeButton = new Button();
        removePanel.Children.Add(removeButton);
        removeButton.Classes.Add("list");
        // The command is looked up on the enclosing UserControl, so it comes from the view's view
        // model rather than from the row item.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteItem")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // The nearest Grid ancestor is the row itself, so this passes the row item's Model to the
        // delete command.
        removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.Model")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
        });
        // Bound rather than assigned, so the theme follows resource lookup from the button's place
        // in the tree.
        removeButton.Bind(StyledElement.ThemeProperty, removeButton.GetResourceObservable("TransparentButton"));
        ToolTip.SetTip(removeButton, new Translation("Remove").ProvideValue(null!));
        removeButton.Content = new Icon
        {
            FontSize = 18d,
            Value = "mdi-delete"
        };

        return grid;
    }
}
