/*
 * Builds the controls for one print-configuration card and its advanced-options flyout in code,
 * wiring them through bindings instead of fixed values. Plain-path bindings resolve against
 * whatever DataContext the card inherits, while the printer list and every command reach the
 * enclosing UserControl's DataContext through AncestorBinding. Localized text comes from running
 * the Translation, EnumValueTranslation and EnumTranslations markup extensions by hand with a
 * ValueTarget provider. SetMarkupValue then either binds or sets the result. BuildEnumSelector,
 * BuildLabel and BuildHelp supply the repeated label-plus-combo and help-icon pieces used by both
 * the card and the flyout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;
using AvaloniaToolTip = Avalonia.Controls.ToolTip;
using HelpToolTip = rallezo.Controls.ToolTip;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
    /// <summary>
    /// Returns a 246-wide Border with the configCard class over a five-row grid: header in row 0,
    /// printer picker in row 1, scale mode in row 2, action buttons in row 4, and row 3 given no
    /// child. Each call builds a fresh tree, including its own flyout content.
    /// </summary>
    private Control BuildPrintConfigurationCard()
    {
        var card = new Border { Width = 246 };
        card.Classes.Add("configCard");

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 4
        };
        card.Child = grid;

        // Header with validity state and configuration type
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var validIcon = new Icon
        {
            FontSize = 18,
            Foreground = new ImmutableSolidColorBrush(0xFF008000)
        };
        header.Children.Add(validIcon);
        // The valid and invalid icons share the header, and their visibility is bound to IsValid
        // and its negation (the leading "!" inverts the value), so at most one of them shows for a
        // given state.
        validIcon.Bind(Visual.IsVisibleProperty, new Binding("IsValid"));
        Translate(validIcon, AvaloniaToolTip.TipProperty, "PrintConfigurationValidIconToolTip");
        validIcon.Value = "mdi-check-circle";

        var invalidIcon = new Icon { FontSize = 18 };
        header.Children.Add(invalidIcon);
        invalidIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("StatusBrush"));
        invalidIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsValid"));
        Translate(invalidIcon, AvaloniaToolTip.TipProperty, "PrintConfigurationInvalidIconToolTip");
        invalidIcon.Value = "mdi-alert";

        var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        header.Children.Add(title);
        // The extension's result may be a binding or a plain value, so SetMarkupValue decides
        // whether to bind or set the title text.
        SetMarkupValue(title, TextBlock.TextProperty,
            new EnumValueTranslation(new Binding("Type")).ProvideValue(Target(title, TextBlock.TextProperty)));

        // Printer selection
        var printerPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, Spacing = 4 };
        Grid.SetRow(printerPanel, 1);
        grid.Children.Add(printerPanel);
        printerPanel.Children.Add(BuildLabel("Printer"));

        var printerComboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        printerPanel.Children.Add(printerComboBox);
        // The item list comes from the ancestor view model, while the selection below writes to
        // Printer on the card's own DataContext.
        printerComboBox.Bind(ItemsControl.ItemsSourceProperty, AncestorBinding("DataContext.Printers"));
        // The converter is looked up by resource key at build time; if the lookup finds nothing or
        // something that isn't an IValueConverter, the "as" cast leaves the binding without a
        // converter.
        printerComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Printer")
        {
            Converter = this.FindResource("PreserveNonNullConverter") as IValueConverter
        });

        // Scale mode
        var scaleModePanel = BuildEnumSelector("PrintScaleMode", typeof(PrintScaleMode), "ScaleMode");
        Grid.SetRow(scaleModePanel, 2);
        grid.Children.Add(scaleModePanel);

        // Actions
        var actions = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        Grid.SetRow(actions, 4);
        grid.Children.Add(actions);

        var advancedButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        actions.Children.Add(advancedButton);
        // The flyout content is built once here, so its bindings resolve against the same
        // DataContext chain the card has when the flyout opens.
        advancedButton.Flyout = new Flyout { Content = BuildAdvancedOptions() };
        var advancedText = new TextBlock();
        advancedButton.Content = advancedText;
        Translate(advancedText, TextBlock.TextProperty, "Advanced");

        var configureButton = new Button();
        actions.Children.Add(configureButton);
        configureButton.Bind(Button.CommandProperty, AncestorBinding("DataContext.ConfigurePrinterCommand"));
        // A Binding with no path yields the DataContext itself, so the shared ancestor command
        // receives the specific configuration this card shows.
        configureButton.Bind(Button.CommandParameterProperty, new Binding());
        configureButton.Bind(AvaloniaToolTip.TipProperty, new Binding("ConfigureToolTip"));
        var configureIcon = new Icon { FontSize = 16 };
        configureButton.Content = configureIcon;
        configureIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("StatusBrush"));
        configureIcon.Value = "mdi-cog";

        var testPrintButton = new LoadingButton();
        actions.Children.Add(testPrintButton);
        testPrintButton.Bind(Button.CommandProperty, AncestorBinding("DataContext.TestPrintCommand"));
        testPrintButton.Bind(Button.CommandParameterProperty, new Binding());
        // Test printing is offered only while the configuration reports itself valid.
        testPrintButton.Bind(InputElement.IsEnabledProperty, new Binding("IsValid"));
        // Every card under the same UserControl binds to the one shared command's IsExecuting, so
        // all their test buttons show loading together while any test print runs.
        testPrintButton.Bind(LoadingButton.IsLoadingProperty, AncestorBinding("DataContext.TestPrintCommand.IsExecuting"));
        Translate(testPrintButton, AvaloniaToolTip.TipProperty, "PrintTestPrint");
        testPrintButton.Content = new Icon { FontSize = 16, Value = "mdi-printer-eye" };

        var removeButton = new Button();
        actions.Children.Add(removeButton);
        removeButton.Bind(Button.CommandProperty, AncestorBinding("DataContext.RemovePrintConfigurationCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        Translate(removeButton, AvaloniaToolTip.TipProperty, "RemovePrintConfiguration");
        removeButton.Content = new Icon { FontSize = 16, Value = "mdi-delete" };

        return card;
    }

    /// <summary>
    /// Lays out a 300 by 250 grid whose first column holds the selectors and whose 40-wide second
    /// column holds a help icon per row. The last row takes the remaining height.
    /// </summary>
    private Grid BuildAdvancedOptions()
    {
        var grid = new Grid
        {
            Width = 300,
            Height = 250,
            ColumnDefinitions = new ColumnDefinitions("250,40"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*")
        };

        var heading = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
        Grid.SetRow(heading, 0);
        Grid.SetColumn(heading, 0);
        // The heading spans both columns so it sits above the selectors and their help icons.
        Grid.SetColumnSpan(heading, 2);
        heading.Classes.Add("h6");
        Translate(heading, TextBlock.TextProperty, "Advanced");
        grid.Children.Add(heading);

        var printableAreaPanel = BuildEnumSelector("PrintableAreaMode", typeof(PrintableAreaMode), "PrintableAreaMode");
        Grid.SetRow(printableAreaPanel, 1);
        Grid.SetColumn(printableAreaPanel, 0);
        grid.Children.Add(printableAreaPanel);
        grid.Children.Add(BuildHelp(1, "PrintableAreaModeToolTip"));

        var impositionPanel = BuildEnumSelector("ImpositionMode", typeof(ImpositionMode), "ImpositionMode");
        Grid.SetRow(impositionPanel, 2);
        Grid.SetColumn(impositionPanel, 0);
        // The trailing "^" is Avalonia's stream binding operator, so CanChangeImpositionMode is
        // read as an observable or task and the panel's enabled state follows its latest value.
        impositionPanel.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeImpositionMode^"));
        grid.Children.Add(impositionPanel);
        grid.Children.Add(BuildHelp(2, "ImpositionModeToolTip"));

        var compensationPanel = BuildEnumSelector("PrintableAreaCompensationMode", typeof(PrintableAreaCompensationMode), "PrintableAreaCompensationMode");
        Grid.SetRow(compensationPanel, 3);
        Grid.SetColumn(compensationPanel, 0);
        // Same stream binding as above, here gating the compensation selector.
        compensationPanel.Bind(InputElement.IsEnabledProperty, new Binding("CanChangePrintableAreaCompensationMode^"));
        grid.Children.Add(compensationPanel);
        grid.Children.Add(BuildHelp(3, "PrintableAreaCompensationModeToolTip"));

        var shrinkCompensation = new CheckBox { Margin = new Thickness(0, 0, 0, 4) };
        Grid.SetRow(shrinkCompensation, 4);
        Grid.SetColumn(shrinkCompensation, 0);
        // Checked state is two-way with EnableTwoUpShrinkCompensation; availability follows the
        // streamed CanEnableTwoUpShrinkCompensation.
        shrinkCompensation.Bind(ToggleButton.IsCheckedProperty, new Binding("EnableTwoUpShrinkCompensation"));
        shrinkCompensation.Bind(InputElement.IsEnabledProperty, new Binding("CanEnableTwoUpShrinkCompensation^"));
        var shrinkCompensationText = new TextBlock();
        shrinkCompensation.Content = shrinkCompensationText;
        Translate(shrinkCompensationText, TextBlock.TextProperty, "EnableTwoUpShrinkCompensation");
        // Wrapping keeps the long translated label inside the 250-wide column instead of clipping
        // it.
        shrinkCompensationText.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(shrinkCompensation);
        grid.Children.Add(BuildHelp(4, "EnableTwoUpShrinkCompensationToolTip"));

        return grid;
    }

    /// <summary>
    /// Stacks a translated label over a combo box listing the translated members of enumType. Items
    /// display their Translation, and SelectedValueBinding maps the chosen item to its Value. That
    /// value is two-way bound to valuePath, so picking an entry writes the enum member, not the
    /// display item, into the DataContext property.
    /// </summary>
    private StackPanel BuildEnumSelector(string labelKey, Type enumType, string valuePath)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, Spacing = 4 };
        panel.Children.Add(BuildLabel(labelKey));

        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberBinding = new Binding("Translation")
        };
        panel.Children.Add(comboBox);
        SetMarkupValue(comboBox, ItemsControl.ItemsSourceProperty,
            new EnumTranslations(enumType).ProvideValue(Target(comboBox, ItemsControl.ItemsSourceProperty)));
        comboBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding(valuePath));
        comboBox.SelectedValueBinding = new Binding("Value");

        return panel;
    }

    /// <summary>
    /// Label text is bound through Translate, so it follows whatever the Translation extension
    /// provides for the key.
    /// </summary>
    private static TextBlock BuildLabel(string key)
    {
        var label = new TextBlock();
        label.Classes.Add("label");
        Translate(label, TextBlock.TextProperty, key);
        return label;
    }

    /// <summary>
    /// Places a help icon in column 1 of the given row with its message translated from key;
    /// callers pass the same row as the selector it explains.
    /// </summary>
    private static HelpToolTip BuildHelp(int row, string key)
    {
        var help = new HelpToolTip();
        Grid.SetRow(help, row);
        Grid.SetColumn(help, 1);
        DockPanel.SetDock(help, Dock.Right);
        Translate(help, HelpToolTip.MessageProperty, key);
        return help;
    }

    /// <summary>
    /// Searches up the tree for the nearest UserControl ancestor, so paths starting with
    /// DataContext reach that control's view model instead of the card's item.
    /// </summary>
    private static Binding AncestorBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    /// <summary>
    /// Runs the Translation extension for key against this exact object and property, then applies
    /// whatever it returns.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        SetMarkupValue(target, property, new Translation(key).ProvideValue(Target(target, property)));
    }

    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // Markup extensions may return a binding to keep a value live; binding it keeps updates
        // flowing, while any other result, null included, is stored once.
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Wraps the pair in a provider so markup extensions can learn which object and property they
    /// target.
    /// </summary>
    private static IServiceProvider Target(AvaloniaObject target, AvaloniaProperty property) => new ValueTarget(target, property);

    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// Answers with itself for any type it implements, such as IProvideValueTarget or
        /// IServiceProvider, and with null for anything else, so extensions needing other services
        /// receive null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
