/*
 * Builds the controls of an instrument settings section in code: a header text and a row with a
 * caption and a drop-down list of position choices. Each factory returns a new control whose
 * bindings resolve against the data context it inherits from where it is placed. The drop-down's
 * item template calls the option factory once per item. The factories share no state, and their
 * service-provider argument is never read.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrument;


namespace rallezo.Views.Settings.Instrument
{
    public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
    {
        private class TemplateFactories
        {
            public static object BuildHeader(IServiceProvider serviceProvider)
            {
                return new TextBlock()
                {
                    [!TextBlock.TextProperty] = new Binding("Header_1"),
                };
            }

            public static object BuildPositionRow(IServiceProvider serviceProvider)
            {
                // The left margin of 6 indents the row relative to the header.
                var grid = new Grid()
                {
                    Margin = new Thickness(6, 0, 0, 0),
                };

                // Columns with the same SharedSizeGroup name take a common width across grids
                // inside a shared-size scope, so captions and lists line up between rows.
                grid.ColumnDefinitions.Add(new ColumnDefinition() { SharedSizeGroup = "A" });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { SharedSizeGroup = "B" });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { SharedSizeGroup = "C" });

                grid.Children.Add(
                    new Panel()
                    {
                        [Grid.ColumnProperty] = 0,
                        Classes = {"list"},
                        Children =
                        {
                            new TextBlock()
                                {
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!TextBlock.TextProperty] = new Binding("Header_Position.Text"),
                                },
                        },
                    });

                // Column 1 is left empty, so its width comes only from other grids in group B and
                // acts as a gap.
                grid.Children.Add(
                    new Panel()
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = {"list"},
                        Children =
                        {
                            new ComboBox()
                                {
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    [!ComboBox.IsEnabledProperty] = new Binding("IsEditable"),
                                    [!ComboBox.ItemsSourceProperty] = new Binding("AvailablePositionOptions"),
                                    [!ComboBox.SelectedItemProperty] = new Binding("SelectedPositionOption", BindingMode.TwoWay),
                                    ItemTemplate = new FuncDataTemplate<SectionChoiceViewModel>(
                                        (option, nameScope) => (Control)BuildPositionOption(null)),
                                },
                        },
                    });

                return grid;
            }

            public static object BuildPositionOption(IServiceProvider serviceProvider)
            {
                return new TextBlock()
                {
                    [!TextBlock.TextProperty] = new Binding("DisplayName"),
                };
            }
        }
    }
}
