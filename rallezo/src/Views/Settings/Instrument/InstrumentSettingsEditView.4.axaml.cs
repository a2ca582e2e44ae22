/*
 * Builds in code the visual tree for one list row: a five-column Grid holding a radio button, a
 * name box and a delete button in columns 0, 2 and 4. Each column joins a shared size group, so
 * rows built this way line up wherever an ancestor enables Grid.IsSharedSizeScope. The radio
 * button and name box bind to the row's own data context. The delete button reaches outward for
 * its command and parameter, and its theme and tooltip are resolved through the service provider
 * given to Build.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrument;

namespace rallezo.Views.Settings.Instrument
{
    public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
    {
        private class ListItemTemplate
        {
            /// <summary>
            /// Sets no DataContext itself, so the unsourced bindings below resolve against whatever
            /// data context the returned Grid inherits or is given.
            /// </summary>
            public static object Build(IServiceProvider serviceProvider)
            {
                var gridView = new Grid();
                // Columns 1 and 3 ("B" and "D") never receive a child, so they only act as gaps
                // that size with the matching columns of other rows.
                gridView.ColumnDefinitions.Add(
                    new ColumnDefinition()
                    {
                        SharedSizeGroup = "A"
                    }
                );
                gridView.ColumnDefinitions.Add(
                    new ColumnDefinition()
                    {
                        SharedSizeGroup = "B"
                    }
                );
                gridView.ColumnDefinitions.Add(
                    new ColumnDefinition()
                    {
                        SharedSizeGroup = "C"
                    }
                );
                gridView.ColumnDefinitions.Add(
                    new ColumnDefinition()
                    {
                        SharedSizeGroup = "D"
                    }
                );
                gridView.ColumnDefinitions.Add(
                    new ColumnDefinition()
                    {
                        SharedSizeGroup = "E"
                    }
                );

                // Every row uses the same GroupName, so checking one row's radio button unchecks
                // the others, giving a single choice across the whole list.
                var radioButton = new RadioButton()
                {
                    Classes =
                    {
                        "list",
                    },
                    GroupName = "CurrentCultureDefaultAbbreviation",
                };
                radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsRadio1Checked"));
                gridView.Children.Add(
                    new Panel()
                    {
                        Classes =
                        {
                            "list",
                        },
                        Children =
                        {
                            radioButton
                        }
                    }
                );
                // Count - 1 targets the panel just added, so each Add must be followed by its own
                // SetColumn before the next child is added.
                Grid.SetColumn(gridView.Children[gridView.Children.Count - 1], 0);

                var nameTextBox = new TextBox()
                {
                    Classes =
                    {
                        "list",
                    },
                };
                nameTextBox.Bind(TextBox.TextProperty, new Binding("Name"));
                gridView.Children.Add(
                    new Panel()
                    {
                        Classes =
                        {
                            "list",
                        },
                        Children =
                        {
                            nameTextBox
                        }
                    }
                );
                Grid.SetColumn(gridView.Children[gridView.Children.Count - 1], 2);

                var removeButton = new Button()
                {
                    Classes =
                    {
                        "list",
                    },
                };
                // FindAncestor with UserControl skips the row and finds the nearest enclosing
                // UserControl, so the command comes from that control's data context, not from the
                // row item. The rows are the current culture's abbreviations, as the radio buttons'
                // group says, so the button removes from that list.
                removeButton.Bind(
                    Button.CommandProperty,
                    new Binding("DataContext.RemoveCurrentCultureAbbreviationCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(UserControl)
                        }
                    });
                // The Panel is not a Grid, so the nearest Grid ancestor is this row's gridView.
                // The parameter is therefore the row item's Value: a row whose item has Value X
                // invokes the command with X.
                removeButton.Bind(
                    Button.CommandParameterProperty,
                    new Binding("DataContext.Value")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(Grid)
                        }
                    });
                // If the resource is missing or is not a ControlTheme, the button keeps its
                // default theme.
                if (new StaticResourceExtension("TransparentButton").ProvideValue(serviceProvider) is ControlTheme theme)
                {
                    removeButton.Theme = theme;
                }

                // Translation may yield a binding, which is bound so the tip can update, or a
                // plain value, which is set once.
                var tip = new Translation("Remove").ProvideValue(serviceProvider);
                if (tip is BindingBase tipBinding)
                {
                    removeButton.Bind(ToolTip.TipProperty, tipBinding);
                }
                else
                {
                    ToolTip.SetTip(removeButton, tip);
                }

                removeButton.Content = new Icon()
                {
                    FontSize = 18,
                    Value = "mdi-delete",
                };
                gridView.Children.Add(
                    new Panel()
                    {
                        Classes =
                        {
                            "list",
                        },
                        Children =
                        {
                            removeButton
                        }
                    }
                );
                Grid.SetColumn(gridView.Children[gridView.Children.Count - 1], 4);
                return gridView;
            }
        }
    }
}
