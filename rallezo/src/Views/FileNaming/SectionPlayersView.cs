/*
 * Builds in code the controls for a section of entries: a horizontal header of two text blocks, a
 * wrapping panel to hold entries, a chip for each entry, and three solid colour brushes. Every
 * builder takes an IServiceProvider because static and dynamic resources and translated tooltips
 * are resolved through it when the control is built. The bindings name paths with no source, so
 * they resolve against whatever DataContext the built control inherits. The header binds label
 * paths of a player row, while each chip binds an instrument's IsMain, IsSelected, Label, SelectCommand and
 * RemoveCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using rallezo.Lang;
using Projektanker.Icons.Avalonia;
using System;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView : UserControl
{
    private static class Templates
    {
        /// <summary>Section header: title and secondary subtitle.</summary>
        public static object BuildHeader(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d
            };

            var title = new TextBlock();
            panel.Children.Add(title);
            // The emphasis class is added while HasCustomName is true and removed when it turns
            // false, so the styling follows the value without rebuilding the text block.
            title.BindClass("emphasis", new Binding("HasCustomName"), null);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));

            var subTitle = new TextBlock();
            panel.Children.Add(subTitle);
            subTitle.Classes.Add("secondary");
            subTitle.Bind(TextBlock.TextProperty, new Binding("FileNumber"));

            return panel;
        }

        /// <summary>Panel that lays the chips out in wrapping rows.</summary>
        public static object BuildItemsPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a local value or a style trigger override this orientation,
            // while ordinary styles cannot.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        /// <summary>Chip for one entry, with a select button and a remove button.</summary>
        public static object BuildChip(IServiceProvider serviceProvider)
        {
            var chip = new Border();
            chip.Classes.Add("chip");
            // These classes track IsMain and IsSelected, so styles keyed on chip.main and
            // chip.selected can colour the border for each state.
            chip.BindClass("main", new Binding("IsMain"), null);
            chip.BindClass("selected", new Binding("IsSelected"), null);

            // A plain Panel places all its children in the same cell, so the outline added last is
            // drawn over the buttons rather than beside them.
            var panel = new Panel();
            chip.Child = panel;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(buttons);

            var selectButton = new Button();
            buttons.Children.Add(selectButton);
            // The outer sides get more padding than the inner ones (9 and 7 against 4 and 4), and
            // each button rounds only its outer corners, so the two buttons read as one pill.
            selectButton.Padding = new Thickness(9d, 2d, 4d, 2d);
            selectButton.VerticalAlignment = VerticalAlignment.Stretch;
            selectButton.Classes.Add("chipSelect");
            selectButton.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            selectButton.CornerRadius = new CornerRadius(10d, 0d, 0d, 10d);
            // The theme is looked up once at build time, and the cast throws if the ChipButton
            // resource is not a ControlTheme.
            selectButton.Theme = (ControlTheme)new StaticResourceExtension("ChipButton").ProvideValue(serviceProvider);
            // The translation may provide either a binding or a plain value, and SetTip handles
            // both.
            SetTip(selectButton, new Translation("EditInstrumentTooltip").ProvideValue(serviceProvider));

            var title = new TextBlock();
            selectButton.Content = title;
            title.FontSize = 12d;
            title.BindClass("emphasis", new Binding("IsMain"), null);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));

            var deleteButton = new Button();
            buttons.Children.Add(deleteButton);
            deleteButton.Padding = new Thickness(4d, 2d, 7d, 2d);
            deleteButton.VerticalAlignment = VerticalAlignment.Stretch;
            deleteButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            deleteButton.CornerRadius = new CornerRadius(0d, 10d, 10d, 0d);
            deleteButton.Theme = (ControlTheme)new StaticResourceExtension("ChipButton").ProvideValue(serviceProvider);
            SetTip(deleteButton, new Translation("RemoveInstrument").ProvideValue(serviceProvider));

            var closeIcon = new Icon();
            deleteButton.Content = closeIcon;
            closeIcon.FontSize = 11d;
            closeIcon.Value = "mdi-close";

            var outline = new Border();
            panel.Children.Add(outline);
            outline.Classes.Add("chipOutline");
            // A selected chip gets both the selected class and this overlay, which is hidden again
            // when IsSelected turns false.
            outline.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

            return chip;
        }

        public static object BuildTransparentBrush(IServiceProvider serviceProvider)
        {
            // The colour is fixed here and does not follow the theme, unlike the two fill brushes
            // below.
            return new SolidColorBrush { Color = Color.FromUInt32(16777215u) };
        }

        public static object BuildSecondaryFillBrush(IServiceProvider serviceProvider)
        {
            var brush = new SolidColorBrush();
            // Binding the colour to a dynamic resource lets the brush follow theme changes instead
            // of keeping the colour found at build time.
            brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension("SubtleFillColorSecondary").ProvideValue(serviceProvider));
            return brush;
        }

        public static object BuildTertiaryFillBrush(IServiceProvider serviceProvider)
        {
            var brush = new SolidColorBrush();
            brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension("SubtleFillColorTertiary").ProvideValue(serviceProvider));
            return brush;
        }

        private static void SetTip(Control control, object tip)
        {
            // A binding has to go through Bind to be evaluated, because ToolTip.SetTip would show
            // the binding object itself as the tip.
            if (tip is BindingBase binding)
                control.Bind(ToolTip.TipProperty, binding);
            else
                ToolTip.SetTip(control, tip);
        }
    }
}
