/*
 * Builds, in code, the row template for string entries of the section editor. Each row is a
 * five-column grid: a default radio in column 0, a value text box in column 2 and a remove button
 * in column 4. The text box and button are enabled from the row's IsEditable. The button runs the
 * enclosing UserControl's Remove command, passing the row's View.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.Section;

namespace rallezo.Views.Settings.Section;

public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
    /// <summary>
    /// The template ignores both lambda arguments and builds a fresh row for every item, so the
    /// bindings resolve against that item as data context.
    /// </summary>
    public static FuncDataTemplate<StringObjectViewModel> StringItemTemplate { get; } =
        new((_, _) => BuildStringItem());

    public EditSectionView()
    {
        InitializeComponent();
    }

    private static Control BuildStringItem()
    {
        var grid = new Grid();
        // Columns 1 and 3 stay empty as spacers; the shared size groups align column widths across
        // rows when an ancestor enables a shared size scope.
        foreach (var group in new[] { "A", "B", "C", "D", "E" })
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group });

        var defaultPanel = new Panel();
        defaultPanel.Classes.Add("list");
        Grid.SetColumn(defaultPanel, 0);
        // Every row uses the same group name, so checking one row's radio unchecks the radios in
        // all other rows.
        var defaultRadio = new RadioButton { GroupName = "EnglishDefaultAbbreviation" };
        defaultRadio.Classes.Add("list");
        defaultRadio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefault"));
        defaultPanel.Children.Add(defaultRadio);
        grid.Children.Add(defaultPanel);

        var valuePanel = new Panel();
        valuePanel.Classes.Add("list");
        Grid.SetColumn(valuePanel, 2);
        var valueBox = new TextBox();
        valueBox.Classes.Add("list");
        valueBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
        valuePanel.Children.Add(valueBox);
        grid.Children.Add(valuePanel);

        var removePanel = new Panel();
        removePanel.Classes.Add("list");
        Grid.SetColumn(removePanel, 4);
        var removeButton = new Button();
        removeButton.Classes.Add("list");
        // The first ancestor UserControl holds the section view model, which supplies Remove,
        // rather than the row item.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.Remove")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // The nearest ancestor Grid is this row's own grid, so the parameter is the row item's
        // View.
        removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.View")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
        });
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        removeButton.Bind(StyledElement.ThemeProperty, removeButton.GetResourceObservable("TransparentButton"));
        // The translation may come back as a binding that follows the language, or as a plain
        // value; each is applied its own way.
        var tip = new Translation("Remove").ProvideValue(null!);
        if (tip is BindingBase tipBinding)
            removeButton.Bind(ToolTip.TipProperty, tipBinding);
        else
            ToolTip.SetTip(removeButton, tip);
        removeButton.Content = new Icon { FontSize = 18d, Value = "mdi-delete" };
        removePanel.Children.Add(removeButton);
        grid.Children.Add(removePanel);

        return grid;
    }
}
