/*
 * Lets the user edit a section's default print options in a list where each section is a row of
 * controls bound to that section's data. BuildSectionRow builds one row in code: a header with an
 * expand toggle, the name, a summary and a warning icon, then cells for copies, page size, print
 * type, the numbering switch and a drop-down button whose flyout edits the numbering details. Row
 * controls bind to the row's data context, except the page size list, which comes from the view's
 * own data context. The event handlers stop the copies box from staying empty, and they refresh
 * the numbering flyout and return focus from it.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;


namespace rallezo.Views.Settings.Printer;

public partial class PrintDefaultSettingsView : ReactiveUserControl<PrintDefaultSettingsViewModel>
{
    public PrintDefaultSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Clearing a NumericUpDown leaves its Value null. When focus leaves, the value is set back to
    /// 0, which matches the Minimum of the copies box, so the bound count does not stay empty after
    /// editing.
    /// </summary>
    private void NumericUpDown_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is NumericUpDown nud)
        {
            if (nud.Value is null)
            {
                nud.Value = 0.0M;
            }
        }
    }

    /// <summary>
    /// Refreshes the numbering view just before the flyout shows, so it reflects the current
    /// settings. The null-conditional call does nothing when CopyNumbersFlyoutView is not set.
    /// </summary>
    private void OnCopyNumbersOpening(object? sender, EventArgs e)
    {
        CopyNumbersFlyoutView?.Refresh();
    }

    /// <summary>
    /// Moves keyboard focus back to SectionCopyNumbers once the flyout closes, so keyboard
    /// navigation continues from that field.
    /// </summary>
    private void OnCopyNumbersClosed(object? sender, EventArgs e)
    {
        SectionCopyNumbers.Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// serviceProvider is passed on to each markup extension's ProvideValue, so translations are
    /// resolved for controls created in code.
    /// </summary>
    private Control BuildSectionRow(IServiceProvider serviceProvider)
    {
        // Each row gets its own name scope, so the names registered below can repeat in every row
        // without clashing.
        var nameScope = new NameScope();

        var row = new Border { Padding = new Thickness(4, 3, 4, 3) };
        NameScope.SetNameScope(row, nameScope);
        row.Classes.Add("row");
        row.BindClass("striped", new Binding("IsStriped"), null);

        var grid = new Grid();
        // The twelve columns in shared size groups A to L make rows line up with each other inside
        // a shared size scope. Content goes only in even columns 0 to 10, and the odd columns stay
        // empty between the cells.
        foreach (var group in new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group });
        }
        row.Child = grid;

        // Section header: expander, name, summary and problem mark
        var header = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        Grid.SetColumn(header, 0);
        grid.Children.Add(header);

        var expandButton = new Button { Width = 24, Height = 24, Padding = new Thickness(0) };
        expandButton.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
        expandButton.Theme = (ControlTheme?)this.FindResource("TransparentButton");
        SetOrBind(expandButton, ToolTip.TipProperty, new Translation("PartOverridesTooltip").ProvideValue(serviceProvider));
        var collapsedMark = new TextBlock { Text = "▸" };
        // The "!" prefix negates the binding, so exactly one of the two arrows is visible for any
        // IsExpanded value.
        collapsedMark.Bind(IsVisibleProperty, new Binding("!IsExpanded"));
        var expandedMark = new TextBlock { Text = "▾" };
        expandedMark.Bind(IsVisibleProperty, new Binding("IsExpanded"));
        expandButton.Content = new Panel { Children = { collapsedMark, expandedMark } };
        header.Children.Add(expandButton);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("list");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(title);

        var summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 };
        summary.Classes.Add("list");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.Bind(ToolTip.TipProperty, new Binding("SummaryTooltip"));
        header.Children.Add(summary);

        var problemsMark = new Icon
        {
            Name = "OverrideProblemsMark",
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            Value = "mdi-alert-circle",
        };
        nameScope.Register("OverrideProblemsMark", problemsMark);
        // Taking the brush as a resource observable keeps the icon colour in step with resource or
        // theme changes, instead of fixing it once.
        problemsMark.Bind(TemplatedControl.ForegroundProperty, problemsMark.GetResourceObservable("SystemFillColorCriticalBrush"));
        problemsMark.Bind(IsVisibleProperty, new Binding("HasOverrideProblems"));
        SetOrBind(problemsMark, ToolTip.TipProperty, new Translation("PartOverrideProblemsInSection").ProvideValue(serviceProvider));
        header.Children.Add(problemsMark);

        // Copies
        var copiesCell = new Panel();
        Grid.SetColumn(copiesCell, 2);
        copiesCell.Classes.Add("list");
        var copies = new NumericUpDown { Increment = 1, Minimum = 0 };
        copies.Classes.Add("nud");
        copies.Classes.Add("list");
        // Works with Minimum 0: after the box is cleared, leaving focus restores 0 rather than an
        // empty value.
        copies.LostFocus += NumericUpDown_LostFocus;
        copies.Bind(NumericUpDown.ValueProperty, new Binding("Settings.Copies")
        {
            Converter = (IValueConverter?)this.FindResource("NullBlocker"),
        });
        copiesCell.Children.Add(copies);
        grid.Children.Add(copiesCell);

        // Page size
        var pageSizeCell = new Panel();
        Grid.SetColumn(pageSizeCell, 4);
        pageSizeCell.Classes.Add("list");
        var pageSize = new ComboBox();
        pageSize.Classes.Add("list");
        pageSize.Classes.Add("Fill");
        // Source is the view, so this path resolves against the view's DataContext rather than the
        // row's. The row's data context only carries the section.
        pageSize.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.PageSizes") { Source = this });
        SetOrBind(pageSize, ComboBox.PlaceholderTextProperty, new Translation("PageSize").ProvideValue(serviceProvider));
        pageSize.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Settings.PageSize")
        {
            Converter = (IValueConverter?)this.FindResource("PreserveNonNullConverter"),
        });
        pageSizeCell.Children.Add(pageSize);
        grid.Children.Add(pageSizeCell);

        // Print type
        var printTypeCell = new Panel();
        Grid.SetColumn(printTypeCell, 6);
        printTypeCell.Classes.Add("list");
        // DisplayName is what the list shows, but SelectedValueBinding selects Value, so
        // Settings.PrintType gets the Value of the chosen item rather than the item itself.
        var printType = new ComboBox
        {
            DisplayMemberBinding = new Binding("DisplayName"),
            SelectedValueBinding = new Binding("Value"),
        };
        printType.Classes.Add("list");
        // EnumTranslations over PrintType supplies the items. SetOrBind accepts either a binding
        // or a ready value.
        SetOrBind(printType, ItemsControl.ItemsSourceProperty, new EnumTranslations(typeof(PrintType)).ProvideValue(serviceProvider));
        SetOrBind(printType, ComboBox.PlaceholderTextProperty, new Translation("PrintingType").ProvideValue(serviceProvider));
        printType.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Settings.PrintType"));
        printTypeCell.Children.Add(printType);
        grid.Children.Add(printTypeCell);

        // Copy numbering switch
        var copyNumbersCell = new Panel();
        Grid.SetColumn(copyNumbersCell, 8);
        copyNumbersCell.Classes.Add("list");
        var copyNumbers = new CheckBox();
        copyNumbers.Classes.Add("list");
        copyNumbers.Bind(ToggleButton.IsCheckedProperty, new Binding("Settings.PrintCopyNumbers"));
        copyNumbersCell.Children.Add(copyNumbers);
        grid.Children.Add(copyNumbersCell);

        // Copy numbering details
        var copyNumbersFieldCell = new Panel();
        Grid.SetColumn(copyNumbersFieldCell, 10);
        copyNumbersFieldCell.Classes.Add("list");
        var copyNumbersButton = new Button { Name = "SectionCopyNumbers" };
        nameScope.Register("SectionCopyNumbers", copyNumbersButton);
        SetOrBind(copyNumbersButton, AutomationProperties.NameProperty, new Translation("CopyNumbers").ProvideValue(serviceProvider));
        copyNumbersButton.Classes.Add("dropDownField");
        copyNumbersButton.Theme = (ControlTheme?)this.FindResource("DropDownFieldButton");
        // The details button can be used only while the numbering switch in the previous cell is
        // checked, because both bind to the same PrintCopyNumbers value.
        copyNumbersButton.Bind(IsEnabledProperty, new Binding("Settings.PrintCopyNumbers"));
        // The flyout is aligned to the bottom right and may slide on both axes, so it can shift to
        // stay within the available area.
        var copyNumbersFlyout = new Flyout
        {
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.SlideY,
            Placement = PlacementMode.BottomEdgeAlignedRight,
        };
        copyNumbersFlyout.Closed += OnCopyNumbersClosed;
        copyNumbersFlyout.FlyoutPresenterClasses.Add("copyNumbersFlyout");
        copyNumbersFlyout.Opening += OnCopyNumbersOpening;
        copyNumbersButton.Flyout = copyNumbersFlyout;
        // Character ellipsis trims long numbering text so that it fits the cell.
        var copyNumbersText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        copyNumbersText.Classes.Add("list");
        copyNumbersText.Bind(TextBlock.TextProperty, new Binding("CopyNumbersText"));
        copyNumbersButton.Content = copyNumbersText;
        copyNumbersFieldCell.Children.Add(copyNumbersButton);
        grid.Children.Add(copyNumbersFieldCell);

        return row;
    }

    /// <summary>
    /// A markup extension's ProvideValue may return either a binding or a plain value. A binding is
    /// attached so that it stays live, and anything else, including null, is set once as a fixed
    /// value.
    /// </summary>
    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
