/*
 * Builds in code the row template for one section entry: Build makes a seven-column grid and fills
 * columns 0, 2, 4 and 6 with a radio button, text box, check box and delete button.
 * CreateColumnPanel wraps each control in its own panel. Bindings without a source resolve against
 * the row's data context, while the delete button looks outward through its ancestors. The service
 * provider passed to Build must resolve the button theme and the translated tooltip.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Section;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

#nullable enable annotations
#nullable disable warnings

namespace rallezo.Views.Settings.Section {
    public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel> {

        private static class SectionItemTemplate {

            public static object Build(IServiceProvider serviceProvider) {
                var rootLayout = new Grid();
                // Shared size groups A to G let the matching columns of every row line up when the
                // rows sit in a shared-size scope; columns 1, 3 and 5 get no panel.
                foreach (var group in new[] { "A", "B", "C", "D", "E", "F", "G" }) {
                    rootLayout.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = group });
                }

                var defaultPanel = CreateColumnPanel(rootLayout, 0);
                // Every row uses the same group name, so checking one radio button unchecks the
                // others; the one-way binding never writes a click back to IsDefaultLanguage.
                var radioButton = new RadioButton { GroupName = "CurrentCultureDefaultName" };
                radioButton.Classes.Add("list");
                radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefaultLanguage") { Mode = BindingMode.OneWay });
                defaultPanel.Children.Add(radioButton);

                var namePanel = CreateColumnPanel(rootLayout, 2);
                var nameBox = new TextBox();
                nameBox.Classes.Add("list");
                nameBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
                nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
                namePanel.Children.Add(nameBox);

                var activePanel = CreateColumnPanel(rootLayout, 4);
                var activeBox = new CheckBox();
                activeBox.Classes.Add("list");
                activeBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive") { Mode = BindingMode.TwoWay });
                activeBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
                activePanel.Children.Add(activeBox);

                var removePanel = CreateColumnPanel(rootLayout, 6);
                var removeButton = new Button();
                removeButton.Classes.Add("list");
                // The command is read from the data context of the enclosing UserControl, not from
                // the row item.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // The nearest Grid ancestor is rootLayout, whose data context is the row item, so
                // the parameter is that item's Value.
                removeButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.Value") {
                    Mode = BindingMode.OneWay,
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
                });
                removeButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled") { Mode = BindingMode.OneWay });
                // If the resource is not a ControlTheme, the cast yields null and the button keeps
                // its default theme.
                removeButton.Theme = new StaticResourceExtension("TransparentButton").ProvideValue(serviceProvider) as ControlTheme;
                ToolTip.SetTip(removeButton, new Translation("Remove").ProvideValue(serviceProvider));
                removeButton.Content = new Icon { FontSize = 18d, Value = "mdi-delete" };
                removePanel.Children.Add(removeButton);

                return rootLayout;
            }

            /// <summary>
            /// The panel is placed in the grid before it is returned, so callers only add their
            /// control to it.
            /// </summary>
            private static Panel CreateColumnPanel(Grid rootLayout, int column) {
                var panel = new Panel();
                Grid.SetColumn(panel, column);
                panel.Classes.Add("list");
                rootLayout.Children.Add(panel);
                return panel;
            }
        }
    }
}
