/*
 * Builds, in code, the controls for one instrument-section row and for one command-bar button, and
 * provides factories for a file-drop handler, a null-blocking converter and an icon font. Both
 * builders bind by relative path, so each instance shows whatever item is its DataContext. The row
 * fetches its converter under the resource key NullBlocker and the button fetches its font under
 * the key FlatIconFont, so both keys must resolve from the control when they are looked up. Values
 * leave the row only through its event handlers, because its value bindings are one-way.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GridExtra.Avalonia;
using rallezo.Behaviors;
using rallezo.Converters;
using rallezo.Lang;
using rallezo.Views.FileNaming;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Tacet;

public partial class TacetView : ReactiveUserControl<rallezo.ViewModels.Tacet.TacetViewModel>
{
    private static readonly Uri ViewUri = new("avares://rallezo/Views/Tacet/TacetView.axaml");

    private static object CreateFilesDropHandler()
    {
        return new FilesDropHandler<rallezo.ViewModels.Tacet.TacetViewModel>();
    }

    private static object CreateNullBlocker()
    {
        return new NullBlocker();
    }

    private static object CreateFlatIconFont()
    {
        // The part after # names the font family inside the font assets, and ViewUri is the base
        // that the path resolves against.
        return new FontFamily(ViewUri, "avares://rallezo/Assets/Fonts/Flaticon#Flaticon");
    }

    private Control BuildSectionLayout()
    {
        var grid = new Grid();
        var nameScope = new NameScope();
        // Giving each row its own name scope lets every row register the same name without
        // clashing, and a name lookup inside a row finds that row's control.
        NameScope.SetNameScope(grid, nameScope);

        var responsiveGrid = new ResponsiveGrid();
        grid.Children.Add(responsiveGrid);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        responsiveGrid.Children.Add(label);
        // Column spans are out of 12, so the label fills one row and the next row holds 4 + 2 + 6
        // = 12 for the counter, the button and the doublings box.
        ResponsiveGrid.SetSM(label, 12);
        ResponsiveGrid.SetXS(label, 12);
        label.Classes.Add("label");
        label.Bind(TextBlock.TextProperty, new Binding("Name"));

        var numberOfPlayersInSection = new NumericUpDown
        {
            Name = "NumberOfPlayersInSection",
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Increment = 1m
        };
        responsiveGrid.Children.Add(numberOfPlayersInSection);
        nameScope.Register("NumberOfPlayersInSection", numberOfPlayersInSection);
        ResponsiveGrid.SetSM(numberOfPlayersInSection, 4);
        ResponsiveGrid.SetXS(numberOfPlayersInSection, 4);
        numberOfPlayersInSection.AddHandler(InputElement.LostFocusEvent, NumberOfPlayersInSection_LostFocus);
        // The limits are set before the binding pushes a value, so a bound count is clamped to the
        // range 0 to 999.
        numberOfPlayersInSection.Maximum = 999m;
        numberOfPlayersInSection.Minimum = 0m;
        numberOfPlayersInSection.AddHandler(NumericUpDown.ValueChangedEvent, NumberOfPlayersInSection_ValueChanged);
        // The ValueChanged handler is attached before this binding, so it also sees the first
        // value the binding supplies.
        numberOfPlayersInSection.Bind(NumericUpDown.ValueProperty, new Binding("Settings.NumberOfPlayers")
        {
            Converter = (IValueConverter)this.FindResource("NullBlocker"),
            Mode = BindingMode.OneWay
        });

        var editPlayersButton = new Button
        {
            Margin = new Thickness(2),
            Padding = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        responsiveGrid.Children.Add(editPlayersButton);
        ResponsiveGrid.SetSM(editPlayersButton, 2);
        ResponsiveGrid.SetXS(editPlayersButton, 2);
        editPlayersButton.Bind(Button.CommandProperty, new Binding("SectionPlayers.EditCommand"));
        editPlayersButton.FontSize = 22;

        // The translation can come back as a binding or as a plain value, and each case is applied
        // to the tooltip in its own way.
        var tooltip = new Translation("EditPlayersTooltip").ProvideValue(null!);
        if (tooltip is BindingBase tooltipBinding)
            editPlayersButton.Bind(ToolTip.TipProperty, tooltipBinding);
        else
            ToolTip.SetTip(editPlayersButton, tooltip);

        var playersFlyout = new Flyout();
        playersFlyout.FlyoutPresenterClasses.Add("playersFlyout");
        playersFlyout.Placement = PlacementMode.BottomEdgeAlignedRight;
        var sectionPlayersView = new SectionPlayersView();
        playersFlyout.Content = sectionPlayersView;
        // The popup content gets SectionPlayers as its DataContext, which is the same object that
        // supplies EditCommand to the button.
        sectionPlayersView.Bind(DataContextProperty, new Binding("SectionPlayers"));
        editPlayersButton.Flyout = playersFlyout;

        editPlayersButton.Content = new Icon
        {
            FontSize = 18,
            Value = "mdi-account-multiple"
        };

        var instrumentDoublings = new TextBox
        {
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        responsiveGrid.Children.Add(instrumentDoublings);
        ResponsiveGrid.SetSM(instrumentDoublings, 6);
        ResponsiveGrid.SetXS(instrumentDoublings, 6);
        // The leading ! negates the value, so the invalid class is present only while
        // IsInstrumentDoublingsValid is false.
        instrumentDoublings.BindClass("invalid", new Binding("!Settings.IsInstrumentDoublingsValid"), null!);
        instrumentDoublings.AddHandler(InputElement.KeyUpEvent, InstrumentDoublings_KeyUp);
        // This binding is one-way, so typed text never writes Settings.InstrumentDoublings
        // directly; edits reach the view model only through the KeyUp handler.
        instrumentDoublings.Bind(TextBox.TextProperty, new Binding("Settings.InstrumentDoublings")
        {
            Mode = BindingMode.OneWay
        });

        return grid;
    }

    private static CommandBarButton BuildCommandBarButton()
    {
        var commandBarButton = new CommandBarButton();
        commandBarButton.Bind(CommandBarButton.LabelProperty, new Binding("Label"));
        commandBarButton.VerticalContentAlignment = VerticalAlignment.Center;

        var icon = new TextBlock();
        commandBarButton.Icon = icon;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // A resource observable follows the FlatIconFont key and picks up the font once the icon
        // is in a tree where that key resolves.
        icon.Bind(TextBlock.FontFamilyProperty, icon.GetResourceObservable("FlatIconFont"));
        icon.FontSize = 24;
        // With hit testing off, pointer input passes through the glyph to the button.
        icon.IsHitTestVisible = false;
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));

        return commandBarButton;
    }
}
