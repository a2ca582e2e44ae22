/*
 * Builds in code the row layout for one print file in a list and wires each control to the row's
 * data context. The row is a grid of 23 shared-size columns, so cells line up with other rows in
 * the same shared-size scope. Each editor is wrapped in a styled panel and placed in an even
 * column from 2 to 22. Translated texts come from markup extensions whose results are applied as a
 * binding or as a plain value. Page sizes and the remove command come from the view's own data
 * context, not the row's.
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
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.ViewModels;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
    public PrintingView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Most bindings here resolve against the row's data context, which is one print file item.
    /// Page sizes and the remove command instead reach up to the view, and the remove parameter
    /// reaches up to the list item.
    /// </summary>
    private Grid BuildPrintFileRow()
    {
        var grid = new Grid { ClipToBounds = true };

        var dragBehavior = new ContextDragBehavior();
        // A path-less binding sets the drag context to the whole row item, so a drag carries the
        // file object itself. The FilesDropHandler resource handles the drop.
        dragBehavior.Bind(ContextDragBehaviorBase.ContextProperty, new Binding());
        dragBehavior[ContextDragBehavior.HandlerProperty] = this.FindResource("FilesDropHandler");
        Interaction.GetBehaviors(grid).Add(dragBehavior);

        // Each letter from A to W becomes its own SharedSizeGroup, which gives 23 columns indexed
        // 0 to 22. AddToColumn is only called with even indices, so odd columns receive no cell
        // from AddToColumn.
        foreach (var group in "ABCDEFGHIJKLMNOPQRSTUVW")
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group.ToString() });

        var selectionPanel = new StackPanel();
        Grid.SetColumn(selectionPanel, 0);
        selectionPanel.Classes.Add("list");
        var selectedCheckBox = new CheckBox();
        selectedCheckBox.Classes.Add("list");
        selectedCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        selectionPanel.Children.Add(selectedCheckBox);
        var namePanel = new StackPanel();
        Grid.SetColumn(namePanel, 1);
        // The tooltip repeats the file name, which can be cut off because the grid clips its
        // content.
        namePanel.Bind(ToolTip.TipProperty, new Binding("FileName"));
        var nameText = new TextBlock();
        nameText.Classes.Add("list");
        nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        namePanel.Children.Add(nameText);
        var pathText = new TextBlock { FontSize = 9 };
        pathText.Classes.Add("list");
        pathText.Bind(TextBlock.TextProperty, new Binding("FilePath"));
        namePanel.Children.Add(pathText);
        selectionPanel.Children.Add(namePanel);
        grid.Children.Add(selectionPanel);

        var copiesUpDown = new NumericUpDown { Increment = 1, Minimum = 0 };
        copiesUpDown.Classes.Add("list");
        copiesUpDown.GotFocus += ListBoxField_GotFocus;
        copiesUpDown.LostFocus += ListBoxField_LostFocus;
        copiesUpDown.Bind(NumericUpDown.ValueProperty, new Binding("Copies") { Converter = FindConverter("NullBlocker") });
        AddToColumn(grid, 2, copiesUpDown);

        var pageCountText = new TextBlock();
        pageCountText.Classes.Add("list");
        pageCountText.Bind(TextBlock.TextProperty, new Binding("PageCount"));
        AddToColumn(grid, 4, pageCountText);

        var pagesTextBox = new TextBox();
        pagesTextBox.Classes.Add("list");
        pagesTextBox.GotFocus += ListBoxField_GotFocus;
        pagesTextBox.LostFocus += ListBoxField_LostFocus;
        pagesTextBox.Bind(TextBox.TextProperty, new Binding("Pages"));
        // ProvideValue gets a null service provider, and its result is applied by SetProvidedValue
        // whether it is a binding or a value.
        SetProvidedValue(pagesTextBox, TextBox.WatermarkProperty, new Translation("Pages").ProvideValue(null!));
        ToolTip.SetTip(pagesTextBox, CreateTooltipText("PagesToPrintTooltip"));
        AddToColumn(grid, 6, pagesTextBox);

        var pageSizeComboBox = new ComboBox();
        pageSizeComboBox.Classes.Add("list");
        // Source = this with the path DataContext.PageSizes takes the list from the view's view
        // model, so every row offers the same page sizes.
        pageSizeComboBox.Bind(ComboBox.ItemsSourceProperty, new Binding("DataContext.PageSizes") { Source = this });
        SetProvidedValue(pageSizeComboBox, ComboBox.PlaceholderTextProperty, new Translation("PageSize").ProvideValue(null!));
        pageSizeComboBox.Bind(ComboBox.SelectedItemProperty, new Binding("PageSize") { Converter = FindConverter("PreserveNonNullConverter") });
        // The template ignores the item argument and builds a fresh element for each item
        // container with BuildPageSizeItem. That element gets its content from the item through
        // its data context.
        pageSizeComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPageSizeItem());
        AddToColumn(grid, 8, pageSizeComboBox);

        var printTypeComboBox = new ComboBox();
        printTypeComboBox.Classes.Add("list");
        printTypeComboBox.DisplayMemberBinding = new Binding("Name");
        // The selection is split into display and value. DisplayMemberBinding shows each item's
        // Name, and SelectedValueBinding maps the chosen item to its Value. This way PrintType
        // receives the value and not the wrapper item.
        SetProvidedValue(printTypeComboBox, ComboBox.ItemsSourceProperty, new EnumTranslations(typeof(PrintType)).ProvideValue(null!));
        SetProvidedValue(printTypeComboBox, ComboBox.PlaceholderTextProperty, new Translation("PrintingType").ProvideValue(null!));
        printTypeComboBox.Bind(ComboBox.SelectedValueProperty, new Binding("PrintType"));
        printTypeComboBox.SelectedValueBinding = new Binding("Value");
        AddToColumn(grid, 10, printTypeComboBox);

        var foldoutsTextBox = new TextBox();
        foldoutsTextBox.Classes.Add("list");
        foldoutsTextBox.GotFocus += ListBoxField_GotFocus;
        // The trailing ^ is the stream binding operator, so the field's enabled state follows the
        // latest value that CanHaveFoldouts yields.
        foldoutsTextBox.Bind(TextBox.IsEnabledProperty, new Binding("CanHaveFoldouts^"));
        foldoutsTextBox.LostFocus += ListBoxField_LostFocus;
        foldoutsTextBox.Bind(TextBox.TextProperty, new Binding("FoldoutPages"));
        SetProvidedValue(foldoutsTextBox, TextBox.WatermarkProperty, new Translation("Foldouts").ProvideValue(null!));
        ToolTip.SetTip(foldoutsTextBox, CreateTooltipText("FoldoutPagesTooltip"));
        AddToColumn(grid, 12, foldoutsTextBox);

        var customFormatCheckBox = new CheckBox();
        customFormatCheckBox.Classes.Add("list");
        customFormatCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsCustomFormat"));
        AddToColumn(grid, 14, customFormatCheckBox);

        var widthUpDown = new NumericUpDown { Increment = 1 };
        widthUpDown.Classes.Add("list");
        widthUpDown.GotFocus += ListBoxField_GotFocus;
        // Width, height and format name are editable only while IsCustomFormat is true, and the
        // check box in column 14 toggles that flag.
        widthUpDown.Bind(NumericUpDown.IsEnabledProperty, new Binding("IsCustomFormat"));
        widthUpDown.LostFocus += ListBoxField_LostFocus;
        widthUpDown.Minimum = 0;
        widthUpDown.Bind(NumericUpDown.ValueProperty, new Binding("CustomWidth") { Converter = FindConverter("NullBlocker") });
        AddToColumn(grid, 16, widthUpDown);

        var heightUpDown = new NumericUpDown { Increment = 1 };
        heightUpDown.Classes.Add("list");
        heightUpDown.GotFocus += ListBoxField_GotFocus;
        heightUpDown.Bind(NumericUpDown.IsEnabledProperty, new Binding("IsCustomFormat"));
        heightUpDown.LostFocus += ListBoxField_LostFocus;
        heightUpDown.Minimum = 0;
        heightUpDown.Bind(NumericUpDown.ValueProperty, new Binding("CustomHeight") { Converter = FindConverter("NullBlocker") });
        AddToColumn(grid, 18, heightUpDown);

        var formatNameTextBox = new TextBox();
        formatNameTextBox.Classes.Add("list");
        formatNameTextBox.GotFocus += ListBoxField_GotFocus;
        formatNameTextBox.Bind(TextBox.IsEnabledProperty, new Binding("IsCustomFormat"));
        formatNameTextBox.LostFocus += ListBoxField_LostFocus;
        formatNameTextBox.Bind(TextBox.TextProperty, new Binding("CustomFormatName"));
        AddToColumn(grid, 20, formatNameTextBox);

        var removeButton = new Button { Padding = new Thickness(4) };
        removeButton.Classes.Add("list");
        // The command is taken from the nearest ancestor UserControl's data context, which is the
        // view model holding RemoveFileCommand.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveFileCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // The parameter is the data context of the enclosing ListBoxItem, which is the row's own
        // item, so the command knows which file to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
        });
        removeButton.Theme = (ControlTheme?)this.FindResource("TransparentButton");
        removeButton.Content = new Icon
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 18,
            Value = "mdi-delete",
        };
        AddToColumn(grid, 22, removeButton);

        return grid;
    }

    /// <summary>
    /// Looks up the resource by key through the control's resource lookup and casts it to a
    /// converter.
    /// </summary>
    private IValueConverter? FindConverter(string key)
    {
        return (IValueConverter?)this.FindResource(key);
    }

    /// <summary>
    /// Wraps the control in a Panel that takes the grid column, so "list" styles can target the
    /// cell separately from the control inside it.
    /// </summary>
    private static void AddToColumn(Grid grid, int column, Control content)
    {
        var panel = new Panel();
        Grid.SetColumn(panel, column);
        panel.Classes.Add("list");
        panel.Children.Add(content);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// A fixed width of 200 together with wrapping keeps long translated tooltip texts in a narrow
    /// block instead of one long line.
    /// </summary>
    private static TextBlock CreateTooltipText(string key)
    {
        var text = new TextBlock { Width = 200 };
        SetProvidedValue(text, TextBlock.TextProperty, new Translation(key).ProvideValue(null!));
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    /// <summary>
    /// A markup extension may return either a binding or a final value. Bindings are attached so
    /// the property keeps following their source, and anything else is set once.
    /// </summary>
    private static void SetProvidedValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
