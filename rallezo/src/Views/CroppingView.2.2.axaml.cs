/*
 * Builds the cropping screen's control tree in code: a toolbar of command buttons, a progress bar,
 * and a two-column grid with a file list and a zoomable preview that has a crop box over it. Most
 * controls get their data through bindings to view-model property paths. Translated text and enum
 * items come from markup extensions applied through SetMarkupValue. Every named control is
 * registered in one name scope, which is attached to the view and completed after the tree is
 * built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using FluentAvalonia.UI.Controls;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.ViewModels;
using rallezo.Views.Editor;
using PanAndZoom;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class CroppingView : ReactiveUserControl<CroppingViewModel>
{
    /// <summary>
    /// The resources are added first because later steps look them up through FindStaticResource,
    /// such as the drop handler for the file list. Every name must be registered before the scope
    /// is completed at the end.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Resources.Add("FilesDropHandler", CreateFilesDropHandler());
        Resources.Add("LinearValueConverter", CreateLinearValueConverter());
        Resources.Add("ConditionalMarginConverter", CreateConditionalMarginConverter());
        Resources.Add("MarginConverter", CreateMarginConverter());
        Resources.Add("ScrollConverter", CreateScrollConverter());

        // Toolbar
        var pages = new ComboBox
        {
            Name = "Pages",
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            DisplayMemberBinding = new Binding("Text")
        };
        nameScope.Register("Pages", pages);
        SetMarkupValue(pages, ItemsControl.ItemsSourceProperty,
            new EnumTranslations(typeof(rallezo.Domain.Entities.Pages)).ProvideValue(null!));
        Translate(pages, ComboBox.PlaceholderTextProperty, "Pages");
        pages.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Pages"));
        pages.SelectedValueBinding = new Binding("Value");
        Translate(pages, ToolTip.TipProperty, "ChoosePagesToApplyRotateOrCropTo");

        var commandBar = new CommandBar
        {
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        commandBar.PrimaryCommands.Add(new CommandBarElementContainer
        {
            Margin = new Thickness(8, 0, 0, 0),
            Content = pages
        });
        commandBar.PrimaryCommands.Add(new CommandBarSeparator());
        commandBar.PrimaryCommands.Add(CreateToolbarButton("RotateLeftCommand",
            "RotateSelectedFilesNinetyDegreesAntiClockwise", "cus-file-rotate-left", 24));
        commandBar.PrimaryCommands.Add(CreateToolbarButton("RotateRightCommand",
            "RotateSelectedFilesNinetyDegreesClockwise", "cus-file-rotate-right", 24));
        commandBar.PrimaryCommands.Add(CreateToolbarButton("DeskewCommand",
            "DeskewSelectedFiles", "mdi-skew-less", 24));
        commandBar.PrimaryCommands.Add(CreateToolbarButton("CropCommand",
            "CropSelectedFilesToGreenCropBox", "mdi-crop", 24));
        commandBar.PrimaryCommands.Add(CreateToolbarButton("RemoveCropCommand",
            "RemoveCropFromSelectedFiles", "cus-undo-crop", 24));
        commandBar.PrimaryCommands.Add(new CommandBarSeparator());
        commandBar.PrimaryCommands.Add(CreateToolbarButton("CounterRotateInwardCommand",
            "CounterRotateSelectedFilesNinetyDegreesAntiClockwise", "cus-counter-rotate-inward", 32));
        commandBar.PrimaryCommands.Add(CreateToolbarButton("CounterRotateOutwardCommand",
            "CounterRotateSelectedFilesNinetyDegreesClockwise", "cus-counter-rotate-outward", 32));
        commandBar.PrimaryCommands.Add(new CommandBarSeparator());

        var zoomControl = new ZoomControl();
        zoomControl.Bind(InputElement.IsEnabledProperty, new Binding("FileList.HasSelection^"));
        zoomControl.Theme = FindStaticResource("ZoomControlTheme") as ControlTheme;
        zoomControl.Bind(ZoomControl.ZoomPercentageProperty, new Binding("Zoom"));
        commandBar.PrimaryCommands.Add(new CommandBarElementContainer { Content = zoomControl });

        var toolbar = new Toolbar { Content = commandBar };
        DockPanel.SetDock(toolbar, Dock.Top);

        // Progress
        var progressBar = new ProgressBar
        {
            Width = 200,
            Height = 8,
            Margin = new Thickness(0, 8, 0, 8),
            Maximum = 100,
            Minimum = 0
        };
        progressBar.Bind(RangeBase.ValueProperty, new Binding("Progress"));

        var progressPanel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Orientation = Orientation.Horizontal,
            Children = { progressBar }
        };
        DockPanel.SetDock(progressPanel, Dock.Bottom);

        // Content grid
        var contentGrid = new Grid { Name = "ContentGrid" };
        nameScope.Register("ContentGrid", contentGrid);
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0.6, GridUnitType.Star)) { MinWidth = 100 });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5, GridUnitType.Pixel)));
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 100 });

        // Files card
        var filesCard = new Card { Name = "FilesCard" };
        nameScope.Register("FilesCard", filesCard);
        Translate(filesCard, Card.TitleProperty, "Files");
        Grid.SetColumn(filesCard, 0);
        filesCard.MinWidth = 100;
        filesCard.Padding = new Thickness(16);
        filesCard.Bind(Card.CommandProperty, new Binding("AddFilesCommand"));
        Grid.SetIsSharedSizeScope(filesCard, true);
        filesCard.InsideClipping = true;
        filesCard.SwitchViewContent = CreateSwitchButton("FilesCardSwitchContent", "mdi-chevron-right", nameScope);

        var filesList = new TableListBox();
        filesList.Classes.Add("stripe");
        filesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FileList.Files"));
        ScrollViewer.SetHorizontalScrollBarVisibility(filesList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(filesList, ScrollBarVisibility.Disabled);
        filesList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FileList.SelectedFile"));

        var selectAll = new CheckBox { HorizontalAlignment = HorizontalAlignment.Left };
        selectAll.Classes.Add("topLabel");
        selectAll.Bind(Button.CommandProperty, new Binding("SelectAllCommand"));
        selectAll.Bind(Button.CommandParameterProperty, new Binding("IsChecked")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.Self)
        });
        selectAll.Bind(ToggleButton.IsCheckedProperty, new Binding("FileList.AllSelected"));

        var selectAllText = new TextBlock();
        selectAllText.Classes.Add("topLabel");
        Translate(selectAllText, TextBlock.TextProperty, "SelectAll");

        var selectAllPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { selectAll, selectAllText }
        };
        Grid.SetColumn(selectAllPanel, 0);
        selectAllPanel.Classes.Add("topLabel");

        var headerSplitter = new GridSplitter();
        Grid.SetColumn(headerSplitter, 1);
        headerSplitter.Classes.Add("list");

        var headerGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*"),
            Children = { selectAllPanel, headerSplitter }
        };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(300, GridUnitType.Pixel)) { SharedSizeGroup = "A" });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Pixel)) { SharedSizeGroup = "B" });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "C" });
        filesList.HeaderContent = headerGrid;

        filesList.PlaceholderContent = new AddFiles
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var dropBehavior = new ContextDropBehavior();
        dropBehavior.Bind(ContextDropBehaviorBase.ContextProperty, new Binding(), filesList);
        dropBehavior.SetValue(ContextDropBehavior.HandlerProperty, FindStaticResource("FilesDropHandler"));
        Interaction.GetBehaviors(filesList).Add(dropBehavior);

        var deleteKeyBinding = new KeyBinding { Gesture = KeyGesture.Parse("Delete") };
        deleteKeyBinding.Bind(KeyBinding.CommandProperty, new Binding("RemoveSelectedFilesCommand"), filesList);
        filesList.KeyBindings.Add(deleteKeyBinding);

        var backKeyBinding = new KeyBinding { Gesture = KeyGesture.Parse("Back") };
        backKeyBinding.Bind(KeyBinding.CommandProperty, new Binding("RemoveSelectedFilesCommand"), filesList);
        filesList.KeyBindings.Add(backKeyBinding);

        filesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateFileItem());
        filesCard.Content = filesList;

        // Splitter between the cards
        var gridSplitter = new GridSplitter
        {
            Name = "GridSplitter",
            MinWidth = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0xFFD0D0D0)
        };
        nameScope.Register("GridSplitter", gridSplitter);
        Grid.SetColumn(gridSplitter, 1);

        // Preview card
        var previewCard = new Card { Name = "PreviewCard" };
        nameScope.Register("PreviewCard", previewCard);
        Translate(previewCard, Card.TitleProperty, "Preview");
        Grid.SetColumn(previewCard, 2);
        previewCard.MinWidth = 100;
        previewCard.Padding = new Thickness(16, 8, 16, 8);
        DockPanel.SetDock(previewCard, Dock.Left);
        previewCard.SwitchViewContent = CreateSwitchButton("PreviewCardSwitchContent", "mdi-chevron-left", nameScope);

        // Page navigation
        var previousPage = CreatePageButton(new Thickness(0, 0, 1, 0), "mdi-chevron-left",
            "PreviousPageCommand", "Ctrl+Left", "PreviousPage");

        var currentPage = new TextBlock
        {
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        currentPage.Bind(TextBlock.TextProperty, new Binding("FileList.CurrentPage"));

        var pageSeparator = new TextBlock
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Text = "/"
        };

        var pageCount = new TextBlock
        {
            Margin = new Thickness(0, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        pageCount.Bind(TextBlock.TextProperty, new Binding("FileList.SelectedFile.PageCount"));

        var nextPage = CreatePageButton(new Thickness(1, 0, 0, 0), "mdi-chevron-right",
            "NextPageCommand", "Ctrl+Right", "NextPage");

        var pageNavigation = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Children = { previousPage, currentPage, pageSeparator, pageCount, nextPage }
        };
        DockPanel.SetDock(pageNavigation, Dock.Bottom);
        pageNavigation.Bind(Visual.IsVisibleProperty, new Binding("FileList.HasSelection^"));

        // Placeholder shown while nothing is selected
        var placeholderIcon = new Icon
        {
            FontSize = 32,
            Foreground = Brushes.White,
            Value = "mdi-file-image"
        };

        var placeholderText = new TextBlock
        {
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            Foreground = Brushes.White
        };
        Translate(placeholderText, TextBlock.TextProperty, "PreviewWillAppearHere");
        placeholderText.TextAlignment = TextAlignment.Center;
        placeholderText.TextWrapping = TextWrapping.Wrap;

        var placeholder = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { placeholderIcon, placeholderText }
        };
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("FileList.HasNoSelection^"));

        // Preview image
        var image = new Image { Name = "Image" };
        nameScope.Register("Image", image);
        image.Bind(Layoutable.WidthProperty, new Binding("ImageWidth") { Mode = BindingMode.OneWayToSource });
        image.Bind(Layoutable.HeightProperty, new Binding("ImageHeight") { Mode = BindingMode.OneWayToSource });
        image.Margin = new Thickness(2);
        image.HorizontalAlignment = HorizontalAlignment.Center;
        image.VerticalAlignment = VerticalAlignment.Center;
        image.Bind(Image.SourceProperty, new Binding("Preview.Image"));

        // Objects drawn over the preview
        var canvasObjects = new ItemsControl { IsHitTestVisible = false };
        canvasObjects.Bind(ItemsControl.ItemsSourceProperty, new Binding("CanvasObjects"));
        canvasObjects.ItemsPanel = new FuncTemplate<Panel?>(CreateCanvasObjectsPanel);
        canvasObjects.Styles.Add(new Style(x => x.OfType<ItemsControl>().Child().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Canvas.LeftProperty, new Binding("Left")),
                new Setter(Canvas.TopProperty, new Binding("Top")),
                new Setter(Visual.ZIndexProperty, new Binding("ZIndex"))
            }
        });
        canvasObjects.DataTemplates.Add(new CanvasObjectTemplateSelector());

        // Crop box
        var cropBorder = new CropBorder();
        cropBorder.Bind(Canvas.LeftProperty, new Binding("CropLeft"));
        cropBorder.Bind(Canvas.TopProperty, new Binding("CropTop"));
        cropBorder.Bind(Layoutable.WidthProperty, new Binding("CropWidth"));
        cropBorder.Bind(Layoutable.HeightProperty, new Binding("CropHeight"));
        cropBorder.ClipToBounds = false;
        cropBorder.Bind(Visual.IsVisibleProperty, new Binding("Preview.Image")
        {
            Converter = ObjectConverters.IsNotNull
        });
        Interaction.GetBehaviors(cropBorder).Add(new CropRectangleBehavior());

        var cropCanvas = new Canvas();
        cropCanvas.Bind(Layoutable.WidthProperty, new Binding("ImageWidth"));
        cropCanvas.Bind(Layoutable.HeightProperty, new Binding("ImageHeight"));
        cropCanvas.HorizontalAlignment = HorizontalAlignment.Center;
        cropCanvas.VerticalAlignment = VerticalAlignment.Center;
        cropCanvas.ClipToBounds = false;
        cropCanvas.Children.Add(cropBorder);

        var imagePanel = new Panel();
        imagePanel.Bind(Layoutable.WidthProperty, new Binding("ImageWidth"));
        imagePanel.Bind(Layoutable.HeightProperty, new Binding("ImageHeight"));
        imagePanel.HorizontalAlignment = HorizontalAlignment.Left;
        imagePanel.VerticalAlignment = VerticalAlignment.Top;
        imagePanel.Children.Add(image);
        imagePanel.Children.Add(canvasObjects);
        imagePanel.Children.Add(cropCanvas);

        var zoomBorder = new ZoomBorder
        {
            Name = "ZoomBorder",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0xFF808080),
            ClipToBounds = true,
            EnableConstrains = false,
            Focusable = true,
            MaxZoomX = 8,
            MaxZoomY = 8,
            MinZoomX = 0.2,
            MinZoomY = 0.2,
            PanButton = ButtonName.Left | ButtonName.Middle,
            Stretch = StretchMode.None,
            ZoomKeyModifiers = KeyModifiers.Control,
            ZoomSpeed = 1.2
        };
        nameScope.Register("ZoomBorder", zoomBorder);
        zoomBorder.Bind(ZoomBorder.ZoomXProperty, new Binding("Zoom"));
        zoomBorder.Bind(ZoomBorder.ZoomYProperty, new Binding("Zoom"));
        zoomBorder.Child = imagePanel;

        var scrollViewer = new ScrollViewer { Name = "ScrollViewer" };
        nameScope.Register("ScrollViewer", scrollViewer);
        scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("!IsLoading^"));
        scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        scrollViewer.Content = zoomBorder;

        // Loading overlay
        var loadingIcon = new Icon
        {
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Animation = IconAnimation.Spin,
            FontSize = 40,
            Foreground = Brushes.White,
            Value = "mdi-loading"
        };

        var loadingPanel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0xFF808080)
        };
        loadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsLoading^"));
        loadingPanel.Opacity = 0.7;
        loadingPanel.Children.Add(loadingIcon);

        var previewPanel = new Panel();
        previewPanel.Bind(Visual.IsVisibleProperty, new Binding("FileList.HasSelection^"));
        previewPanel.Children.Add(scrollViewer);
        previewPanel.Children.Add(loadingPanel);

        var previewBackground = new Panel
        {
            Background = new ImmutableSolidColorBrush(0xFF808080),
            Children = { placeholder, previewPanel }
        };

        var previewHost = new Panel { Children = { previewBackground } };

        previewCard.Content = new DockPanel
        {
            Margin = new Thickness(0),
            Children = { pageNavigation, previewHost }
        };

        contentGrid.Children.Add(filesCard);
        contentGrid.Children.Add(gridSplitter);
        contentGrid.Children.Add(previewCard);

        Content = new DockPanel
        {
            Margin = new Thickness(24, 8, 24, 16),
            Children = { toolbar, progressPanel, contentGrid }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private CommandBarElementContainer CreateToolbarButton(string commandPath, string toolTipKey, string icon, double iconSize)
    {
        var button = new Button
        {
            Margin = new Thickness(0),
            Padding = new Thickness(5)
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // The `as` cast leaves Theme null when the key is missing or is not a ControlTheme, so the
        // button keeps its default look.
        button.Theme = FindStaticResource("TransparentButton") as ControlTheme;
        Translate(button, ToolTip.TipProperty, toolTipKey);
        button.Content = new Icon
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = iconSize,
            Value = icon
        };

        return new CommandBarElementContainer
        {
            Margin = new Thickness(4, 0, 0, 0),
            Content = button
        };
    }

    private Button CreateSwitchButton(string name, string icon, NameScope nameScope)
    {
        var button = new Button { Name = name };
        nameScope.Register(name, button);
        button.Padding = new Thickness(4);
        // The handler is added for both Direct and Bubble routing, so SwitchContent_OnClick runs
        // when this button raises Click.
        button.AddHandler(Button.ClickEvent, SwitchContent_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        button.Theme = FindStaticResource("TransparentButton") as ControlTheme;
        button.Content = new Icon
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 24,
            Value = icon
        };
        return button;
    }

    private Button CreatePageButton(Thickness margin, string icon, string commandPath, string hotKey, string toolTipKey)
    {
        var button = new Button
        {
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center
        };
        Attached.SetIcon(button, icon);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.FontSize = 24;
        // For example, "Ctrl+Left" parses to the Left key with the Control modifier, and pressing
        // it runs the bound command.
        button.HotKey = KeyGesture.Parse(hotKey);
        button.Theme = FindStaticResource("TransparentButton") as ControlTheme;
        Translate(button, ToolTip.TipProperty, toolTipKey);
        return button;
    }

    /// <summary>
    /// This control's resource tree is searched first. Application resources are checked only when
    /// that search finds nothing, and the result is null when there is no current Application.
    /// </summary>
    private object? FindStaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key) =>
        SetMarkupValue(target, property, new Translation(key).ProvideValue(null!));

    /// <summary>
    /// A markup extension may return a binding or a plain value. A binding is attached so the
    /// property follows its source, while any other value is set once.
    /// </summary>
    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
