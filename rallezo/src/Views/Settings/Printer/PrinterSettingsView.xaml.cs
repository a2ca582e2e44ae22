/*
 * Builds, in code, the control for one paper entry in the printer settings list. The control is an
 * expander whose header shows the paper name, edit and remove icons, a status pill and an add
 * button, and whose body shows either an empty hint or the paper's print types. Most bindings
 * carry no source, so they resolve against the paper item the template is applied to. The header
 * buttons are built by CreateHeaderButton, which instead reaches up to the enclosing UserControl's
 * view model for its command. SetToolTip then attaches a translated tooltip to each button.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
    /// <summary>
    /// Builds a new expander tree on each call. The serviceProvider is passed down so the header
    /// buttons can resolve their translated tooltips.
    /// </summary>
    private static Control CreatePaperItem(IServiceProvider serviceProvider)
    {
        var expander = new Expander
        {
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Ties whether the expander is open to the item's IsExpanded property.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));

        // The Auto column sizes to the title and its icons, and the Star column takes the rest of
        // the width, so the right-aligned action panel sits at the far edge of the header.
        var header = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };
        expander.Header = header;

        var titlePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        Grid.SetColumn(titlePanel, 0);
        header.Children.Add(titlePanel);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 0);
        title.Classes.Add("h6");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        titlePanel.Children.Add(title);

        // Edit and remove both pass the item's Paper as the command parameter, and both are hidden
        // unless the item's CanEdit is true.
        var editButton = CreateHeaderButton(serviceProvider, "EditPaperCommand", new Binding("Paper"), "EditPaper");
        editButton.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        editButton.Content = new Icon { FontSize = 16, Value = "mdi-pencil" };
        titlePanel.Children.Add(editButton);

        var removeButton = CreateHeaderButton(serviceProvider, "RemovePaperCommand", new Binding("Paper"), "RemovePaper");
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        removeButton.Content = new Icon { FontSize = 16, Value = "mdi-delete" };
        titlePanel.Children.Add(removeButton);

        var actionPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        Grid.SetColumn(actionPanel, 1);
        DockPanel.SetDock(actionPanel, Dock.Right);
        header.Children.Add(actionPanel);

        // The pill's background, text colour, text and tooltip all come from the item, so the item
        // decides how its status looks.
        var statusPill = new Border();
        statusPill.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));
        statusPill.Classes.Add("configStatusPill");
        statusPill.Bind(ToolTip.TipProperty, new Binding("StatusToolTip"));
        actionPanel.Children.Add(statusPill);

        var statusText = new TextBlock();
        statusText.Classes.Add("configStatusPill");
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusPill.Child = statusText;

        // An empty Binding passes the paper item itself as the parameter. The trailing ^ makes
        // IsEnabled follow the latest value of CanAddConfiguration, which is an observable or a
        // task.
        var addButton = CreateHeaderButton(serviceProvider, "AddPrintConfigurationCommand", new Binding(), "AddPrintConfiguration");
        addButton.Bind(InputElement.IsEnabledProperty, new Binding("CanAddConfiguration^"));
        var addContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        addContent.Children.Add(new Icon { FontSize = 16, Value = "mdi-plus" });
        addButton.Content = addContent;
        actionPanel.Children.Add(addButton);

        var body = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Spacing = 4
        };
        expander.Content = body;

        var emptyHint = new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        // Bound through a resource observable so the border colour follows changes to that
        // resource, such as a theme switch.
        emptyHint.Bind(Border.BorderBrushProperty, emptyHint.GetResourceObservable("CardStrokeColorDefaultBrush"));
        // The ! negates the value, so the hint shows only while the item has no configurations.
        emptyHint.Bind(Visual.IsVisibleProperty, new Binding("!HasConfigurations"));
        var emptyText = new TextBlock { Text = "No configurations yet for this paper." };
        emptyText.Classes.Add("caption");
        emptyHint.Child = emptyText;
        body.Children.Add(emptyHint);

        // The print types get their panel from CreatePrintTypesPanel, and each entry is built by
        // CreatePrintTypeItem with the same service provider.
        var printTypes = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreatePrintTypesPanel),
            ItemTemplate = new FuncDataTemplate<PrintTypeViewModel>((_, _) => CreatePrintTypeItem(serviceProvider))
        };
        printTypes.Bind(ItemsControl.ItemsSourceProperty, new Binding("PrintTypes"));
        body.Children.Add(printTypes);

        return expander;
    }

    /// <summary>
    /// The command is looked up by name on the DataContext of the nearest ancestor UserControl, not
    /// on the item. For example, "EditPaperCommand" resolves to DataContext.EditPaperCommand on the
    /// settings view's model.
    /// </summary>
    private static Button CreateHeaderButton(IServiceProvider serviceProvider, string commandName, Binding commandParameter, string toolTipKey)
    {
        var button = new Button();
        button.Classes.Add("headerIconButton");
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        button.Bind(Button.CommandParameterProperty, commandParameter);
        // Turns the translation key into a tooltip value, which SetToolTip may receive as either a
        // binding or a plain object.
        SetToolTip(button, new Translation(toolTipKey).ProvideValue(serviceProvider));
        return button;
    }

    private static void SetToolTip(Control control, object? tip)
    {
        // A binding is attached, so the tooltip can change when its source changes. Any other
        // value, including null, is set directly.
        if (tip is IBinding binding)
        {
            control.Bind(ToolTip.TipProperty, binding);
        }
        else
        {
            ToolTip.SetTip(control, tip);
        }
    }
}
