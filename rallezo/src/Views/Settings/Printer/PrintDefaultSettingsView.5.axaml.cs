/*
 * Builds, in code, the name cell, description cell and action-button row for the print default
 * settings list. The name and description cells bind directly to properties of their data context,
 * while the action row reaches commands, visibility flags and striping through the "Parent" path.
 * Every button comes from CreateActionButton, and all translated text goes through SetTranslated,
 * which is why the service provider is passed into each builder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrintDefaultSettingsView : ReactiveUserControl<PrintDefaultSettingsViewModel>
{
    private Control BuildNameCell(IServiceProvider serviceProvider)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    private Control BuildDescriptionCell(IServiceProvider serviceProvider)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Description"));
        return textBlock;
    }

    private Control BuildActionsRow(IServiceProvider serviceProvider)
    {
        var row = new Border();
        row.Classes.Add("row");
        // The "striped" class is present only while Parent.Striped is true, so shading follows
        // that bound value rather than the row's position.
        row.BindClass("striped", new Binding("Parent.Striped"), null);
        row.Padding = new Thickness(4, 0, 4, 0);

        var panel = new StackPanel
        {
            Margin = new Thickness(26, 1, 26, 1),
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        row.Child = panel;

        var addPartOverrideButton = CreateActionButton(serviceProvider, "Parent.AddPartOverrideCommand", "AddPartOverride");
        panel.Children.Add(addPartOverrideButton);

        var addBumperButton = CreateActionButton(serviceProvider, "Parent.AddBumperCommand", "AddBumper");
        // The button is hidden when Parent.CanAddBumper is false; the add-part-override button has
        // no such binding and is always shown.
        addBumperButton.Bind(Visual.IsVisibleProperty, new Binding("Parent.CanAddBumper"));
        // Only the bumper and score buttons get tooltips.
        SetTranslated(addBumperButton, ToolTip.TipProperty, "AddBumperTooltip", serviceProvider);
        panel.Children.Add(addBumperButton);

        var addScoreButton = CreateActionButton(serviceProvider, "Parent.AddScoreCommand", "AddScore");
        addScoreButton.Bind(Visual.IsVisibleProperty, new Binding("Parent.CanAddScore"));
        SetTranslated(addScoreButton, ToolTip.TipProperty, "AddScorePartSettingsTooltip", serviceProvider);
        panel.Children.Add(addScoreButton);

        return row;
    }

    private Button CreateActionButton(IServiceProvider serviceProvider, string commandPath, string contentKey)
    {
        var button = new Button { Padding = new Thickness(6, 3, 6, 3) };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        SetTranslated(button, ContentControl.ContentProperty, contentKey, serviceProvider);
        // The `as` cast yields null when the resource is missing or is not a ControlTheme.
        button.Theme = this.FindResource("TransparentButton") as ControlTheme;
        return button;
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The value returned by Translation is either a binding, attached with Bind so the text
        // follows its source, or a finished value, stored once with SetValue.
        object value = new Translation(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
