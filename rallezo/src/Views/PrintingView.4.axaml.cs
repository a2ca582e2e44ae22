/*
 * Builds in code the control tree for one row of the print-job file list. Each row is a Grid whose
 * columns join shared size groups so that rows line up. It holds the selection checkbox, the
 * protected-file lock, the trimmed name and folder, and editors for copies, pages, page size,
 * print type, foldouts and copy numbering, plus a remove button. Most editors bind to properties
 * of the row's own DataContext, while the page-size choices and the remove command reach up to the
 * view's DataContext. Small helpers create cells, attach focus handlers, look up converters and
 * themes in resources, and apply translated text either as a binding or as a fixed value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;

namespace rallezo.Views
{
    public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
    {
        /// <summary>
        /// One shared size group per column, in column order; every row uses the same names, so
        /// within a shared-size scope a column takes one width across all rows. Column 0 and the
        /// even indices 2 to 18 receive content below.
        /// </summary>
        private static readonly string[] FileItemColumnGroups =
        {
            "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N",
            "Numbered", "NumberedSplitter", "O", "P", "Q"
        };

        /// <summary>
        /// Returns a new row on every call with nothing cached, so each list item gets its own
        /// controls, name scope and flyout.
        /// </summary>
        private Control BuildFileItem()
        {
            var grid = new Grid { ClipToBounds = true };
            // Each row gets its own name scope, so the names registered below can repeat in every
            // row without clashing.
            var nameScope = new NameScope();
            NameScope.SetNameScope(grid, nameScope);

            foreach (var group in FileItemColumnGroups)
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group });

            // Selection and file name
            var selectionPanel = new DockPanel();
            Grid.SetColumn(selectionPanel, 0);
            selectionPanel.Classes.Add("list");
            grid.Children.Add(selectionPanel);

            var selectedBox = new CheckBox();
            selectedBox.Classes.Add("list");
            selectedBox.Classes.Add("tick");
            DockPanel.SetDock(selectedBox, Dock.Left);
            // Bindings without a Source resolve against the row's DataContext, which is the file
            // item the row displays.
            selectedBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            selectionPanel.Children.Add(selectedBox);

            var namePanel = new StackPanel();
            Grid.SetColumn(namePanel, 1);
            selectionPanel.Children.Add(namePanel);

            var titlePanel = new DockPanel();
            namePanel.Children.Add(titlePanel);

            var lockIcon = new Icon
            {
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Value = "mdi-lock"
            };
            DockPanel.SetDock(lockIcon, Dock.Left);
            // The lock icon is shown only while the item's IsProtected is true.
            lockIcon.Bind(Visual.IsVisibleProperty, new Binding("IsProtected"));
            SetTranslation(lockIcon, ToolTip.TipProperty, "ProtectedFileTip");
            titlePanel.Children.Add(lockIcon);

            var fileNameText = new MiddleTrimmedTextBlock();
            fileNameText.Classes.Add("list");
            fileNameText.Bind(MiddleTrimmedTextBlock.FullTextProperty, new Binding("FileName"));
            titlePanel.Children.Add(fileNameText);

            var folderText = new MiddleTrimmedTextBlock { VerticalAlignment = VerticalAlignment.Center };
            folderText.Classes.Add("caption");
            // Bound to the theme resource as an observable, so the brush follows later changes to
            // that resource.
            folderText.Bind(TextBlock.ForegroundProperty, folderText.GetResourceObservable("TextFillColorSecondaryBrush"));
            folderText.Bind(MiddleTrimmedTextBlock.FullTextProperty, new Binding("Folder"));
            folderText.KeepFromEnd = 0;
            namePanel.Children.Add(folderText);

            // Copies
            var copiesCell = AddCell(grid, 2);
            // Minimum 0 keeps the spinner from going negative; the NullBlocker converter sits
            // between the box and Copies.
            var copiesBox = new NumericUpDown { Increment = 1, Minimum = 0 };
            copiesBox.Classes.Add("list");
            AddFocusHandlers(copiesBox);
            copiesBox.Bind(NumericUpDown.ValueProperty, new Binding("Copies") { Converter = FindConverter("NullBlocker") });
            copiesCell.Children.Add(copiesBox);

            // Page count
            var pageCountCell = AddCell(grid, 4);
            var pageCountText = new TextBlock();
            pageCountText.Classes.Add("list");
            pageCountText.Bind(TextBlock.TextProperty, new Binding("PageCount"));
            pageCountCell.Children.Add(pageCountText);

            // Pages to print
            var pagesCell = AddCell(grid, 6);
            var pagesBox = new TextBox();
            pagesBox.Classes.Add("list");
            AddFocusHandlers(pagesBox);
            SetTranslation(pagesBox, TextBox.PlaceholderTextProperty, "Pages");
            pagesBox.Bind(TextBox.TextProperty, new Binding("Pages"));
            ToolTip.SetTip(pagesBox, CreateTooltipText("PagesToPrintTooltip"));
            pagesCell.Children.Add(pagesBox);

            // Page size
            var pageSizeCell = AddCell(grid, 8);
            var pageSizeBox = new ComboBox();
            pageSizeBox.Classes.Add("list");
            AddFocusHandlers(pageSizeBox);
            // Source = this starts the path at the view, so the choices come from the view's
            // DataContext.PageSizes, while the selection below stays on the row item.
            pageSizeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.PageSizes") { Source = this });
            SetTranslation(pageSizeBox, ComboBox.PlaceholderTextProperty, "PageSize");
            pageSizeBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("PageSize") { Converter = FindConverter("PreserveNonNullConverter") });
            pageSizeBox.ItemTemplate = CreatePageSizeItemTemplate();
            pageSizeCell.Children.Add(pageSizeBox);

            // Print type
            var printTypeCell = AddCell(grid, 10);
            var printTypeBox = new ComboBox();
            printTypeBox.Classes.Add("list");
            printTypeBox.DisplayMemberBinding = new Binding("Text");
            AddFocusHandlers(printTypeBox);
            // The EnumTranslations items expose Text and Value. DisplayMemberBinding shows Text,
            // and SelectedValueBinding maps the chosen item's Value onto PrintType.
            SetMarkupValue(printTypeBox, ItemsControl.ItemsSourceProperty, new EnumTranslations(typeof(PrintType)).ProvideValue(null!));
            SetTranslation(printTypeBox, ComboBox.PlaceholderTextProperty, "PrintingType");
            printTypeBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("PrintType"));
            printTypeBox.SelectedValueBinding = new Binding("Value");
            printTypeCell.Children.Add(printTypeBox);

            // Foldouts
            var foldoutsCell = AddCell(grid, 12);
            var foldoutsBox = new TextBox();
            foldoutsBox.Classes.Add("list");
            AddFocusHandlers(foldoutsBox);
            // The ^ operator binds to the latest value of the observable or task in
            // CanHaveFoldouts, so the field is enabled only while that value is true.
            foldoutsBox.Bind(InputElement.IsEnabledProperty, new Binding("CanHaveFoldouts^"));
            SetTranslation(foldoutsBox, TextBox.PlaceholderTextProperty, "Foldouts");
            foldoutsBox.Bind(TextBox.TextProperty, new Binding("Foldouts"));
            ToolTip.SetTip(foldoutsBox, CreateTooltipText("FoldoutPagesTooltip"));
            foldoutsCell.Children.Add(foldoutsBox);

            // Number each copy
            var numberedCell = AddCell(grid, 14);
            var numberedBox = new CheckBox
            {
                Name = "Numbered",
                MinWidth = 0,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Explicit registration places the checkbox in this row's name scope under Numbered.
            nameScope.Register("Numbered", numberedBox);
            SetTranslation(numberedBox, AutomationProperties.NameProperty, "NumberEachCopy");
            numberedBox.Classes.Add("list");
            numberedBox.Bind(ToggleButton.IsCheckedProperty, new Binding("NumberEachCopy"));
            numberedCell.Children.Add(numberedBox);

            // Copy numbers
            var copyNumbersCell = AddCell(grid, 16);
            var copyNumbersButton = new Button { Name = "CopyNumbersButton" };
            nameScope.Register("CopyNumbersButton", copyNumbersButton);
            SetTranslation(copyNumbersButton, AutomationProperties.NameProperty, "CopyNumbers");
            copyNumbersButton.Classes.Add("dropDownField");
            copyNumbersButton.Theme = FindTheme("DropDownFieldButton");
            // Copy numbers can only be opened for editing while NumberEachCopy is on.
            copyNumbersButton.Bind(InputElement.IsEnabledProperty, new Binding("NumberEachCopy"));

            // Opens below the button, aligned to its right edge, and may slide on both axes to
            // stay within the available area.
            var copyNumbersFlyout = new Flyout
            {
                PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.SlideY,
                Placement = PlacementMode.BottomEdgeAlignedRight
            };
            // Every row's flyout is wired to the same pair of handlers on this view.
            copyNumbersFlyout.Closed += OnCopyNumbersClosed;
            copyNumbersFlyout.FlyoutPresenterClasses.Add("copyNumbersFlyout");
            copyNumbersFlyout.Opening += OnCopyNumbersOpening;
            copyNumbersButton.Flyout = copyNumbersFlyout;

            // A long copy-number list is cut with a trailing ellipsis inside the button.
            var copyNumbersText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            copyNumbersText.Classes.Add("list");
            copyNumbersText.Bind(TextBlock.TextProperty, new Binding("CopyNumbers"));
            copyNumbersButton.Content = copyNumbersText;
            copyNumbersCell.Children.Add(copyNumbersButton);

            // Remove file
            var removeCell = AddCell(grid, 18);
            var removeButton = new Button { Padding = new Thickness(4) };
            removeButton.Classes.Add("list");
            // The command is looked up on the DataContext of the nearest UserControl ancestor,
            // while the parameter is the enclosing ListBoxItem's DataContext, the file item to
            // remove. For the button to work, the row must sit inside a ListBoxItem within a
            // UserControl.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveFileCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
            });
            removeButton.Theme = FindTheme("TransparentButton");
            SetTranslation(removeButton, ToolTip.TipProperty, "RemoveThisFile");
            removeButton.Content = new Icon
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                Value = "mdi-delete"
            };
            removeCell.Children.Add(removeButton);

            return grid;
        }

        /// <summary>
        /// Wraps one grid column in a Panel with the list class and returns it; callers add their
        /// editor to that panel.
        /// </summary>
        private static Panel AddCell(Grid grid, int column)
        {
            var cell = new Panel();
            Grid.SetColumn(cell, column);
            cell.Classes.Add("list");
            grid.Children.Add(cell);
            return cell;
        }

        private void AddFocusHandlers(Control field)
        {
            // Direct plus Bubble lets the handlers see focus moving into inner parts of a
            // composite control, such as the text box inside a NumericUpDown, and not only the
            // control itself.
            field.AddHandler(InputElement.GotFocusEvent, ListBoxField_GotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            field.AddHandler(InputElement.LostFocusEvent, ListBoxField_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        private static TextBlock CreateTooltipText(string key)
        {
            // A fixed width of 200 with wrapping keeps long translated tips in a narrow column.
            var text = new TextBlock { Width = 200, TextWrapping = TextWrapping.Wrap };
            SetTranslation(text, TextBlock.TextProperty, key);
            return text;
        }

        /// <summary>
        /// Searches from this view upward. A missing key, or a resource of another type, yields
        /// null, which leaves the binding with no converter.
        /// </summary>
        private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

        /// <summary>
        /// A null result leaves the button on its default theme.
        /// </summary>
        private ControlTheme? FindTheme(string key) => this.FindResource(key) as ControlTheme;

        /// <summary>
        /// ProvideValue is called with no service provider, so the Translation extension has to
        /// work without one.
        /// </summary>
        private static void SetTranslation(AvaloniaObject target, AvaloniaProperty property, string key) =>
            SetMarkupValue(target, property, new Translation(key).ProvideValue(null!));

        /// <summary>
        /// A returned binding is attached so the value keeps updating; any other value is set once.
        /// </summary>
        private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
