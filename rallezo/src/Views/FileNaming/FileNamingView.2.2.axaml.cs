/*
 * Builds this view's whole visual tree in code. BuildLayout first registers converters and other
 * resources on the control and adds its styles. It then fills a DockPanel with a bottom rename
 * bar, a top instrumentation bar and a three-column grid holding the Work, Instrumentation and
 * Files cards. The builders that name controls all register them in one shared NameScope, which
 * BuildLayout attaches to the control and completes only after every child exists. Nearly every
 * value is a binding to a path on the DataContext, so layout, visibility, column widths and
 * commands are all driven from view-model properties. Translated text goes through SetTranslated,
 * and themes and converters are looked up through FindStaticResource.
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
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Lang;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;
using System;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming
{
    public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
    {
        /// <summary>
        /// Built once and shared by every highlight style that AddTransparentHighlightStyles adds;
        /// an immutable brush can be reused across all of those styles and lists.
        /// </summary>
        private static readonly IBrush TransparentHighlightBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

        /// <summary>
        /// Resources are added before any builder runs because the builders read them back through
        /// FindStaticResource. Examples are NullBlocker for the starting value, EnumToBoolConverter
        /// for the sort buttons and ItemsListBoxDropHandler for the files list. If these were added
        /// later, those lookups would fall through to the application resources or return null.
        /// </summary>
        private void BuildLayout()
        {
            // A single scope shared by every builder below, so each registered name must be
            // distinct across the whole view.
            var nameScope = new NameScope();

            // These keys are the ones looked up later by name; a converter that is missing or
            // misnamed would make the "as IValueConverter" casts in the builders yield null.
            Resources.Add("EnumToBoolConverter", BuildEnumToBoolConverter());
            Resources.Add("ComparisonConverter", BuildComparisonConverter());
            Resources.Add("BrushColourConverter", BuildBrushColourConverter());
            Resources.Add("GridLengthConverter", BuildGridLengthConverter());
            Resources.Add("InverseBooleanConverter", BuildInverseBooleanConverter());
            Resources.Add("LinearValueConverter", BuildLinearValueConverter());
            Resources.Add("BitmapStreamConverter", BuildBitmapStreamConverter());
            Resources.Add("ItemsListBoxDropHandler", BuildItemsListBoxDropHandler());
            Resources.Add("NullBlocker", BuildNullBlocker());
            Resources.Add("DotFillBrush", BuildDotFillBrush());
            Resources.Add("FlatIconFont", BuildFlatIconFont());

            // The negative bottom margin of -2 pulls whatever follows a "label" TextBlock 2 px
            // closer to it.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 8, 0, -2)),
                },
            });
            // Any CommandBarButton in this control that carries the QuickInstrumentation class
            // gets its Command bound to SetQuickInstrumentation on its own DataContext, so such
            // buttons need only the class to act.
            Styles.Add(new Style(x => x.OfType<FluentAvalonia.UI.Controls.CommandBarButton>().Class("QuickInstrumentation"))
            {
                Setters =
                {
                    new Setter(Button.CommandProperty, new Binding("SetQuickInstrumentation")),
                },
            });
            // These are only style defaults. All three cards built below set HeaderPadding locally
            // to 4, and a local value outranks a style setter, so the 16,8 header padding applies
            // only to Cards that leave it unset.
            Styles.Add(new Style(x => x.OfType<Card>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 22d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                    new Setter(Card.HeaderPaddingProperty, new Thickness(16, 8, 16, 8)),
                },
            });

            // With LastChildFill the last child added takes all remaining space, so the order of
            // the Children.Add calls below decides the layout.
            var root = new DockPanel
            {
                Margin = new Thickness(24, 8, 24, 16),
                LastChildFill = true,
            };
            Content = root;

            // Rename bar docks at the bottom, instrumentation bar at the top, and the responsive
            // grid, added last, fills the space between them.
            root.Children.Add(BuildRenameBar());
            root.Children.Add(BuildInstrumentationBar(nameScope));
            root.Children.Add(BuildResponsiveGrid(nameScope));

            // Complete ends registration, so every Register call has to happen inside the builders
            // above, before this line.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Right-aligned row docked at the bottom. A progress bar with range 0 to 100 is bound to
        /// Progress, so a value of 50 fills half its 200 px width. Beside it an accent button
        /// invokes the RenameFiles command.
        /// </summary>
        private Control BuildRenameBar()
        {
            var bar = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Orientation = Orientation.Horizontal,
            };
            DockPanel.SetDock(bar, Dock.Bottom);

            bar.Children.Add(new ProgressBar
            {
                Width = 200,
                Height = 8,
                Margin = new Thickness(8),
                Maximum = 100,
                Minimum = 0,
                [!RangeBase.ValueProperty] = new Binding("Progress"),
            });

            // Kept in a variable so its translated text can be set before it is nested inside the
            // button content.
            var label = new TextBlock { Margin = new Thickness(4, 0, 0, 0) };
            SetTranslated(label, TextBlock.TextProperty, "RenameFiles");

            bar.Children.Add(new Button
            {
                Classes = { "accent" },
                [!Button.CommandProperty] = new Binding("RenameFiles"),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Icon { FontSize = 18, Value = "cus-name-files" },
                        label,
                    },
                },
            });

            return bar;
        }

        /// <summary>
        /// Vertical stack holding, in order, the database search view, a toolbar with the
        /// instrumentation text box and its delete button, and a toolbar holding the
        /// quick-instrumentation command bar.
        /// </summary>
        private Control BuildInstrumentationBar(INameScope nameScope)
        {
            var bar = new StackPanel();
            DockPanel.SetDock(bar, Dock.Top);

            var databaseSearch = new DatabaseSearchView
            {
                [!StyledElement.DataContextProperty] = new Binding("DatabaseSearch"),
            };
            DockPanel.SetDock(databaseSearch, Dock.Top);
            bar.Children.Add(databaseSearch);

            // Text is bound two-way to Instrumentation; typed text also reaches SetInstrumentation
            // through the KeyUp trigger below.
            var instrumentationBox = new TextBox
            {
                Name = "txtInstrumentation",
                Margin = new Thickness(0, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!TextBox.TextProperty] = new Binding("Instrumentation"),
            };
            nameScope.Register("txtInstrumentation", instrumentationBox);
            Grid.SetColumn(instrumentationBox, 0);
            SetTranslated(instrumentationBox, TextBox.WatermarkProperty, "Instrumentation");

            // The action is not a control, so Anchored ties its command binding to the text box's
            // DataContext. The parameter binding reads the box's Text directly, so each key
            // release sends the whole current text rather than the key pressed. Typing "ab"
            // invokes the command with "a", then with "ab".
            var setInstrumentation = new InvokeCommandAction
            {
                [!InvokeCommandAction.CommandProperty] = Anchored("SetInstrumentation", instrumentationBox),
                [!InvokeCommandAction.CommandParameterProperty] = new Binding(nameof(TextBox.Text)) { Source = instrumentationBox },
            };
            // Fires on every KeyUp, including keys that do not change the text, such as arrows, so
            // the command can receive the same text more than once.
            var keyUpTrigger = new EventTriggerBehavior
            {
                EventName = "KeyUp",
                SourceObject = instrumentationBox,
            };
            keyUpTrigger.Actions.Add(setInstrumentation);
            Interaction.GetBehaviors(instrumentationBox).Add(keyUpTrigger);

            // Sits in the Auto column to the right of the star-width text box and invokes
            // DeleteInstrumentation, the same command the Instrumentation card's button uses.
            var deleteButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Theme = FindTheme("TransparentButton"),
                [!Button.CommandProperty] = new Binding("DeleteInstrumentation"),
                Content = new Icon
                {
                    Margin = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 18,
                    Value = "mdi-delete",
                },
            };
            Grid.SetColumn(deleteButton, 1);

            bar.Children.Add(new Toolbar
            {
                Content = new Grid
                {
                    Margin = new Thickness(0, 8, 0, 8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { instrumentationBox, deleteButton },
                },
            });

            // Created here with no commands; registering its name makes it reachable through the
            // view's name scope.
            var quickInstrumentations = new FluentAvalonia.UI.Controls.CommandBar
            {
                Name = "QuickInstrumentationsCommandBar",
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                DefaultLabelPosition = FluentAvalonia.UI.Controls.CommandBarDefaultLabelPosition.Right,
            };
            nameScope.Register("QuickInstrumentationsCommandBar", quickInstrumentations);
            bar.Children.Add(new Toolbar { Content = quickInstrumentations });

            return bar;
        }

        /// <summary>
        /// The grid's Bounds flow one way to ResponsiveGridBounds, so the view model receives the
        /// grid's size whenever layout changes it. Column widths, card columns, spans and
        /// visibility are then all read back from view-model properties.
        /// </summary>
        private Control BuildResponsiveGrid(INameScope nameScope)
        {
            var grid = new Grid
            {
                Name = "ResponsiveGrid",
                RowDefinitions = new RowDefinitions("*"),
            };
            nameScope.Register("ResponsiveGrid", grid);
            // Bounds cannot be set from a binding; OneWayToSource is the mode that only pushes the
            // control's value out to the source.
            grid.Bind(Visual.BoundsProperty, new Binding("ResponsiveGridBounds", BindingMode.OneWayToSource));

            // The array order fixes the column indices: 0 for work, 1 for instrumentation and 2
            // for files. ColumnDefinition is not a control, so each width binding is anchored to
            // the grid to take its DataContext.
            foreach (var widthPath in new[] { "WorkColumnWidth", "InstrumentationColumnWidth", "FilesColumnWidth" })
            {
                var column = new ColumnDefinition();
                column.Bind(ColumnDefinition.WidthProperty, Anchored(widthPath, grid));
                grid.ColumnDefinitions.Add(column);
            }

            // Work stays in column 0 with a bound span, Instrumentation has a bound column, and
            // Files has both column and span bound. For example, FilesCardGridColumn 1 with
            // FilesCardColumnSpan 2 makes the files card cover columns 1 and 2.
            grid.Children.Add(BuildWorkCard(nameScope));
            grid.Children.Add(BuildInstrumentationCard(nameScope));
            grid.Children.Add(BuildFilesCard(nameScope));

            return grid;
        }

        private Control BuildWorkCard(INameScope nameScope)
        {
            // The card's own DataContext is the view model, while its WorkView content is rebound
            // to the WorkViewModel property. The header button runs WorkCardButtonCommand, and the
            // switch button is visible only when IsWorkSwitchViewVisible is true.
            var workCard = new Card
            {
                Name = "WorkCard",
                Margin = new Thickness(2, 4, 2, 4),
                Padding = new Thickness(8, 8, 2, 8),
                HeaderPadding = new Thickness(4),
                [!Grid.ColumnSpanProperty] = new Binding("WorkCardColumnSpan"),
                [!Card.CommandProperty] = new Binding("WorkCardButtonCommand"),
                [!Visual.IsVisibleProperty] = new Binding("IsWorkCardVisible"),
                SwitchViewContent = BuildSwitchContentButton("WorkCardSwitchContent", "IsWorkSwitchViewVisible", nameScope),
                Content = new WorkView
                {
                    [!StyledElement.DataContextProperty] = new Binding("WorkViewModel"),
                },
            };
            nameScope.Register("WorkCard", workCard);
            SetTranslated(workCard, Card.TitleProperty, "Work");
            Grid.SetColumn(workCard, 0);

            return workCard;
        }

        private Control BuildInstrumentationCard(INameScope nameScope)
        {
            // The header command is DeleteInstrumentation, shared with the delete button in the
            // instrumentation bar.
            var instrumentationCard = new Card
            {
                Name = "InstrumentationCard",
                Margin = new Thickness(2, 4, 2, 4),
                Padding = new Thickness(8, 8, 2, 8),
                HeaderPadding = new Thickness(4),
                [!Grid.ColumnProperty] = new Binding("InstrumentationCardGridColumn"),
                [!Card.CommandProperty] = new Binding("DeleteInstrumentation"),
                [!Visual.IsVisibleProperty] = new Binding("IsInstrumentationCardVisible"),
            };
            nameScope.Register("InstrumentationCard", instrumentationCard);
            SetTranslated(instrumentationCard, Card.TitleProperty, "Instrumentation");
            instrumentationCard.SwitchViewContent = BuildSwitchContentButton("InstrumentationCardSwitchContent", "IsInstrumentationSwitchViewVisible", nameScope);

            // The template discards both of its arguments and builds a new control per item with
            // BuildInstrumentationItem. That control's bindings therefore resolve against the item
            // the container assigns as its DataContext.
            var instrumentationList = new ListBox
            {
                Name = "Instrumentation",
                Margin = new Thickness(0),
                Padding = new Thickness(0, 0, 12, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!ItemsControl.ItemsSourceProperty] = new Binding("Instrumentations"),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildInstrumentationItem()),
            };
            nameScope.Register("Instrumentation", instrumentationList);
            // Lets Grid columns inside the items that use a SharedSizeGroup take one common width,
            // so columns line up from item to item.
            Grid.SetIsSharedSizeScope(instrumentationList, true);

            instrumentationList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });
            // Must follow the item style above, since both add to the same list's Styles and these
            // target parts inside the item template.
            AddTransparentHighlightStyles(instrumentationList);

            instrumentationCard.Content = instrumentationList;
            return instrumentationCard;
        }

        /// <summary>
        /// Adds one style per pseudo-class combination, each setting the background of a template
        /// part to the shared transparent brush. ContentPresenter gets five combinations. Border
        /// gets four, since the list for Border has no selected+focus+pointerover entry.
        /// </summary>
        private static void AddTransparentHighlightStyles(ListBox listBox)
        {
            var presenterStates = new[]
            {
                new[] { ":pointerover" },
                new[] { ":selected" },
                new[] { ":selected", ":focus" },
                new[] { ":selected", ":pointerover" },
                new[] { ":selected", ":focus", ":pointerover" },
            };
            foreach (var states in presenterStates)
            {
                // For states {":selected", ":focus"} this selects ListBoxItem:selected:focus
                // /template/ ContentPresenter.
                listBox.Styles.Add(new Style(x => ItemTemplatePart(x, states).OfType<ContentPresenter>())
                {
                    Setters = { new Setter(ContentPresenter.BackgroundProperty, TransparentHighlightBrush) },
                });
            }

            var borderStates = new[]
            {
                new[] { ":pointerover" },
                new[] { ":selected" },
                new[] { ":selected", ":focus" },
                new[] { ":selected", ":pointerover" },
            };
            foreach (var states in borderStates)
            {
                listBox.Styles.Add(new Style(x => ItemTemplatePart(x, states).OfType<Border>())
                {
                    Setters = { new Setter(Border.BackgroundProperty, TransparentHighlightBrush) },
                });
            }
        }

        /// <summary>
        /// Starts from the selector the Style lambda passes in, which may be null at the root, and
        /// appends each state in turn. A leading colon in a Class name adds a pseudo-class, and
        /// Template() then moves the match into the item's control template.
        /// </summary>
        private static Selector ItemTemplatePart(Selector? selector, string[] states)
        {
            var item = selector.OfType<ListBoxItem>();
            foreach (var state in states)
            {
                item = item.Class(state);
            }
            return item.Template();
        }

        /// <summary>
        /// Both file lists sit side by side in one grid inside a single vertical ScrollViewer, so
        /// the original names and the new names scroll together. The splitter between them resizes
        /// the two halves.
        /// </summary>
        private Control BuildFilesCard(INameScope nameScope)
        {
            var filesCard = new Card
            {
                Name = "FilesCard",
                Margin = new Thickness(2, 4, 2, 4),
                Padding = new Thickness(16, 8, 0, 8),
                HeaderPadding = new Thickness(4),
                [!Grid.ColumnProperty] = new Binding("FilesCardGridColumn"),
                [!Grid.ColumnSpanProperty] = new Binding("FilesCardColumnSpan"),
                [!Card.CommandProperty] = new Binding("FilesCardButtonCommand"),
                [!Visual.IsVisibleProperty] = new Binding("IsFilesCardVisible"),
            };
            nameScope.Register("FilesCard", filesCard);
            SetTranslated(filesCard, Card.TitleProperty, "Files");

            filesCard.TitleSuffixContent = BuildFilesTitleSuffix();
            filesCard.SwitchViewContent = BuildSwitchContentButton("FilesCardSwitchContent", "IsFilesSwitchViewVisible", nameScope);

            var filesScrollViewer = new ScrollViewer
            {
                Name = "FilesScrollViewer",
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            nameScope.Register("FilesScrollViewer", filesScrollViewer);

            var filesGrid = new Grid();
            // Columns are star, 5 px and star, so the two lists start at equal width. MinWidth 100
            // stops the splitter from shrinking either side below 100 px.
            filesGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 100 });
            filesGrid.ColumnDefinitions.Add(new ColumnDefinition(5, GridUnitType.Pixel));
            filesGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 100 });

            // Placed in the 5 px middle column; centred with MinWidth 1, it takes only part of
            // that column.
            var splitter = new GridSplitter
            {
                MinWidth = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFFD0D0D0u),
            };
            Grid.SetColumn(splitter, 1);
            filesGrid.Children.Add(splitter);

            // The add-files panel goes into column 0 and the new-files panel into column 2. Both
            // get the outer scroll viewer, so their overlays can follow its offset.
            filesGrid.Children.Add(BuildAddFilesPanel(filesScrollViewer, nameScope));
            filesGrid.Children.Add(BuildNewFilesPanel(filesScrollViewer, nameScope));

            filesScrollViewer.Content = filesGrid;
            filesCard.Content = filesScrollViewer;
            return filesCard;
        }

        /// <summary>
        /// Header extras for the files card, in order: a caption and a starting-number box, both
        /// shown only while IsCustomStartingValueVisible is true, then a section filter toggle
        /// bound to FileSorter and a pair of sort-order radio buttons.
        /// </summary>
        private Control BuildFilesTitleSuffix()
        {
            var startCaption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Classes = { "caption" },
                [!Visual.IsVisibleProperty] = new Binding("IsCustomStartingValueVisible"),
            };
            GridExtra.Avalonia.ResponsiveGrid.SetSM(startCaption, 12);
            GridExtra.Avalonia.ResponsiveGrid.SetXS(startCaption, 12);
            SetTranslated(startCaption, TextBlock.TextProperty, "StartPwoAt");

            // Minimum 0 with step 1 keeps the spinner at whole non-negative steps. The value
            // passes through the NullBlocker resource; if that lookup fails, the cast yields null
            // and the binding runs without a converter.
            var startValue = new NumericUpDown
            {
                Margin = new Thickness(2, 0, 0, 0),
                Increment = 1,
                Minimum = 0,
                [!Visual.IsVisibleProperty] = new Binding("IsCustomStartingValueVisible"),
                [!NumericUpDown.ValueProperty] = new Binding("CustomStartingValue")
                {
                    Converter = FindStaticResource("NullBlocker") as IValueConverter,
                },
            };
            GridExtra.Avalonia.ResponsiveGrid.SetSM(startValue, 12);
            GridExtra.Avalonia.ResponsiveGrid.SetXS(startValue, 12);
            SetTranslated(startValue, ToolTip.TipProperty, "StartPlayerWithinOrchestraNumberFrom");

            var filterButton = new SectionFilterToggleSplitButton
            {
                Margin = new Thickness(4, 0, 0, 0),
                [!SectionFilterToggleSplitButton.SelectedFiltersProperty] = new Binding("FileSorter"),
            };
            SetTranslated(filterButton, ToolTip.TipProperty, "Filter");

            return new StackPanel
            {
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
                Orientation = Orientation.Horizontal,
                Children =
                {
                    startCaption,
                    startValue,
                    filterButton,
                    BuildSortOrderButton(new Thickness(4, 0, 0, 0), "LeftCornerRadiusFilterConverter", FileOrder.Score, "ScoreOrder", "cus-score-order-sort"),
                    BuildSortOrderButton(new Thickness(0), "RightCornerRadiusFilterConverter", FileOrder.Alphabetical, "AlphabeticalOrder", "mdi-sort-alphabetical-ascending"),
                },
            };
        }

        /// <summary>
        /// All sort buttons share the group FileSortOrder, so checking one unchecks the other.
        /// IsChecked goes through EnumToBoolConverter with this button's FileOrder as the
        /// parameter. The corner radius binding has no path: it feeds the ControlCornerRadius
        /// resource itself through the converter named by cornerConverterKey, so the pair shape
        /// their corners from one resource. The Score button gets a left margin of 4 and the
        /// Alphabetical button 0, so the two sit flush.
        /// </summary>
        private RadioButton BuildSortOrderButton(Thickness margin, string cornerConverterKey, FileOrder order, string toolTipKey, string icon)
        {
            var button = new RadioButton
            {
                Height = 30,
                Margin = margin,
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Stretch,
                GroupName = "FileSortOrder",
                [!TemplatedControl.CornerRadiusProperty] = new Binding
                {
                    Source = FindStaticResource("ControlCornerRadius"),
                    Converter = FindStaticResource(cornerConverterKey) as IValueConverter,
                },
                [!ToggleButton.IsCheckedProperty] = new Binding("Order")
                {
                    Converter = FindStaticResource("EnumToBoolConverter") as IValueConverter,
                    ConverterParameter = order,
                },
                Theme = FindTheme("TransparentToggleButtonRadioButton"),
                Content = new Icon
                {
                    Margin = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 18,
                    Value = icon,
                },
            };
            SetTranslated(button, ToolTip.TipProperty, toolTipKey);
            return button;
        }

        /// <summary>
        /// Holds an AddFiles prompt in a scrolling overlay above the Files list. The list is
        /// multi-select, accepts drops and removes the selected files on Delete or Backspace.
        /// </summary>
        private Control BuildAddFilesPanel(ScrollViewer filesScrollViewer, INameScope nameScope)
        {
            var addFilesPanel = new Panel { Name = "AddFilesPanel" };
            nameScope.Register("AddFilesPanel", addFilesPanel);
            Grid.SetColumn(addFilesPanel, 0);

            var addFiles = new AddFiles
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("IsAddFilesVisible"),
            };
            // The overlay has ZIndex 1, so it draws above the list even though the list is added
            // after it.
            addFilesPanel.Children.Add(BuildScrollingOverlay(addFilesPanel, filesScrollViewer, addFiles));

            // The list's own vertical scrolling is disabled below, so the outer FilesScrollViewer
            // does the vertical scrolling for both lists. Selected items are bound to
            // SelectedFiles.
            var files = new ListBox
            {
                Name = "Files",
                Margin = new Thickness(0, 0, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                Classes = { "stripe" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("Files"),
                [!ListBox.SelectedItemsProperty] = new Binding("SelectedFiles"),
                SelectionMode = SelectionMode.Multiple,
                ItemsPanel = new FuncTemplate<Panel>(BuildFilesItemsPanel),
                ItemTemplate = new FuncDataTemplate<FileViewModel>((_, _) => BuildFileItem()),
            };
            nameScope.Register("Files", files);
            DragDrop.SetAllowDrop(files, true);
            ScrollViewer.SetHorizontalScrollBarVisibility(files, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(files, ScrollBarVisibility.Disabled);

            // An empty path anchored to the list makes the drop context the list's DataContext
            // itself.
            var dropBehavior = new ContextDropBehavior
            {
                [!ContextDropBehaviorBase.ContextProperty] = Anchored(string.Empty, files),
            };
            // Set through SetValue because the handler comes back from the resource lookup as a
            // plain object.
            dropBehavior.SetValue(ContextDropBehavior.HandlerProperty, FindStaticResource("ItemsListBoxDropHandler"));
            Interaction.GetBehaviors(files).Add(dropBehavior);

            // Delete and Backspace both run RemoveSelectedFiles, anchored to the list so the key
            // binding uses the list's DataContext.
            files.KeyBindings.Add(new KeyBinding
            {
                Gesture = new KeyGesture(Key.Delete),
                [!KeyBinding.CommandProperty] = Anchored("RemoveSelectedFiles", files),
            });
            files.KeyBindings.Add(new KeyBinding
            {
                Gesture = new KeyGesture(Key.Back),
                [!KeyBinding.CommandProperty] = Anchored("RemoveSelectedFiles", files),
            });

            // Rows have the same fixed 40 px height as NewFiles rows. As the two lists scroll
            // together, a file and the entry beside it stay on one line.
            files.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(InputElement.IsHitTestVisibleProperty, true),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            addFilesPanel.Children.Add(files);
            return addFilesPanel;
        }

        /// <summary>
        /// Shows a placeholder overlay above a list bound to FormattedFiles. This list has no drop
        /// behaviour, key bindings or multiple selection.
        /// </summary>
        private Control BuildNewFilesPanel(ScrollViewer filesScrollViewer, INameScope nameScope)
        {
            var newFilesPanel = new Panel { Name = "NewFilesPanel" };
            nameScope.Register("NewFilesPanel", newFilesPanel);
            Grid.SetColumn(newFilesPanel, 2);

            var placeholderText = new TextBlock
            {
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            SetTranslated(placeholderText, TextBlock.TextProperty, "NewFileNamesWillAppearHere");

            // MaxWidth 150 forces the centred placeholder text to wrap instead of spreading across
            // the column.
            var placeholder = new StackPanel
            {
                MaxWidth = 150,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ZIndex = 1,
                [!Visual.IsVisibleProperty] = new Binding("IsNewFilesPlaceholderVisible"),
                Children =
                {
                    new Icon
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 32,
                        Value = "mdi-file-compare",
                    },
                    placeholderText,
                },
            };
            newFilesPanel.Children.Add(BuildScrollingOverlay(newFilesPanel, filesScrollViewer, placeholder));

            var newFiles = new ListBox
            {
                Name = "NewFiles",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Classes = { "stripe" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("FormattedFiles"),
                ItemsPanel = new FuncTemplate<Panel>(BuildNewFilesItemsPanel),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildNewFileItem()),
            };
            nameScope.Register("NewFiles", newFiles);
            ScrollViewer.SetHorizontalScrollBarVisibility(newFiles, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(newFiles, ScrollBarVisibility.Disabled);

            newFiles.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2, 4, 2)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            newFilesPanel.Children.Add(newFiles);
            return newFilesPanel;
        }

        // Keeps the overlay the size of the visible area and moves it along with the scroll offset.
        private static Panel BuildScrollingOverlay(Panel host, ScrollViewer scrollViewer, Control content)
        {
            // Width follows the host panel and height follows the scroll viewer, so the overlay
            // covers one screenful of its column. Its Y translation equals the scroll offset:
            // after scrolling down 200 px it is shifted down 200 px, back into view.
            return new Panel
            {
                [!Layoutable.WidthProperty] = new Binding("Bounds.Width") { Source = host },
                [!Layoutable.HeightProperty] = new Binding("Bounds.Height") { Source = scrollViewer },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                ZIndex = 1,
                RenderTransform = new TranslateTransform
                {
                    [!TranslateTransform.YProperty] = new Binding("Offset.Y") { Source = scrollViewer },
                },
                Children = { content },
            };
        }

        /// <summary>
        /// Runs SwitchContentCommand and shows the icon named by SwitchContent, both from the
        /// card's DataContext. Only its visibility path differs between cards.
        /// </summary>
        private Button BuildSwitchContentButton(string name, string visibilityPath, INameScope nameScope)
        {
            var button = new Button
            {
                Name = name,
                Padding = new Thickness(4),
                [!Button.CommandProperty] = new Binding("SwitchContentCommand"),
                [!Visual.IsVisibleProperty] = new Binding(visibilityPath),
                Theme = FindTheme("TransparentButton"),
                Content = new Icon
                {
                    Margin = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 24,
                    [!Icon.ValueProperty] = new Binding("SwitchContent"),
                },
            };
            nameScope.Register(name, button);
            return button;
        }

        /// <summary>
        /// DefaultAnchor lets a binding on a non-control target, such as a behaviour, action, key
        /// binding or column, take its DataContext from the anchor. The WeakReference does not keep
        /// the anchor alive.
        /// </summary>
        private static Binding Anchored(string path, Control anchor) =>
            new Binding(path) { DefaultAnchor = new WeakReference(anchor) };

        /// <summary>
        /// Runs the Translation markup extension from code with no service provider. If it returns
        /// a binding, the property is bound to it; otherwise the returned value is set once.
        /// </summary>
        private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var value = new Translation(key).ProvideValue(null);
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        /// <summary>
        /// Looks in this control's resources first and otherwise asks the application. The result
        /// is null if neither has the key or there is no current application.
        /// </summary>
        private object FindStaticResource(string key) =>
            this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        /// <summary>
        /// Yields null when the key is missing or holds something other than a ControlTheme;
        /// setting Theme to null leaves the control's default theme in place.
        /// </summary>
        private ControlTheme FindTheme(string key) => FindStaticResource(key) as ControlTheme;
    }
}
