/*
 * Builds the page template editing screen entirely in code: `Populate` first registers four
 * converter and handler resources on the view, then assembles the visual tree and binds every
 * control to paths on the view's data context. The tree has three parts. A docked top toolbar
 * holds the type and name fields, element insertion tools, reset, undo/redo and zoom. A docked
 * bottom row holds OK and Cancel. The remaining space is a split view with a properties drawer
 * beside a resizable grid that holds a demo file list and a preview area. The small `Create*`
 * helpers build repeated controls. `SetTranslated` and `FindResource` resolve localized text and
 * themes for all of them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Xaml.Interactivity;
using FluentAvalonia.UI.Controls;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.Views.Editor;
using Icon = Projektanker.Icons.Avalonia.Icon;
using IconAttached = Projektanker.Icons.Avalonia.Attached;

namespace rallezo.Views.Settings.PageTemplate {
    
    
    public partial class PageTemplateSettingsEditView : ReactiveUI.Avalonia.ReactiveUserControl<rallezo.ViewModels.Settings.PageTemplate.PageTemplateSettingsEditViewModel> {
        
        /// <summary>
        /// Order matters here. Resources are added to the view before any control asks
        /// `FindResource` for them, and the name scope is attached and completed only after both
        /// named cards have been registered. After `Complete` the scope takes no more
        /// registrations.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, PageTemplateSettingsEditView view) {
            var nameScope = new NameScope();

            // These entries must exist before `FindResource(view, "FilesDropHandler")` runs
            // further down. That lookup checks the view's own resources first.
            view.Resources.Add("FilesDropHandler", CreateFilesDropHandler(serviceProvider));
            view.Resources.Add("FontStyleValueConverter", CreateFontStyleValueConverter(serviceProvider));
            view.Resources.Add("LinearValueConverter", CreateLinearValueConverter(serviceProvider));
            view.Resources.Add("NullBlocker", CreateNullBlocker(serviceProvider));

            // Child order in this `DockPanel` matters. The top toolbar and bottom dialog row are
            // added with docks first, and the split view is added last without a dock, so it fills
            // whatever space is left.
            var root = new DockPanel { Margin = new Thickness(24, 8, 24, 16) };
            view.Content = root;

            // Toolbar
            var toolbar = new Toolbar();
            root.Children.Add(toolbar);
            DockPanel.SetDock(toolbar, Dock.Top);

            var commandBar = new CommandBar { HorizontalAlignment = HorizontalAlignment.Right };
            toolbar.Content = commandBar;

            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolbarLabel(serviceProvider, "Type")));

            var typeComboBox = new ComboBox {
                Width = 200,
                Margin = new Thickness(0),
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The leading `!` negates the bound value, so the type can be chosen only while
            // `IsExistingTemplate` is false. Once a template exists, its type is fixed.
            typeComboBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsExistingTemplate"));
            typeComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Types"));
            typeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Type"));
            // The template ignores the item and name scope arguments and builds a fresh control
            // for each entry. The item itself becomes that control's data context.
            typeComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildTypeItemTemplate(serviceProvider));
            commandBar.PrimaryCommands.Add(CreateContainer(typeComboBox));

            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolbarLabel(serviceProvider, "DisplayName")));

            var nameTextBox = new TextBox {
                Width = 300,
                Margin = new Thickness(0),
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center
            };
            // `TextBox.Text` binds two-way by default, so edits flow straight back into `Name`
            // without an explicit mode.
            nameTextBox.Bind(TextBox.TextProperty, new Binding("Name"));
            commandBar.PrimaryCommands.Add(CreateContainer(nameTextBox));

            commandBar.PrimaryCommands.Add(new CommandBarSeparator());

            // The last two arguments set the icon's left offset and whether the tool inserts an
            // element. The insert tools pass `true`, so they send `true` as the command parameter
            // and are enabled only in edit mode.
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.InsertRectangleCommand", "AddRectangle", "mdi-rectangle-outline", 0, true)));
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.InsertTextBoxCommand", "AddTextBox", "mdi-text-box", 0, true)));
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.InsertWorkDetailsCommand", "AddWorkDetails", "mdi-playlist-music", 0, true)));
            // These two icons get a left offset of 2 instead of 0, nudging them within the same
            // 24-point button layout.
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.InsertPartNumbersCommand", "AddPartNumbers", "cus-file-number", 2, true)));
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.InsertPartInstrumentsCommand", "AddPartInstruments", "ins-violin", 2, true)));
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.InsertImageCommand", "AddImage", "mdi-image", 0, true)));

            commandBar.PrimaryCommands.Add(new CommandBarSeparator());

            // Reset and the undo/redo pair pass `false`. They carry no command parameter and no
            // `IsEditMode` binding, so their enabled state comes only from their commands.
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "ResetToDefaultCommand", "ResetTemplateToFactoryDefault", "mdi-factory", 2, false)));

            commandBar.PrimaryCommands.Add(new CommandBarSeparator());

            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.UndoCommand", "Undo", "mdi-undo", 0, false)));
            commandBar.PrimaryCommands.Add(CreateContainer(CreateToolButton(view, serviceProvider, "EditorViewModel.RedoCommand", "Redo", "mdi-redo", 0, false)));

            commandBar.PrimaryCommands.Add(new CommandBarSeparator());

            var zoomControl = new ZoomControl();
            // The trailing `^` is Avalonia's stream binding operator. `HasPreview` is read as an
            // observable or task, and its latest value enables zooming.
            zoomControl.Bind(InputElement.IsEnabledProperty, new Binding("HasPreview^"));
            zoomControl.SetValue(StyledElement.ThemeProperty, FindResource(view, "ZoomControlTheme"));
            zoomControl.Bind(ZoomControl.ZoomPercentageProperty, new Binding("EditorViewModel.ZoomPercentage"));
            // The zoom control is wrapped directly instead of through `CreateContainer`, so it
            // does not get the 4-pixel left margin the other toolbar items have.
            commandBar.PrimaryCommands.Add(new CommandBarElementContainer { Content = zoomControl });

            // Dialog buttons
            var dialogButtons = new StackPanel {
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            root.Children.Add(dialogButtons);
            DockPanel.SetDock(dialogButtons, Dock.Bottom);

            var okButton = CreateDialogButton(serviceProvider, "OkCommand", "OK");
            // The `accent` style class marks OK as the primary dialog action. Cancel keeps the
            // default look.
            okButton.Classes.Add("accent");
            dialogButtons.Children.Add(okButton);
            dialogButtons.Children.Add(CreateDialogButton(serviceProvider, "CancelCommand", "Cancel"));

            // Main area
            var splitView = new SplitView {
                Margin = new Thickness(0, -2, 0, -2),
                ClipToBounds = false,
                DisplayMode = SplitViewDisplayMode.CompactInline,
                OpenPaneLength = 230,
                PanePlacement = SplitViewPanePlacement.Right
            };
            splitView.Bind(SplitView.IsPaneOpenProperty, new Binding("EditorViewModel.IsPropertyDrawerOpen"));
            root.Children.Add(splitView);

            var propertiesCard = new Card {
                Margin = new Thickness(2),
                HeaderPadding = new Thickness(1, 6, 1, 6),
                InsideClipping = true
            };
            SetTranslated(propertiesCard, Card.TitleProperty, "Properties", serviceProvider);
            splitView.Pane = propertiesCard;

            var inspectorButton = new Button {
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            inspectorButton.Bind(Button.CommandProperty, new Binding("EditorViewModel.ToggleInspectorCommand"));
            inspectorButton.SetValue(StyledElement.ThemeProperty, FindResource(view, "TransparentButton"));
            var inspectorIcon = new Icon {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 24
            };
            // The icon is also stream-bound, so it follows the drawer toggle state as the view
            // model pushes new values.
            inspectorIcon.Bind(Icon.ValueProperty, new Binding("EditorViewModel.ToggleInspectorIcon^"));
            inspectorButton.Content = inspectorIcon;
            // The toggle button sits in the card's switch slot. This lets the drawer be opened or
            // closed from its own header.
            propertiesCard.SwitchViewContent = inspectorButton;

            var propertiesView = new EditorPropertiesView();
            // The properties view and the editor view further down both take `EditorViewModel` as
            // their data context. They share one editor model with the toolbar's insert, undo and
            // zoom bindings.
            propertiesView.Bind(StyledElement.DataContextProperty, new Binding("EditorViewModel"));
            propertiesCard.Content = propertiesView;

            var contentGrid = new Grid();
            // The two star columns split the width that remains after the fixed 5-pixel splitter
            // column in a 0.6 to 1 ratio. For example, 805 pixels leaves 800, giving 300 for the
            // files and 500 for the preview. Each side keeps at least 100 pixels when the splitter
            // is dragged.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0.6, GridUnitType.Star)) { MinWidth = 100 });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5, GridUnitType.Pixel)));
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 100 });
            splitView.Content = contentGrid;

            // Demo files
            var filesCard = new Card {
                Name = "FilesCard",
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(16),
                InsideClipping = true
            };
            // Registering the card by name lets code resolve `FilesCard` through the view's name
            // scope once it is completed at the end of `Populate`.
            nameScope.Register("FilesCard", filesCard);
            SetTranslated(filesCard, Card.TitleProperty, "DemoFiles", serviceProvider);
            Grid.SetColumn(filesCard, 0);
            // The card's command opens the file manager, bound on the view's own data context
            // rather than on `Instrument`.
            filesCard.Bind(Card.CommandProperty, new Binding("FileManagerOpenCommand"));
            contentGrid.Children.Add(filesCard);

            var demoFiles = new TableListBox();
            demoFiles.Classes.Add("stripe");
            // Making the list a shared size scope lets the header columns' `SharedSizeGroup` names
            // line up with any columns inside the scope that use the same names.
            Grid.SetIsSharedSizeScope(demoFiles, true);
            demoFiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Instrument.SelectedDemoFiles"));
            ScrollViewer.SetHorizontalScrollBarVisibility(demoFiles, ScrollBarVisibility.Disabled);
            // Both scroll bars are turned off on the list. Its rows are sized and clipped by the
            // surrounding card instead of scrolling inside the list.
            ScrollViewer.SetVerticalScrollBarVisibility(demoFiles, ScrollBarVisibility.Disabled);
            demoFiles.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Instrument.SelectedDemoFile"));
            demoFiles.HeaderContent = CreateDemoFilesHeader(serviceProvider);
            // The `AddFiles` placeholder is shown in the list's place when it has no items.
            demoFiles.PlaceholderContent = new AddFiles {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var dropBehavior = new ContextDropBehavior();
            // An empty `Binding` with `demoFiles` as anchor passes the list's data context itself
            // to the behavior as its context. The handler resource then receives that object for
            // each drop.
            dropBehavior.Bind(ContextDropBehaviorBase.ContextProperty, new Binding(), demoFiles);
            dropBehavior.SetValue(ContextDropBehavior.HandlerProperty, FindResource(view, "FilesDropHandler"));
            Interaction.GetBehaviors(demoFiles).Add(dropBehavior);

            // The gestures "Delete" and "Back" are both mapped, so either the Delete or the
            // Backspace key removes the selected demo files.
            demoFiles.KeyBindings.Add(CreateDeleteKeyBinding(demoFiles, "Delete"));
            demoFiles.KeyBindings.Add(CreateDeleteKeyBinding(demoFiles, "Back"));

            demoFiles.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildDemoFileItemTemplate(serviceProvider));
            filesCard.Content = demoFiles;

            var splitter = new GridSplitter {
                MinWidth = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFFD0D0D0)
            };
            Grid.SetColumn(splitter, 1);
            contentGrid.Children.Add(splitter);

            // Preview
            var previewCard = new Card {
                Name = "PreviewCard",
                Margin = new Thickness(0, 2, 2, 2),
                Padding = new Thickness(16, 8, 16, 8),
                VerticalAlignment = VerticalAlignment.Stretch,
                InsideClipping = true
            };
            // Registered for the same reason as `FilesCard`, so `PreviewCard` can be found by name
            // after the scope completes.
            nameScope.Register("PreviewCard", previewCard);
            SetTranslated(previewCard, Card.TitleProperty, "Preview", serviceProvider);
            Grid.SetColumn(previewCard, 2);
            contentGrid.Children.Add(previewCard);

            var previewDock = new DockPanel { Margin = new Thickness(0) };
            previewCard.Content = previewDock;

            var pageNavigation = new StackPanel {
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            DockPanel.SetDock(pageNavigation, Dock.Bottom);
            // The navigation row appears only while a preview exists. Together with the two bound
            // text blocks it reads as "current / count", for example "3 / 12".
            pageNavigation.Bind(Visual.IsVisibleProperty, new Binding("HasPreview^"));
            previewDock.Children.Add(pageNavigation);

            pageNavigation.Children.Add(CreatePageButton(view, serviceProvider, new Thickness(0, 0, 1, 0), "mdi-chevron-left", "GoToPreviousPageCommand", "PreviousPage"));

            var currentPage = new TextBlock {
                Margin = new Thickness(2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            currentPage.Bind(TextBlock.TextProperty, new Binding("Instrument.CurrentPage"));
            pageNavigation.Children.Add(currentPage);

            pageNavigation.Children.Add(new TextBlock {
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "/"
            });

            var pageCount = new TextBlock {
                Margin = new Thickness(0, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The count comes from the selected demo file, while the current page comes from
            // `Instrument`. If no file is selected, the count path has no value to show.
            pageCount.Bind(TextBlock.TextProperty, new Binding("Instrument.SelectedDemoFile.PageCount"));
            pageNavigation.Children.Add(pageCount);

            pageNavigation.Children.Add(CreatePageButton(view, serviceProvider, new Thickness(1, 0, 0, 0), "mdi-chevron-right", "GoToNextPageCommand", "NextPage"));

            // The placeholder and the editor are stacked in the same plain `Panel`, overlapping
            // each other. The complementary `HasNoPreview` and `HasPreview` streams decide which
            // one is visible.
            var previewArea = new Panel { Background = new ImmutableSolidColorBrush(0xFF808080) };
            previewDock.Children.Add(previewArea);

            var previewPlaceholder = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // This placeholder shows only while `HasNoPreview` is true. It stays hidden whenever
            // the editor panel below is visible.
            previewPlaceholder.Bind(Visual.IsVisibleProperty, new Binding("HasNoPreview^"));
            previewPlaceholder.Children.Add(new Icon {
                FontSize = 32,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                Value = "mdi-file-image"
            });
            var placeholderText = new TextBlock {
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            // The placeholder text is centered and wraps, so the localized message stays readable
            // in a narrow preview column.
            SetTranslated(placeholderText, TextBlock.TextProperty, "PreviewWillAppearHere", serviceProvider);
            previewPlaceholder.Children.Add(placeholderText);
            previewArea.Children.Add(previewPlaceholder);

            var editorPanel = new Panel();
            // The editor view is wrapped in its own panel so visibility is switched on the
            // wrapper. The editor's `DataContext` binding is left untouched.
            editorPanel.Bind(Visual.IsVisibleProperty, new Binding("HasPreview^"));
            var editorView = new EditorView();
            editorView.Bind(StyledElement.DataContextProperty, new Binding("EditorViewModel"));
            editorPanel.Children.Add(editorView);
            previewArea.Children.Add(editorPanel);

            // The scope is attached to the view and then completed. Both registrations above must
            // already be done at this point.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// `CommandBar` primary commands accept only command bar elements, so plain controls are
        /// wrapped here. Each wrapper adds a 4-pixel left gap between neighbors.
        /// </summary>
        private static CommandBarElementContainer CreateContainer(Control content) {
            return new CommandBarElementContainer {
                Margin = new Thickness(4, 0, 0, 0),
                Content = content
            };
        }

        /// <summary>
        /// The key is a translation key, not display text. `SetTranslated` turns it into the shown
        /// string or a binding to it.
        /// </summary>
        private static TextBlock CreateToolbarLabel(IServiceProvider serviceProvider, string key) {
            var label = new TextBlock {
                Margin = new Thickness(0),
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center
            };
            SetTranslated(label, TextBlock.TextProperty, key, serviceProvider);
            return label;
        }

        /// <summary>
        /// `commandPath` is a binding path on the data context, and `toolTipKey` is a translation
        /// key. `iconLeftMargin` shifts only the icon, not the button.
        /// </summary>
        private static Button CreateToolButton(PageTemplateSettingsEditView view, IServiceProvider serviceProvider, string commandPath, string toolTipKey, string icon, double iconLeftMargin, bool insertsElement) {
            var button = new Button {
                Margin = new Thickness(0),
                Padding = new Thickness(5)
            };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            // Insert tools send `true` as their command parameter and are enabled only while
            // `IsEditMode` is true. Other tools skip both settings.
            if (insertsElement) {
                button.CommandParameter = true;
                button.Bind(InputElement.IsEnabledProperty, new Binding("IsEditMode"));
            }
            // The theme is looked up each time a button is built. It comes from the view's
            // resources if present, otherwise from the application's.
            button.SetValue(StyledElement.ThemeProperty, FindResource(view, "TransparentButton"));
            SetTranslated(button, ToolTip.TipProperty, toolTipKey, serviceProvider);
            // Icons are set to 24 points and vertically centered so all tool buttons in the row
            // line up.
            button.Content = new Icon {
                Margin = new Thickness(iconLeftMargin, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 24,
                Value = icon
            };
            return button;
        }

        /// <summary>
        /// Dialog buttons get 2 pixels on each side, so two neighbors end up 4 pixels apart.
        /// </summary>
        private static Button CreateDialogButton(IServiceProvider serviceProvider, string commandPath, string textKey) {
            var button = new Button { Margin = new Thickness(2, 0, 2, 0) };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            var text = new TextBlock();
            SetTranslated(text, TextBlock.TextProperty, textKey, serviceProvider);
            button.Content = text;
            return button;
        }

        /// <summary>
        /// Unlike the tool buttons, the icon is attached through `IconAttached.SetIcon` rather than
        /// placed as content. The button's `FontSize` of 24 sets the icon size.
        /// </summary>
        private static Button CreatePageButton(PageTemplateSettingsEditView view, IServiceProvider serviceProvider, Thickness margin, string icon, string commandPath, string toolTipKey) {
            var button = new Button {
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Center
            };
            IconAttached.SetIcon(button, icon);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.FontSize = 24;
            button.SetValue(StyledElement.ThemeProperty, FindResource(view, "TransparentButton"));
            SetTranslated(button, ToolTip.TipProperty, toolTipKey, serviceProvider);
            return button;
        }

        /// <summary>
        /// The header grid puts its columns in the shared size groups A, C and E within the scope
        /// set on the demo file list. A starts at 450 pixels, C is a 1-pixel splitter column, and E
        /// takes what is left.
        /// </summary>
        private static Grid CreateDemoFilesHeader(IServiceProvider serviceProvider) {
            var header = new Grid {
                RowDefinitions = new RowDefinitions { new RowDefinition(1, GridUnitType.Star) }
            };
            header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(450, GridUnitType.Pixel)) { SharedSizeGroup = "A" });
            header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Pixel)) { SharedSizeGroup = "C" });
            header.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "E" });

            var selectAll = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(selectAll, 0);
            // The `topLabel` class is added to the panel, the check box and the text, so header
            // styles can target each of them.
            selectAll.Classes.Add("topLabel");
            header.Children.Add(selectAll);

            var selectAllCheckBox = new CheckBox { HorizontalAlignment = HorizontalAlignment.Left };
            selectAllCheckBox.Classes.Add("topLabel");
            selectAllCheckBox.Bind(Button.CommandProperty, new Binding("ToggleSelectAllCommand"));
            // The command parameter is bound to the check box's own `IsChecked`. When clicked, a
            // toggle button flips its state before running its command, so the parameter carries
            // the new checked value.
            selectAllCheckBox.Bind(Button.CommandParameterProperty, new Binding("IsChecked") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            // The checked state is also bound to `Instrument.SelectAllCheckboxState`. This keeps
            // the box in step when the selection changes elsewhere.
            selectAllCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Instrument.SelectAllCheckboxState"));
            selectAll.Children.Add(selectAllCheckBox);

            var selectAllText = new TextBlock();
            selectAllText.Classes.Add("topLabel");
            SetTranslated(selectAllText, TextBlock.TextProperty, "SelectAll", serviceProvider);
            selectAll.Children.Add(selectAllText);

            // The `list` class selects the splitter style used in list headers. This splitter sits
            // in the 1-pixel shared column C.
            var splitter = new GridSplitter();
            Grid.SetColumn(splitter, 1);
            splitter.Classes.Add("list");
            header.Children.Add(splitter);

            return header;
        }

        /// <summary>
        /// A `KeyBinding` is not part of the visual tree, so the command binding is anchored to
        /// `demoFiles` to resolve against the list's data context.
        /// </summary>
        private static KeyBinding CreateDeleteKeyBinding(TableListBox demoFiles, string gesture) {
            var keyBinding = new KeyBinding();
            keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DeleteSelectedDemoFilesCommand"), demoFiles);
            // `KeyGesture.Parse` reads key names, so the "Delete" and "Back" arguments become
            // those single keys.
            keyBinding.Gesture = KeyGesture.Parse(gesture);
            return keyBinding;
        }

        /// <summary>
        /// The translation markup extension is evaluated in code. If it returns a binding, the
        /// property is bound so the text can follow later changes. Any other result is set once as
        /// a fixed value.
        /// </summary>
        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider) {
            object value = new Translation(key).ProvideValue(serviceProvider);
            if (value is IBinding binding) {
                target.Bind(property, binding);
            } else {
                target.SetValue(property, value);
            }
        }

        /// <summary>
        /// The view's own resources and their ancestors are searched first. Only when nothing is
        /// found there does the lookup fall back to the current application, which yields null when
        /// no application exists.
        /// </summary>
        private static object FindResource(PageTemplateSettingsEditView view, string key) {
            if (view.TryFindResource(key, out var value)) {
                return value;
            }
            return Application.Current?.FindResource(key);
        }
    }
}
