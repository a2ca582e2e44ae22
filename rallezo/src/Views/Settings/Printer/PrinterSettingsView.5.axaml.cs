/*
 * Builds in code the control tree for one paper entry. The entry is an expander whose header shows
 * the paper name, edit and remove buttons, a status pill and an add-configuration button. Its body
 * shows either an empty-state caption or the paper's print configurations. Most bindings resolve
 * against the paper item's data context. Commands instead reach up to the enclosing UserControl's
 * DataContext through CreateViewModelBinding. Localized text goes through SetTranslated using the
 * caller's service provider, which is also passed on to the print-type panel and item factories.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Helpers;
using rallezo.Lang;
using rallezo.Views.Main;
using rallezo.ViewModels.Settings.Printer;
namespace rallezo.Views.Settings.Printer
{
    public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
    {
        /// <summary>
        /// Each call returns a new, independent control tree, so it can be called once per paper
        /// item. The serviceProvider is kept by the template lambdas below and used later, whenever
        /// the items control builds its panel or an item.
        /// </summary>
        internal static Control BuildPaperTemplate(IServiceProvider serviceProvider)
        {
            var expander = new Expander
            {
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The expanded state comes from the item's IsExpanded, so it follows the view model
            // rather than being held only by the control.
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));

            var header = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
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

            var title = new TextBlock
            {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            title.Classes.Add("groupHeading");
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            titlePanel.Children.Add(title);

            titlePanel.Children.Add(CreatePaperButton(serviceProvider, "EditPaperCommand", "EditPaper", "mdi-pencil"));
            titlePanel.Children.Add(CreatePaperButton(serviceProvider, "RemovePaperCommand", "RemovePaper", "mdi-delete"));

            var statusPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            Grid.SetColumn(statusPanel, 1);
            DockPanel.SetDock(statusPanel, Dock.Right);
            header.Children.Add(statusPanel);

            var statusPill = new Border();
            statusPill.Classes.Add("configStatusPill");
            // Each class is switched on or off from its own boolean, and styles for
            // "configStatusPill" can use the class to color the pill. Neither class is applied
            // when its property is false.
            statusPill.BindClass("invalid", new Binding("IsInvalid"), null);
            statusPill.BindClass("valid", new Binding("IsValid"), null);
            statusPill.Bind(ToolTip.TipProperty, new Binding("StatusToolTip"));
            var statusText = new TextBlock();
            statusText.Classes.Add("configStatusPill");
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusPill.Child = statusText;
            statusPanel.Children.Add(statusPill);

            var addButton = new Button();
            addButton.Classes.Add("headerIconButton");
            addButton.Bind(Button.CommandProperty, CreateViewModelBinding("AddPrintConfigurationCommand"));
            // An empty path binds the parameter to the whole paper item, unlike edit and remove,
            // which pass its Paper.
            addButton.Bind(Button.CommandParameterProperty, new Binding());
            // The trailing "^" is Avalonia's stream operator: the binding subscribes to the
            // observable or task in CanAddPrintConfiguration and uses its latest value.
            addButton.Bind(InputElement.IsEnabledProperty, new Binding("CanAddPrintConfiguration^"));
            SetTranslated(addButton, ToolTip.TipProperty, "AddPrintConfiguration", serviceProvider);
            var addContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            addContent.Children.Add(new Icon { FontSize = 16, Value = "mdi-plus" });
            addButton.Content = addContent;
            statusPanel.Children.Add(addButton);

            var body = new StackPanel
            {
                Margin = new Thickness(0, 12, 0, 0),
                Spacing = 4
            };
            expander.Content = body;

            var emptyGroup = new Border();
            emptyGroup.Classes.Add("settingsGroup");
            // The "!" prefix negates the value, so this caption is visible only while
            // HasPrintTypes is false.
            emptyGroup.Bind(Visual.IsVisibleProperty, new Binding("!HasPrintTypes"));
            var emptyText = new TextBlock();
            emptyText.Classes.Add("caption");
            SetTranslated(emptyText, TextBlock.TextProperty, "NoConfigurationsForPaper", serviceProvider);
            emptyGroup.Child = emptyText;
            body.Children.Add(emptyGroup);

            var printTypes = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => CreatePrintTypesPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<PrintTypeViewModel>((_, _) => CreatePrintTypeItem(serviceProvider))
            };
            printTypes.Bind(ItemsControl.ItemsSourceProperty, new Binding("PrintTypes"));
            body.Children.Add(printTypes);

            return expander;
        }

        /// <summary>
        /// Used for both edit and remove. The buttons differ only in command name, tooltip key and
        /// icon.
        /// </summary>
        private static Button CreatePaperButton(IServiceProvider serviceProvider, string commandName, string toolTipKey, string icon)
        {
            var button = new Button();
            button.Classes.Add("headerIconButton");
            button.Bind(Button.CommandProperty, CreateViewModelBinding(commandName));
            button.Bind(Button.CommandParameterProperty, new Binding("Paper"));
            // The button is hidden rather than disabled when IsEditable is false.
            button.Bind(Visual.IsVisibleProperty, new Binding("IsEditable"));
            SetTranslated(button, ToolTip.TipProperty, toolTipKey, serviceProvider);
            button.Content = new Icon { FontSize = 16, Value = icon };
            return button;
        }

        private static Binding CreateViewModelBinding(string propertyName)
        {
            // The binding searches up from the target for the nearest UserControl ancestor and
            // reads its DataContext. This lets an item-level button call a command on the page's
            // view model. It produces no value until the control is attached under such an
            // ancestor.
            return new Binding("DataContext." + propertyName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // ProvideValue can return either a binding or a finished value, so both cases are
            // handled. A binding is attached with Bind, and anything else is set once with
            // SetValue.
            var value = new Translation(key).ProvideValue(serviceProvider);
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
}
