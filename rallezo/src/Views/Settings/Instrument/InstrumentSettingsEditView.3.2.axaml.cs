/*
 * Three static factories build Avalonia controls on demand; each ignores its IServiceProvider and
 * returns a new, unattached control whose bindings resolve once it gets a DataContext in the tree.
 * Build_1 and Build_2 each return a TextBlock showing the item's Name. Build_3 returns a
 * seven-column Grid forming one table row: a radio button, text box, check box and delete button
 * sit in alternate columns. The delete button reaches up through its ancestors to find both its
 * command and that command's parameter.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

#nullable disable
namespace rallezo.Views.Settings.Instrument
{
    public partial class InstrumentSettingsEditView : ReactiveUserControl<rallezo.ViewModels.Settings.Instrument.InstrumentSettingsEditViewModel>
    {
        private partial class XamlClosure_67
        {
            /// <summary>
            /// Each call yields a fresh TextBlock, so no control instance is shared between the
            /// items it is shown for.
            /// </summary>
            public static object Build_1(IServiceProvider param)
            {
                var textBlock = new TextBlock();
                // A binding with no explicit source uses the inherited DataContext, so the text
                // follows the Name of whichever item this block displays.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
                return textBlock;
            }

            public static object Build_2(IServiceProvider param)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
                return textBlock;
            }

            public static object Build_3(IServiceProvider param)
            {
                var grid = new Grid();
                // Columns with the same SharedSizeGroup in other grids under a common shared-size
                // scope take equal widths, which lines these rows up like a table.
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "B" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "D" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "E" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "F" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "G" });

                var radioPanel = new Panel();
                grid.Children.Add(radioPanel);
                // Controls go only into columns 0, 2, 4 and 6; columns 1, 3 and 5 stay empty and
                // get their width only through their size groups.
                Grid.SetColumn(radioPanel, 0);
                radioPanel.Classes.Add("list");
                var radioButton = new RadioButton();
                radioPanel.Children.Add(radioButton);
                radioButton.Classes.Add("list");
                // Radio buttons sharing a GroupName are mutually exclusive across every row built
                // here, so checking one row unchecks the rest.
                radioButton.GroupName = "CurrentCultureDefaultName";
                radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsGltfCameraPositionPosX"));

                var textPanel = new Panel();
                grid.Children.Add(textPanel);
                Grid.SetColumn(textPanel, 2);
                textPanel.Classes.Add("list");
                var textBox = new TextBox();
                textPanel.Children.Add(textBox);
                textBox.Classes.Add("list");
                textBox.Bind(TextBox.TextProperty, new Binding("CameraPositionPosX"));

                var checkPanel = new Panel();
                grid.Children.Add(checkPanel);
                Grid.SetColumn(checkPanel, 4);
                checkPanel.Classes.Add("list");
                var checkBox = new CheckBox();
                checkPanel.Children.Add(checkBox);
                checkBox.Classes.Add("list");
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("UseShadows"));

                var buttonPanel = new Panel();
                grid.Children.Add(buttonPanel);
                Grid.SetColumn(buttonPanel, 6);
                buttonPanel.Classes.Add("list");
                var deleteButton = new Button();
                buttonPanel.Children.Add(deleteButton);
                deleteButton.Classes.Add("list");
                // The row's own DataContext is the item, so the command is looked up on the
                // DataContext of the nearest ancestor UserControl.
                deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteInstrumentSettingCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // The nearest ancestor Grid is this row's grid, so its item's Value becomes the
                // command parameter identifying which row to delete.
                deleteButton.Bind(Button.CommandParameterProperty, new Binding("DataContext.Value")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
                });
                // The button shows the "mdi-delete" icon at size 12 instead of text.
                deleteButton.Content = new Icon
                {
                    FontSize = 12,
                    Value = "mdi-delete",
                };

                return grid;
            }
        }
    }
}
