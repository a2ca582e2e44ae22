/*
 * Builds in code the visual trees an Avalonia ListBox uses for its items and items panel. Each
 * item is a 40-pixel Panel showing the item as right-aligned text with a small delete button on
 * top of it, and the panel lays items out in a horizontal WrapPanel. The delete button takes its
 * command from the DataContext of the nearest enclosing UserControl. Its parameter is built from
 * the ListBox's ItemsSource and the clicked item. Resources are resolved through the supplied
 * service provider, so it must be able to reach "TransparentButton" and "NoopMultiValueConverter".
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    private static class ItemTemplates
    {
        public static Panel BuildItemTemplate(IServiceProvider provider)
        {
            var panel = new Panel();
            panel.Height = 40;

            var textBlock = new TextBlock();
            panel.Children.Add(textBlock);
            textBlock.Margin = new Thickness(8, 0, 8, 0);
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            // A Binding with no path binds to the DataContext itself, which is the list item.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            textBlock.TextAlignment = TextAlignment.Right;

            // Panel places children in the same cell, so adding the button after the text block
            // draws it over the text, in the top-right corner.
            panel.Children.Add(CreateDeleteButton(provider));
            return panel;
        }

        public static Panel BuildItemsPanel(IServiceProvider provider)
        {
            var panel = new WrapPanel();
            // Set at template priority, so a local value on the panel can still override the
            // orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Produces the same tree as BuildItemTemplate.
        /// </summary>
        public static Panel BuildSecondItemTemplate(IServiceProvider provider)
        {
            var panel = new Panel();
            panel.Height = 40;

            var textBlock = new TextBlock();
            panel.Children.Add(textBlock);
            textBlock.Margin = new Thickness(8, 0, 8, 0);
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            textBlock.TextAlignment = TextAlignment.Right;

            panel.Children.Add(CreateDeleteButton(provider));
            return panel;
        }

        private static Button CreateDeleteButton(IServiceProvider provider)
        {
            var button = new Button();
            button.Width = 16;
            button.Height = 16;
            button.Margin = new Thickness(0, 0, 0, 0);
            button.Padding = new Thickness(0, 0, 0, 0);
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.VerticalAlignment = VerticalAlignment.Top;
            // The command is read from the enclosing UserControl's DataContext rather than from
            // the item, so that DataContext must expose DeleteViewCommand.
            button.Bind(Button.CommandProperty, new Binding("DataContext.DeleteViewCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            });
            // The `as` cast leaves Theme null if the resource is not a ControlTheme.
            button.Theme = new StaticResourceExtension("TransparentButton").ProvideValue(provider) as ControlTheme;
            // The parameter combines the owning ListBox's ItemsSource with the clicked item's
            // DataContext, so the command receives both the collection and the entry.
            button.Bind(Button.CommandParameterProperty, new MultiBinding
            {
                Converter = (IMultiValueConverter)new StaticResourceExtension("NoopMultiValueConverter").ProvideValue(provider),
                Bindings =
                {
                    new Binding("ItemsSource")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
                    },
                    new Binding("DataContext")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) },
                    },
                },
            });

            var icon = new Icon();
            button.Content = icon;
            icon.FontSize = 14;
            icon.FontWeight = FontWeight.Bold;
            // The icon key uses the Projektanker icon-provider syntax.
            icon.Value = "mdi-delete";
            return button;
        }
    }
}
