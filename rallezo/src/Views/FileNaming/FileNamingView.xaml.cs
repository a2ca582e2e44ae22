/*
 * Builds the row templates for the file-naming list in code and attaches the view to a view model
 * resolved through Splat. A file row pairs a duplicate button with a hover area. The button's
 * command comes from the enclosing UserControl's view model, and its parameter is the row's File.
 * The hover area shows name, extension, folder and a lock icon, with a Thumbnail preview tooltip.
 * All row content comes from bindings on the item's DataContext, which must expose File and
 * Thumbnail.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using rallezo.Extensions;
using rallezo.Lang;
using rallezo.Version2.Models.FileNaming;
using rallezo.ViewModels.FileNaming;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using Splat;

namespace rallezo.Views.FileNaming;

public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
{
    /// <summary>
    /// The builder ignores both the item and the name scope, so every call returns a fresh, unbound
    /// tree that picks up data only through bindings.
    /// </summary>
    public static readonly FuncDataTemplate<object> FileEntryTemplate = new((_, _) => BuildFileEntry());

    public static readonly FuncDataTemplate<object> EmptyEntryTemplate = new((_, _) => BuildEmptyEntry());

    public FileNamingView()
    {
        this.ViewModel = Locator.Current.GetService<FileNamingViewModel>();
        // Setting DataContext as well lets plain bindings in the XAML and in these templates reach
        // the same instance; if the service is unregistered, both are null.
        this.DataContext = ViewModel;
        this.WhenActivated(disposables => {});
        this.InitializeComponent();
    }

    private static Control BuildFileEntry()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(4, 0, 0, 0),
            Orientation = Orientation.Horizontal
        };

        var duplicateButton = new Button
        {
            Padding = new Thickness(4)
        };
        // A row's DataContext is its item, not the view model, so the command is looked up on the
        // nearest UserControl ancestor; a mismatched name fails only at runtime.
        duplicateButton.Bind(Button.CommandProperty, new Binding("DataContext.DuplicateSelectedFilesCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        duplicateButton.Bind(Button.CommandParameterProperty, new Binding("File"));
        // Resource bindings follow later resource changes and resolve once the button is attached
        // to a tree that holds the key.
        duplicateButton.Bind(StyledElement.ThemeProperty, duplicateButton.GetResourceObservable("TransparentButton"));
        ToolTip.SetTip(duplicateButton, new Translation("DuplicateSelectedFilesToolTip").ProvideValue(null!));
        duplicateButton.Content = new Icon
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 22,
            Value = "mdi-plus-box-multiple"
        };
        root.Children.Add(duplicateButton);

        var entryPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            IsHitTestVisible = true
        };
        ToolTip.SetHorizontalOffset(entryPanel, 0);
        ToolTip.SetPlacement(entryPanel, PlacementMode.Bottom);
        entryPanel.Bind(ToolTip.ShowDelayProperty, entryPanel.GetResourceObservable("PagePreviewDelay"));
        ToolTip.SetVerticalOffset(entryPanel, 0);

        var previewTip = new ToolTip();
        previewTip.Classes.Add("preview");
        // Height comes from a resource and Uniform stretch keeps the aspect ratio, so the width
        // follows the thumbnail.
        var previewImage = new Image
        {
            Stretch = Stretch.Uniform
        };
        previewImage.Bind(Layoutable.HeightProperty, previewImage.GetResourceObservable("PagePreviewHeight"));
        previewImage.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        previewTip.Content = previewImage;
        ToolTip.SetTip(entryPanel, previewTip);
        root.Children.Add(entryPanel);

        var textPanel = new StackPanel
        {
            Margin = new Thickness(8, 2, 8, 2)
        };
        entryPanel.Children.Add(textPanel);

        var namePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        textPanel.Children.Add(namePanel);

        var lockIcon = new Icon
        {
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Value = "mdi-lock"
        };
        // When hidden, the icon takes no space, so unprotected names start flush left.
        lockIcon.Bind(Visual.IsVisibleProperty, new Binding("File.IsProtected"));
        ToolTip.SetTip(lockIcon, new Translation("ProtectedFileTip").ProvideValue(null!));
        namePanel.Children.Add(lockIcon);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("File.Name"));
        namePanel.Children.Add(nameText);

        var extensionText = new TextBlock();
        // The extension sits directly after the name with no margin between them.
        extensionText.Bind(TextBlock.TextProperty, new Binding("File.Extension"));
        namePanel.Children.Add(extensionText);

        var folderText = new TextBlock();
        folderText.Classes.Add("caption");
        folderText.Bind(TextBlock.ForegroundProperty, folderText.GetResourceObservable("TextFillColorSecondaryBrush"));
        folderText.Bind(TextBlock.TextProperty, new Binding("File.Folder"));
        textPanel.Children.Add(folderText);

        return root;
    }

    private static Control BuildEmptyEntry()
    {
        // Yields an empty panel with no content or bindings.
        return new StackPanel();
    }
}
