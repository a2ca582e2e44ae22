/*
 * Builds the file-naming view's resources in code: value converters, a list-box drop handler, a
 * tiled dot brush, an icon font, and a data template that turns each item into an editable rule
 * row. The row's controls bind to the item's Name and Rule members. Most bindings are one-way, so
 * user edits reach the view's own event handlers rather than flowing back through the bindings.
 * The row builder reads converters from Resources, so InitializeResources must have run before any
 * row is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GridExtra.Avalonia;
using rallezo.Behaviors;
using rallezo.Converters;
using rallezo.ViewModels.FileNaming;
using ReactiveUI.Avalonia;

namespace rallezo.Views.FileNaming
{
    public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
    {
        private static readonly Uri ViewUri = new Uri("avares://rallezo/Views/FileNaming/FileNamingView.axaml");

        private void InitializeResources()
        {
            Resources.Add("EnumToBoolConverter", new EnumToBoolConverter());
            Resources.Add("ComparisonConverter", new ComparisonConverter());
            Resources.Add("BrushColourConverter", new BrushColourConverter());
            Resources.Add("GridLengthConverter", new GridLengthConverter());
            Resources.Add("InverseBooleanConverter", new InverseBooleanConverter());
            Resources.Add("LinearValueConverter", new LinearValueConverter());
            Resources.Add("BitmapStreamConverter", new BitmapStreamConverter());
            Resources.Add("ItemsListBoxDropHandler", new ItemsListBoxDropHandler());
            Resources.Add("NullBlocker", new NullBlocker());
            Resources.Add("DotBrush", CreateDotBrush());
            Resources.Add("Flaticon", new FontFamily(ViewUri, "avares://rallezo/Assets/Fonts/Flaticon#Flaticon"));
            // The template accepts any item type. The scope passed in is the template's own name
            // scope, so each row gets its own registered names.
            Resources.Add("PlayerNamingRuleTemplate", new FuncDataTemplate<object>((item, scope) => BuildPlayerNamingRule(scope)));
            Resources.Add("StackItemsPanel", new FuncTemplate<Panel>(() => new StackPanel()));
        }

        private static VisualBrush CreateDotBrush()
        {
            // The rectangles parse as absolute units, so each 10-unit dot sits in a 12-unit tile,
            // leaving a 2-unit gap between neighbouring dots.
            return new VisualBrush
            {
                DestinationRect = RelativeRect.Parse("0,0,12,12"),
                SourceRect = RelativeRect.Parse("0,0,10,10"),
                TileMode = TileMode.Tile,
                Visual = new Ellipse
                {
                    Width = 10.0,
                    Height = 10.0,
                    Fill = new ImmutableSolidColorBrush(4278239487U),
                }
            };
        }

        private Control BuildPlayerNamingRule(INameScope scope)
        {
            var root = new Grid();
            var responsiveGrid = new ResponsiveGrid();
            root.Children.Add(responsiveGrid);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The label spans all 12 responsive columns, while each editor below takes 6, so on
            // extra-small and small widths the label fills its own line.
            ResponsiveGrid.SetSM(label, 12);
            ResponsiveGrid.SetXS(label, 12);
            label.Classes.Add("label");
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            responsiveGrid.Children.Add(label);

            var numberOfPlayersInSection = new NumericUpDown
            {
                Name = "NumberOfPlayersInSection",
                Margin = new Thickness(2.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Registering the control lets it be found by name within this row's scope, apart from
            // the same name in other rows.
            scope.Register("NumberOfPlayersInSection", numberOfPlayersInSection);
            ResponsiveGrid.SetSM(numberOfPlayersInSection, 6);
            ResponsiveGrid.SetXS(numberOfPlayersInSection, 6);
            // With a step of 1 and a minimum of 0, the spinner moves only in whole steps and
            // cannot go below zero.
            numberOfPlayersInSection.Increment = 1m;
            numberOfPlayersInSection.AddHandler(InputElement.LostFocusEvent, NumberOfPlayersInSection_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            numberOfPlayersInSection.Minimum = 0m;
            numberOfPlayersInSection.AddHandler(NumericUpDown.ValueChangedEvent, NumberOfPlayersInSection_ValueChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The binding is one-way, so a changed value does not write back to Rule.Value. The
            // ValueChanged and LostFocus handlers added above have to deal with it instead.
            numberOfPlayersInSection.Bind(NumericUpDown.ValueProperty, new Binding("Rule.Value")
            {
                Converter = (IValueConverter)Resources["NullBlocker"]!,
                Mode = BindingMode.OneWay,
            });
            responsiveGrid.Children.Add(numberOfPlayersInSection);

            var instrumentDoublings = new TextBox
            {
                Margin = new Thickness(2.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            ResponsiveGrid.SetSM(instrumentDoublings, 6);
            ResponsiveGrid.SetXS(instrumentDoublings, 6);
            // The text colour follows Rule.DoublingDisplayColour, turned into a brush by the
            // shared converter.
            instrumentDoublings.Bind(TemplatedControl.ForegroundProperty, new Binding("Rule.DoublingDisplayColour")
            {
                Converter = (IValueConverter)Resources["BrushColourConverter"]!,
            });
            instrumentDoublings.AddHandler(InputElement.KeyUpEvent, InstrumentDoublings_KeyUp, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The binding is one-way, so typed text is not written back to the rule. Changes reach
            // the view only through the KeyUp handler attached above.
            instrumentDoublings.Bind(TextBox.TextProperty, new Binding("Rule.InstrumentDoublings")
            {
                Mode = BindingMode.OneWay,
            });
            responsiveGrid.Children.Add(instrumentDoublings);

            // The outer Grid wraps the responsive grid and is returned as the row's root control.
            return root;
        }
    }
}
