/*
 * Builds a list row in code, without markup, as a clipped one-column grid around a vertical stack
 * of two text blocks, all bound by path to whatever item is the row's data context.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Tacet;

namespace rallezo.Views.Tacet;

public partial class TacetView : ReactiveUserControl<TacetViewModel>
{
    public TacetView()
    {
        InitializeComponent();
    }

    private static class ItemTemplate
    {
        public static Control Build()
        {
            var grid = new Grid { ClipToBounds = true };
            // Rows in the same Grid.IsSharedSizeScope ancestor that use group "A" size this column
            // to the widest row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });

            var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
            grid.Children.Add(stackPanel);
            Grid.SetColumn(stackPanel, 0);
            stackPanel.Classes.Add("list");
            stackPanel.Bind(ToolTip.TipProperty, new Binding("Name"));

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            stackPanel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));

            var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            stackPanel.Children.Add(caption);
            caption.Classes.Add("caption");
            // The resource observable pushes a new value when the theme changes, so the caption
            // recolors live; a non-brush resource casts to null.
            caption.Bind(
                TextBlock.ForegroundProperty,
                caption.GetResourceObservable("TextFillColorSecondaryBrush").Select(resource => resource as IBrush));
            // If Group is null, the path cannot resolve, so no caption text appears.
            caption.Bind(TextBlock.TextProperty, new Binding("Group.Name"));

            return grid;
        }
    }
}
