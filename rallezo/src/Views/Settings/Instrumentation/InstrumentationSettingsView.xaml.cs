/*
 * Builds in code the template for one row of a list. A static builder fills a new eleven-column
 * grid on each call and puts a panel only in the even columns 0 to 10. Each panel binds its
 * content to the row item's properties, while the commands and the visibility of the tool column
 * come through bindings that climb to an ancestor view's DataContext. The service provider passed
 * to Build must be able to resolve the static resources and translation keys used, because they
 * are looked up once while the row is built.
 */
#pragma warning disable 8981
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation;

/// <summary>
/// The view is tied to InstrumentationSettingsViewModel through ReactiveUserControl, and the only
/// member shown is the nested row template.
/// </summary>
public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    private static class QuickInstrumentationItemTemplate
    {
        /// <summary>
        /// Returns a new Grid each time, so every row gets its own controls, and the result is
        /// typed as object.
        /// </summary>
        public static object Build(global::System.IServiceProvider serviceProvider)
        {
            var c = new Grid();
            // Clipping keeps trimmed text and the buttons from drawing past the row's bounds.
            c.ClipToBounds = true;
            // Shared size groups A to K line up each column across rows only when an ancestor sets
            // Grid.IsSharedSizeScope, and the odd columns never receive a child, so they act as
            // spacers.
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "A"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "B"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "C"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "D"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "E"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "F"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "G"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "H"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "I"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "J"});
            c.ColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition {SharedSizeGroup = "K"});

            var selectionPanel = CreateColumnPanel(c, 0);
            var selectionCheckBox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            selectionCheckBox.Classes.Add("list");
            selectionCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            selectionPanel.Children.Add(selectionCheckBox);

            var iconPanel = CreateColumnPanel(c, 2);
            var iconText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The Icon string is drawn as a glyph of the icon font, so it shows correctly only
            // with the font resolved here.
            iconText.SetValue(TextBlock.FontFamilyProperty, new StaticResourceExtension("IconFontFamily").ProvideValue(serviceProvider));
            iconText.FontSize = 24;
            iconText.Bind(TextBlock.TextProperty, new Binding("Icon"));
            iconPanel.Children.Add(iconText);

            var toolPanel = CreateColumnPanel(c, 4);
            // The trailing ^ unwraps the ChangeTool stream on the nearest UserControl, so the tool
            // column is shown only while that stream yields true.
            toolPanel.Bind(Visual.IsVisibleProperty, FindAncestor("DataContext.ChangeTool^", typeof(UserControl), 1));
            toolPanel.Children.Add(CreateTrimmedText("ChangeToolText"));

            var textPanel = CreateColumnPanel(c, 6);
            textPanel.Children.Add(CreateTrimmedText("Text"));

            var resultPanel = CreateColumnPanel(c, 8);
            var resultText = CreateTrimmedText("Result");
            // The tooltip repeats the whole Result, because the visible copy may be cut off with
            // an ellipsis.
            resultText.Bind(ToolTip.TipProperty, new Binding("Result"));
            resultPanel.Children.Add(resultText);

            var buttonPanel = CreateColumnPanel(c, 10);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
            };
            buttonPanel.Children.Add(buttons);

            var editButton = new Button
            {
                Padding = new Thickness(4, 4, 4, 4),
            };
            editButton.Classes.Add("list");
            // GoBack is read from the third UserControl above the row, while remove uses the
            // nearest one; if fewer such ancestors exist, the binding finds no source and the
            // command stays unset.
            editButton.Bind(Button.CommandProperty, FindAncestor("DataContext.GoBack", typeof(UserControl), 3));
            // The parameter is the ListBoxItem's DataContext, which is the row's own item, so the
            // command knows which entry to act on.
            editButton.Bind(Button.CommandParameterProperty, FindAncestor("DataContext", typeof(ListBoxItem), 1));
            editButton.Bind(Visual.IsVisibleProperty, new Binding("IsEditable"));
            editButton.SetValue(StyledElement.ThemeProperty, new StaticResourceExtension("TransparentButton").ProvideValue(serviceProvider));
            ToolTip.SetTip(editButton, new rallezo.Lang.Translation("EditQuickInstrumentationTooltip").ProvideValue(serviceProvider));
            editButton.Content = new Icon
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                Value = "mdi-pencil",
            };
            buttons.Children.Add(editButton);

            var removeButton = new Button
            {
                Padding = new Thickness(4, 4, 4, 4),
            };
            removeButton.Classes.Add("list");
            removeButton.Bind(Button.CommandProperty, FindAncestor("DataContext.RemoveQuickInstrumentation", typeof(UserControl), 1));
            removeButton.Bind(Button.CommandParameterProperty, FindAncestor("DataContext", typeof(ListBoxItem), 1));
            // The ! prefix negates the bound value, so a read-only entry is both disabled and
            // hidden.
            removeButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsReadOnly"));
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("!IsReadOnly"));
            removeButton.SetValue(StyledElement.ThemeProperty, new StaticResourceExtension("TransparentButton").ProvideValue(serviceProvider));
            ToolTip.SetTip(removeButton, new rallezo.Lang.Translation("Remove").ProvideValue(serviceProvider));
            removeButton.Content = new Icon
            {
                Margin = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 18,
                Value = "mdi-delete",
            };
            buttons.Children.Add(removeButton);

            return c;
        }

        /// <summary>
        /// Creates the panel and adds it to the grid's children before returning it, so callers
        /// only fill it.
        /// </summary>
        private static Panel CreateColumnPanel(Grid grid, int column)
        {
            var panel = new Panel();
            Grid.SetColumn(panel, column);
            panel.Classes.Add("list");
            grid.Children.Add(panel);
            return panel;
        }

        /// <summary>
        /// Gives every text column the same 8-pixel side margins and cuts off overflowing text with
        /// an ellipsis instead of wrapping it.
        /// </summary>
        private static TextBlock CreateTrimmedText(string path)
        {
            var text = new TextBlock
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        /// <summary>
        /// AncestorLevel counts only ancestors of the given type: level 1 is the nearest one, and
        /// with level 3 the two nearest UserControls are skipped.
        /// </summary>
        private static Binding FindAncestor(string path, Type ancestorType, int level)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = ancestorType,
                    AncestorLevel = level,
                },
            };
        }
    }
}
