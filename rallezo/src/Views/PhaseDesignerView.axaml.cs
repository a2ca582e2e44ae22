/*
 * Provides a cropping view whose helper resources are built in code rather than in markup. The
 * constructor registers a drop handler, several converters, a per-row item template and a canvas
 * items panel before the markup loads. Each row shows a checkbox bound to IsSelected, plus the
 * item's Name and Details. Each row can also be dragged through the shared FilesDropHandler. Its
 * delete button runs RemoveCommand from the enclosing UserControl's DataContext and passes the
 * row's own item.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.Converters;
using rallezo.ViewModels;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class CroppingView : ReactiveUserControl<CroppingViewModel>
{
	public CroppingView()
	{
		// This runs before InitializeComponent so that these keys already exist while the markup
		// loads and resolves its resource references.
		AddResources();
		InitializeComponent();
	}

	private void AddResources()
	{
		Resources["FilesDropHandler"] = new FilesDropHandler<CroppingViewModel>();
		Resources["LinearValueConverter"] = new LinearValueConverter();
		Resources["ConditionalMarginConverter"] = new ConditionalMarginConverter();
		Resources["MarginConverter"] = new MarginConverter();
		Resources["ScrollConverter"] = new ScrollConverter();
		// Each use of the template builds a fresh control tree. The item argument is ignored
		// because every value reaches the row through bindings on its inherited DataContext.
		Resources["FileItemTemplate"] = new FuncDataTemplate<object>((_, _) => BuildFileItem());
		Resources["CanvasItemsPanel"] = new FuncTemplate<Panel?>(BuildCanvasPanel);
	}

	private Control BuildFileItem()
	{
		var grid = new Grid { ClipToBounds = true };
		// The shared size groups keep column widths aligned across rows under a shared-size scope.
		// Column 1 holds no child.
		grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "A" });
		grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "B" });
		grid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });

		var dragBehavior = new ContextDragBehavior();
		// An empty Binding sets Context to the row's own data item, so a drag carries that item to
		// the handler.
		dragBehavior[!ContextDragBehaviorBase.ContextProperty] = new Binding();
		dragBehavior[ContextDragBehavior.HandlerProperty] = Resources["FilesDropHandler"];
		Interaction.GetBehaviors(grid).Add(dragBehavior);

		var infoPanel = new StackPanel();
		Grid.SetColumn(infoPanel, 0);
		infoPanel.Classes.Add("list");

		var selectBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
		selectBox.Classes.Add("list");
		selectBox[!CheckBox.IsCheckedProperty] = new Binding("IsSelected");
		infoPanel.Children.Add(selectBox);

		var textPanel = new StackPanel { Margin = new Thickness(4, 0, 4, 0) };
		textPanel[!ToolTip.TipProperty] = new Binding("Name");

		var nameText = new TextBlock();
		nameText[!TextBlock.TextProperty] = new Binding("Name");
		textPanel.Children.Add(nameText);

		var detailsText = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 9
		};
		detailsText[!TextBlock.TextProperty] = new Binding("Details");
		textPanel.Children.Add(detailsText);

		infoPanel.Children.Add(textPanel);
		grid.Children.Add(infoPanel);

		var actionsPanel = new Panel();
		Grid.SetColumn(actionsPanel, 2);
		actionsPanel.Classes.Add("list");

		var deleteButton = new Button { Padding = new Thickness(4) };
		deleteButton.Classes.Add("list");
		// The command is found on the UserControl's view model, while the parameter is the
		// ListBoxItem's DataContext, which is the row's item.
		deleteButton[!Button.CommandProperty] = new Binding("DataContext.RemoveCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
		};
		deleteButton[!Button.CommandParameterProperty] = new Binding("DataContext")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
		};
		// If the key is not found, the `as` cast yields null and the button keeps its default
		// theme.
		deleteButton.Theme = this.FindResource("TransparentButton") as ControlTheme;
		deleteButton.Content = new Icon
		{
			Margin = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 18,
			Value = "mdi-delete"
		};
		actionsPanel.Children.Add(deleteButton);
		grid.Children.Add(actionsPanel);

		return grid;
	}

	private Panel? BuildCanvasPanel()
	{
		var canvas = new Canvas();
		// The canvas size follows ImageWidth and ImageHeight from its DataContext, so the panel's
		// extent matches those values.
		canvas[!Layoutable.WidthProperty] = new Binding("ImageWidth");
		canvas[!Layoutable.HeightProperty] = new Binding("ImageHeight");
		return canvas;
	}
}
