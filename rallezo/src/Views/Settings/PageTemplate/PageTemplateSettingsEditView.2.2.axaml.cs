/*
 * Builds this view's item templates, converters and drop handler in code instead of markup, and
 * loads the view's markup when constructed. The factory methods take no arguments and create a new
 * instance on every call. The item template is a three-column grid: an enabled check box and the
 * item's name in the first column, the second column left empty, and a delete button in the third.
 * The grid is also a drag source backed by the "FilesDropHandler" resource. The delete button runs
 * the enclosing view's DeleteCommand with the row's item as its parameter.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.Converters;
using rallezo.ViewModels.Settings.PageTemplate;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.PageTemplate;

public partial class PageTemplateSettingsEditView : ReactiveUserControl<PageTemplateSettingsEditViewModel>
{
    /// <summary>
    /// Loading the markup here creates the view's declared controls and resources.
    /// </summary>
    public PageTemplateSettingsEditView() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Returned as object, so callers receive no static type tied to
    /// PageTemplateSettingsEditViewModel.
    /// </summary>
    private static object BuildFilesDropHandler() => new FilesDropHandler<PageTemplateSettingsEditViewModel>();

    private static object BuildFontStyleValueConverter() => new FontStyleValueConverter();

    private static object BuildLinearValueConverter() => new LinearValueConverter();

    private static object BuildNullBlocker() => new NullBlocker();

    /// <summary>
    /// The "Name" binding resolves against whatever DataContext the TextBlock inherits when it is
    /// placed.
    /// </summary>
    private static Control BuildNameTemplate()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    private static Control BuildItemTemplate()
    {
        // Grids sharing a SharedSizeGroup under a shared-size scope give matching columns equal
        // widths, so every row's columns line up.
        var grid = new Grid { ClipToBounds = true };
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "B" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });

        var dragBehavior = new ContextDragBehavior();
        // An empty Binding targets the DataContext itself, so the drag carries the whole item.
        dragBehavior.Bind(ContextDragBehaviorBase.ContextProperty, new Binding());
        // A resource observable keeps updating, so the handler is set once the grid joins a tree
        // where the resource can be found.
        dragBehavior.Bind(ContextDragBehavior.HandlerProperty, grid.GetResourceObservable("FilesDropHandler"));
        Interaction.GetBehaviors(grid).Add(dragBehavior);

        var infoPanel = new StackPanel();
        grid.Children.Add(infoPanel);
        Grid.SetColumn(infoPanel, 0);
        infoPanel.Classes.Add("list");

        var enabledCheckBox = new CheckBox();
        infoPanel.Children.Add(enabledCheckBox);
        enabledCheckBox.Classes.Add("list");
        enabledCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));

        var nameTextBlock = new TextBlock();
        infoPanel.Children.Add(nameTextBlock);
        nameTextBlock.Classes.Add("list");
        nameTextBlock.Bind(TextBlock.TextProperty, new Binding("Name"));

        var actionPanel = new Panel();
        grid.Children.Add(actionPanel);
        Grid.SetColumn(actionPanel, 2);
        actionPanel.Classes.Add("list");

        var deleteButton = new Button { Padding = new Thickness(4, 4, 4, 4) };
        actionPanel.Children.Add(deleteButton);
        deleteButton.Classes.Add("list");
        // The command lives on the nearest UserControl's DataContext, not on the row item; nameof
        // keeps the path in step with the member name.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(rallezo.ViewModels.EditingViewModel.DeleteCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // Passes the ListBoxItem's DataContext, the row being deleted, to the command.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding("DataContext")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
        });
        deleteButton.Bind(StyledElement.ThemeProperty, deleteButton.GetResourceObservable("TransparentButton"));
        deleteButton.Content = new Icon
        {
            Margin = new Thickness(0, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 18,
            Value = "mdi-delete"
        };

        return grid;
    }
}
