/*
 * Builds the printing screen's visual tree in code when the view is constructed. It lays out a
 * bottom action row with a progress bar and print and save buttons, and a left-docked card holding
 * a file table with a column header, drag-and-drop, delete keys and a loading overlay. Almost
 * every control is wired through string-path bindings resolved against the DataContext, so the
 * property and command names here must match what the data context exposes. BuildLayout and the
 * header helpers register named controls in one shared NameScope, which is attached and completed
 * only at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.ViewModels;
using System;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
    public PrintingView()
    {
        // The whole tree is built here and nothing else runs in the constructor. The bindings
        // created inside resolve later, once a DataContext arrives.
        BuildLayout();
    }

    /// <summary>
    /// Shared focus handler for the set-all numeric fields. It selects the whole text so that
    /// typing replaces the current number instead of inserting into it.
    /// </summary>
    public void ListBoxField_GotFocus(object sender, GotFocusEventArgs e)
    {
        // The handler is attached on the NumericUpDown itself, so sender is that control even when
        // focus bubbles up from its inner editor.
        if (sender is NumericUpDown numeric)
        {
            // The editor is found by searching the visual tree. If the template has not produced a
            // TextBox yet, nothing is selected.
            if (numeric.FindDescendantOfType<TextBox>() is TextBox editor)
            {
                editor.SelectAll();
            }
        }
    }

    public void ListBoxField_LostFocus(object? sender, RoutedEventArgs e)
    {
    }

    private void BuildLayout()
    {
        // One scope collects every named control: the view itself, FilesCard and the three set-all
        // numerics. It is attached to the view and completed only after CreateFilesHeader has
        // finished registering.
        var nameScope = new NameScope();

        Name = "PrintingViewName";
        nameScope.Register("PrintingViewName", this);

        // These resources must be stored before the layout below reads them. The drop behavior
        // looks up FilesDropHandler, and CreateSetAllNumeric looks up NullBlocker.
        Resources["FilesDropHandler"] = CreateFilesDropHandler();
        Resources["LinearValueConverter"] = CreateLinearValueConverter();
        Resources["NullBlocker"] = CreateNullBlocker();
        Resources["PreserveNonNullConverter"] = CreatePreserveNonNullConverter();

        var root = new DockPanel
        {
            Margin = new Thickness(24, 8, 24, 16)
        };
        // Marks the root as a shared-size scope, so grids inside it can align columns that carry
        // the same SharedSizeGroup names.
        Grid.SetIsSharedSizeScope(root, true);
        Content = root;

        var actions = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Orientation = Orientation.Horizontal
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        var progress = new ProgressBar
        {
            Width = 200,
            Height = 8,
            Margin = new Thickness(8),
            Maximum = 100,
            Minimum = 0
        };
        // With the range fixed to 0–100, Progress is read as a percentage; a value of 50 fills
        // half the 200-pixel bar.
        progress.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        actions.Children.Add(progress);

        var printButton = new Button();
        printButton.Classes.Add("accent");
        printButton.Bind(Button.CommandProperty, new Binding("PrintCommand"));
        printButton.Content = CreateButtonContent("mdi-printer", "Print");
        actions.Children.Add(printButton);

        var saveButton = new Button();
        saveButton.Bind(Button.CommandProperty, new Binding("SaveSettingsCommand"));
        saveButton.Content = CreateButtonContent("mdi-content-save", "SaveSettingsToFiles");
        actions.Children.Add(saveButton);

        var filesCard = new Card
        {
            Name = "FilesCard",
            MinWidth = 200,
            Padding = new Thickness(16),
            InsideClipping = true
        };
        nameScope.Register("FilesCard", filesCard);
        // Translation may yield either a binding or a plain value, and ApplyMarkupValue handles
        // both cases.
        ApplyMarkupValue(filesCard, Card.TitleProperty, new Translation("Files").ProvideValue(null!));
        filesCard.Bind(Card.CommandProperty, new Binding("AddFilesCommand"));
        DockPanel.SetDock(filesCard, Dock.Left);
        root.Children.Add(filesCard);

        var filesPanel = new Panel();
        filesCard.Content = filesPanel;

        var filesList = new TableListBox();
        filesList.Classes.Add("stripe");
        // The list is its own shared-size scope, so the header's column groups A–W are matched
        // against grids inside this list.
        Grid.SetIsSharedSizeScope(filesList, true);
        filesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files.Items"));
        // Both scrollbars are turned off on the list itself.
        ScrollViewer.SetHorizontalScrollBarVisibility(filesList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(filesList, ScrollBarVisibility.Disabled);
        // The selection is stored on the Files object, next to its Items collection.
        // RemoveSelectedCommand is bound separately below.
        filesList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Files.SelectedItem"));
        filesList.HeaderContent = CreateFilesHeader(nameScope);
        filesList.PlaceholderContent = new AddFiles
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var dropBehavior = new ContextDropBehavior();
        // An empty-path binding anchored to filesList gives the behavior the list's DataContext as
        // its context. The drop handler then comes from the resource stored at the start of
        // BuildLayout.
        dropBehavior.Bind(ContextDropBehaviorBase.ContextProperty, new Binding(), filesList);
        dropBehavior.SetValue(ContextDropBehavior.HandlerProperty, Resources["FilesDropHandler"]);
        Interaction.GetBehaviors(filesList).Add(dropBehavior);

        // Delete and Back both trigger RemoveSelectedCommand. Each binding is anchored to
        // filesList because a KeyBinding is not in the visual tree and has no DataContext of its
        // own.
        filesList.KeyBindings.Add(CreateRemoveKeyBinding("Delete", filesList));
        filesList.KeyBindings.Add(CreateRemoveKeyBinding("Back", filesList));
        // The template ignores its arguments and builds a fresh row control for each item. Each
        // row then takes its item as DataContext from the list.
        filesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateFileItem());
        filesPanel.Children.Add(filesList);

        var loadingOverlay = new LoadingOverlay();
        // The ^ operator unwraps the IsExecuting observable, so the overlay is visible only while
        // PrintCommand runs. As the later child of the same Panel, it draws over the list.
        loadingOverlay.Bind(Visual.IsVisibleProperty, new Binding("PrintCommand.IsExecuting^"));
        loadingOverlay.Bind(LoadingOverlay.TextProperty, new Binding("LoadingText"));
        filesPanel.Children.Add(loadingOverlay);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Grid CreateFilesHeader(NameScope nameScope)
    {
        // One star row and 23 columns. Even indices hold header content and odd indices are
        // 1-pixel splitter columns. Each column's width is shared with same-named groups in the
        // list's rows.
        var header = new Grid
        {
            RowDefinitions = new RowDefinitions("*")
        };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "A" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "B" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80)) { SharedSizeGroup = "C" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "D" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(50)) { SharedSizeGroup = "E" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "F" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80)) { SharedSizeGroup = "G" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "H" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(120)) { SharedSizeGroup = "I" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "J" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(160)) { SharedSizeGroup = "K" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "L" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80)) { SharedSizeGroup = "M" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "N" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(90)) { SharedSizeGroup = "O" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "P" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(90)) { SharedSizeGroup = "Q" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "R" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(90)) { SharedSizeGroup = "S" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "T" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(90)) { SharedSizeGroup = "U" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)) { SharedSizeGroup = "V" });
        // Column 22, group W, gets no header element here but still reserves 32 pixels.
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(32)) { SharedSizeGroup = "W" });

        var selectAllCell = AddHeaderCell(header, new StackPanel { Orientation = Orientation.Horizontal }, 0);
        var selectAll = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Bottom
        };
        selectAll.Classes.Add("topLabel");
        selectAll.Bind(Button.CommandProperty, new Binding("SelectAllCommand"));
        // The command parameter is bound to the box's own IsChecked, so the command receives the
        // state the click just toggled to.
        selectAll.Bind(Button.CommandParameterProperty, new Binding("IsChecked") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
        // IsChecked also follows Files.AllSelected, so the box reflects the selection when it
        // changes elsewhere.
        selectAll.Bind(ToggleButton.IsCheckedProperty, new Binding("Files.AllSelected"));
        selectAllCell.Children.Add(selectAll);
        var selectAllLabel = new TextBlock();
        selectAllLabel.Classes.Add("topLabel");
        ApplyMarkupValue(selectAllLabel, TextBlock.TextProperty, new Translation("SelectAll").ProvideValue(null!));
        selectAllCell.Children.Add(selectAllLabel);

        AddSplitter(header, 1);

        var copiesCell = AddHeaderCell(header, new StackPanel(), 2);
        copiesCell.Children.Add(CreateHeaderLabel("Copies"));
        // The numeric is named SetAllCopies and is bound to CopiesForAll.
        copiesCell.Children.Add(CreateSetAllNumeric(nameScope, "SetAllCopies", "CopiesForAll"));

        AddSplitter(header, 3);

        var totalPagesCell = AddHeaderCell(header, new Panel(), 4);
        totalPagesCell.Children.Add(CreateHeaderLabel("TotalPages"));

        AddSplitter(header, 5);

        var pagesToPrintCell = AddHeaderCell(header, new Panel(), 6);
        pagesToPrintCell.Children.Add(CreateHeaderLabel("PagesToPrint"));

        AddSplitter(header, 7);

        var pageSizeCell = AddHeaderCell(header, new Panel(), 8);
        var pageSizes = new ComboBox
        {
            VerticalAlignment = VerticalAlignment.Bottom
        };
        pageSizes.Classes.Add("topLabel");
        pageSizes.Bind(ItemsControl.ItemsSourceProperty, new Binding("PageSizes"));
        ApplyMarkupValue(pageSizes, ComboBox.PlaceholderTextProperty, new Translation("PageSize").ProvideValue(null!));
        // Choosing an item writes the item object itself to PageSizeForAll.
        pageSizes.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("PageSizeForAll"));
        pageSizes.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreatePageSizeItem());
        pageSizeCell.Children.Add(pageSizes);

        AddSplitter(header, 9);

        var printTypeCell = AddHeaderCell(header, new Panel(), 10);
        var printTypes = new ComboBox
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            DisplayMemberBinding = new Binding("Name"),
            SelectedValueBinding = new Binding("Value")
        };
        printTypes.Classes.Add("topLabel");
        ApplyMarkupValue(printTypes, ItemsControl.ItemsSourceProperty, new EnumTranslations(typeof(PrintType)).ProvideValue(null!));
        ApplyMarkupValue(printTypes, ComboBox.PlaceholderTextProperty, new Translation("PrintingType").ProvideValue(null!));
        printTypes.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("PrintTypeForAll"));
        printTypeCell.Children.Add(printTypes);

        AddSplitter(header, 11);

        var foldoutCell = AddHeaderCell(header, new Panel(), 12);
        foldoutCell.Children.Add(CreateHeaderLabel("FoldoutPages"));

        AddSplitter(header, 13);

        var deskNumberCell = AddHeaderCell(header, new StackPanel { Orientation = Orientation.Vertical }, 14);
        deskNumberCell.Children.Add(CreateHeaderLabel("DeskNumber"));
        var deskNumbers = new CheckBox
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        deskNumbers.Classes.Add("topLabel");
        deskNumbers.Bind(Button.CommandProperty, new Binding("ToggleDeskNumbersCommand"));
        // Works like the select-all box: ToggleDeskNumbersCommand gets the new checked state,
        // while IsChecked tracks DeskNumbersForAll.
        deskNumbers.Bind(Button.CommandParameterProperty, new Binding("IsChecked") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
        deskNumbers.Bind(ToggleButton.IsCheckedProperty, new Binding("DeskNumbersForAll"));
        deskNumberCell.Children.Add(deskNumbers);

        AddSplitter(header, 15);

        var firstDeskNumberCell = AddHeaderCell(header, new StackPanel(), 16);
        firstDeskNumberCell.Children.Add(CreateHeaderLabel("StartDeskNumberFrom"));
        firstDeskNumberCell.Children.Add(CreateSetAllNumeric(nameScope, "SetAllFirstDeskNumbers", "FirstDeskNumberForAll"));

        AddSplitter(header, 17);

        var lastDeskNumberCell = AddHeaderCell(header, new StackPanel(), 18);
        lastDeskNumberCell.Children.Add(CreateHeaderLabel("DeskNumberTotal"));
        lastDeskNumberCell.Children.Add(CreateSetAllNumeric(nameScope, "SetAllLastDeskNumbers", "LastDeskNumberForAll"));

        AddSplitter(header, 19);

        var prefixCell = AddHeaderCell(header, new Panel(), 20);
        prefixCell.Children.Add(CreateHeaderLabel("DeskNumberPrefix"));

        AddSplitter(header, 21);

        return header;
    }

    /// <summary>
    /// Builds an 18-point icon followed by a translated label with a 4-pixel gap. The icon string
    /// is a key for the icon library.
    /// </summary>
    private static StackPanel CreateButtonContent(string icon, string translationKey)
    {
        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal
        };
        content.Children.Add(new Icon { FontSize = 18, Value = icon });
        var label = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 0)
        };
        ApplyMarkupValue(label, TextBlock.TextProperty, new Translation(translationKey).ProvideValue(null!));
        content.Children.Add(label);
        return content;
    }

    /// <summary>
    /// Places the panel in the given column, bottom-aligns it and adds it to the header. It returns
    /// the same panel typed as T so callers can add children to it.
    /// </summary>
    private static T AddHeaderCell<T>(Grid header, T cell, int column) where T : Panel
    {
        Grid.SetColumn(cell, column);
        cell.VerticalAlignment = VerticalAlignment.Bottom;
        cell.Classes.Add("topLabel");
        header.Children.Add(cell);
        return cell;
    }

    /// <summary>
    /// Puts a GridSplitter in one of the 1-pixel odd columns between content columns.
    /// </summary>
    private static void AddSplitter(Grid header, int column)
    {
        var splitter = new GridSplitter();
        Grid.SetColumn(splitter, column);
        splitter.Classes.Add("list");
        header.Children.Add(splitter);
    }

    private static TextBlock CreateHeaderLabel(string translationKey)
    {
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            TextWrapping = TextWrapping.Wrap
        };
        label.Classes.Add("topLabel");
        ApplyMarkupValue(label, TextBlock.TextProperty, new Translation(translationKey).ProvideValue(null!));
        return label;
    }

    /// <summary>
    /// Used for the three set-all fields. Each is registered under its name in the shared scope,
    /// steps by 1, stops at 0 from below and has no Maximum set here.
    /// </summary>
    private NumericUpDown CreateSetAllNumeric(NameScope nameScope, string name, string valuePath)
    {
        var numeric = new NumericUpDown
        {
            Name = name,
            VerticalAlignment = VerticalAlignment.Bottom,
            Increment = 1,
            Minimum = 0
        };
        nameScope.Register(name, numeric);
        numeric.Classes.Add("topLabel");
        // With Direct and Bubble routing, the GotFocus and LostFocus handlers also fire when focus
        // lands on the inner editor, not just on the control itself.
        numeric.AddHandler(GotFocusEvent, ListBoxField_GotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        numeric.AddHandler(LostFocusEvent, ListBoxField_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        numeric.Bind(NumericUpDown.ValueProperty, new Binding(valuePath)
        {
            Converter = Resources["NullBlocker"] as IValueConverter
        });
        return numeric;
    }

    private static KeyBinding CreateRemoveKeyBinding(string gesture, Control owner)
    {
        var keyBinding = new KeyBinding
        {
            Gesture = KeyGesture.Parse(gesture)
        };
        keyBinding.Bind(KeyBinding.CommandProperty, new Binding("RemoveSelectedCommand"), owner);
        return keyBinding;
    }

    /// <summary>
    /// Markup-extension results can be a binding or a ready value. A binding is attached with Bind,
    /// and anything else, including null, is assigned directly with SetValue.
    /// </summary>
    private static void ApplyMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
