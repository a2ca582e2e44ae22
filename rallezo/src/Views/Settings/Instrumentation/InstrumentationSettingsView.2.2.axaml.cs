/*
 * Builds the instrumentation settings view's visual tree in code rather than from markup. It
 * registers deferred resources, adds class-keyed styles, and places a scroll viewer holding two
 * cards. The first card is a striped table of quick instrumentations under a header grid with
 * named shared size groups. The second card is a six-row grid of symbol lists, each with an add
 * button. Text comes from SetTranslation, and list names are registered in a local NameScope that
 * is attached to the view only after EndInit.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using Projektanker.Icons.Avalonia;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrumentation {
    public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel> {
        /// <summary>
        /// The scope is created first so that AddSymbolRow can register each list by name while the
        /// tree is being built.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, InstrumentationSettingsView view) {
            var nameScope = new NameScope();
            // BeginInit is paired with EndInit at the end, so the view is marked initialized only
            // once the whole tree has been attached.
            view.BeginInit();

            var resources = (ResourceDictionary)view.Resources;
            // AddDeferred stores only the factory, which runs on the first lookup of the key
            // rather than here.
            resources.AddDeferred("NoopMultiValueConverter", CreateNoopMultiValueConverter);
            resources.AddDeferred("QuickInstrumentationsListBoxDropHandler", CreateQuickInstrumentationsDropHandler);
            resources.AddDeferred("IconFontFamily", CreateIconFontFamily);
            resources.AddDeferred("HexConverter", CreateHexConverter);

            // These styles match on class names, so they only reach elements that add them:
            // AddSymbolRow adds GridTextBlock, GridListBox and GridButton.
            view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("GridTextBlock")) {
                Setters = {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 2, 8, 2)),
                },
            });
            view.Styles.Add(new Style(x => x.OfType<TextBox>().Class("GridTextBox")) {
                Setters = {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 2, 8, 2)),
                },
            });
            // The ARGB value 0xFFF5F5F5 is a fully opaque light gray.
            view.Styles.Add(new Style(x => x.OfType<ListBox>().Class("GridListBox")) {
                Setters = {
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 2, 8, 2)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF5F5F5)),
                },
            });
            // Besides setting alignment, this style binds every GridButton's Command to
            // AddSymbolCommand on its DataContext; AddSymbolRow supplies the matching
            // CommandParameter.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("GridButton")) {
                Setters = {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Button.CommandProperty, new Binding("AddSymbolCommand")),
                },
            });

            var stackPanel = new StackPanel();
            view.Content = new ScrollViewer {
                Margin = new Thickness(16, 0, 8, 0),
                Padding = new Thickness(0, 0, 8, 0),
                Content = stackPanel,
            };

            // The fixed 400-pixel height keeps this card from growing with the number of rows.
            var quickInstrumentationsCard = new Card {
                Height = 400,
                Margin = new Thickness(8),
            };
            SetTranslation(quickInstrumentationsCard, Card.TitleProperty, "QuickInstrumentations", serviceProvider);
            // Grids inside this card that use the same SharedSizeGroup names share column widths,
            // which lets the header columns line up with other grids in the list.
            Grid.SetIsSharedSizeScope(quickInstrumentationsCard, true);
            stackPanel.Children.Add(quickInstrumentationsCard);

            var quickInstrumentations = new TableListBox();
            quickInstrumentations.Classes.Add("stripe");
            quickInstrumentations.Bind(ItemsControl.ItemsSourceProperty, new Binding("QuickInstrumentations"));
            ScrollViewer.SetHorizontalScrollBarVisibility(quickInstrumentations, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(quickInstrumentations, ScrollBarVisibility.Disabled);
            // SelectedItem binds two-way by default, so a selection in the table is written back
            // to SelectedQuickInstrumentation.
            quickInstrumentations.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedQuickInstrumentation"));

            var dropBehavior = new ContextDropBehavior();
            // A Binding with no path binds Context to the DataContext object itself.
            dropBehavior.Bind(ContextDropBehaviorBase.ContextProperty, new Binding());
            // The handler key is one of the deferred resources above, so this lookup finds it on
            // the view and creates it on first use.
            dropBehavior.SetValue(ContextDropBehavior.HandlerProperty, FindStaticResource(view, "QuickInstrumentationsListBoxDropHandler"));
            Interaction.GetBehaviors(quickInstrumentations).Add(dropBehavior);

            quickInstrumentations.HeaderContent = CreateQuickInstrumentationsHeader(serviceProvider, view);
            quickInstrumentations.ItemTemplate = CreateQuickInstrumentationTemplate();
            quickInstrumentationsCard.Content = quickInstrumentations;

            var punctuationCard = new Card {
                Margin = new Thickness(8),
            };
            SetTranslation(punctuationCard, Card.TitleProperty, "InstrumentationCodePunctuation", serviceProvider);
            stackPanel.Children.Add(punctuationCard);

            // The columns are a 150-pixel label, a star-sized list and an auto-sized add button,
            // and there is one star row per AddSymbolRow call.
            var punctuationGrid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("150,*,Auto"),
                RowDefinitions = new RowDefinitions("*,*,*,*,*,*"),
            };
            // Each call gets its own row index (0 to 5), a translation key for the label, the
            // list's registered name and its ItemsSource path.
            AddSymbolRow(view, punctuationGrid, nameScope, 0, "PrimarySeparator", "PrimarySeparators", "PrimarySeparators",
                CreatePrimarySeparatorsItemsPanel(), CreatePrimarySeparatorsItemTemplate(), serviceProvider);
            AddSymbolRow(view, punctuationGrid, nameScope, 1, "SecondarySeparator", "SecondarySeparators", "SecondarySeparators",
                CreateSecondarySeparatorsItemsPanel(), CreateSecondarySeparatorsItemTemplate(), serviceProvider);
            AddSymbolRow(view, punctuationGrid, nameScope, 2, "TertiarySeparator", "TertiarySeparators", "TertiarySeparators",
                CreateTertiarySeparatorsItemsPanel(), CreateTertiarySeparatorsItemTemplate(), serviceProvider);
            AddSymbolRow(view, punctuationGrid, nameScope, 3, "LeftBrackets", "LeftBrackets", "LeftBrackets",
                CreateLeftBracketsItemsPanel(), CreateLeftBracketsItemTemplate(), serviceProvider);
            AddSymbolRow(view, punctuationGrid, nameScope, 4, "RightBrackets", "RightBrackets", "RightBrackets",
                CreateRightBracketsItemsPanel(), CreateRightBracketsItemTemplate(), serviceProvider);
            AddSymbolRow(view, punctuationGrid, nameScope, 5, "DoublingSymbols", "DoublingSymbols", "DoublingSymbols",
                CreateDoublingSymbolsItemsPanel(), CreateDoublingSymbolsItemTemplate(), serviceProvider);
            punctuationCard.Content = punctuationGrid;

            // The scope is attached after EndInit and completed last, once all six list names have
            // been registered in it.
            view.EndInit();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Columns alternate between content and 1-pixel splitter columns, so content sits at the
        /// even indices 0 to 10 and splitters at the odd ones. Each column carries a letter
        /// SharedSizeGroup from A to K.
        /// </summary>
        private static Grid CreateQuickInstrumentationsHeader(IServiceProvider serviceProvider, InstrumentationSettingsView view) {
            var header = new Grid {
                RowDefinitions = new RowDefinitions("*"),
            };
            header.ColumnDefinitions.Add(new ColumnDefinition(50, GridUnitType.Pixel) { SharedSizeGroup = "A" });
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel) { SharedSizeGroup = "B" });
            header.ColumnDefinitions.Add(new ColumnDefinition(100, GridUnitType.Pixel) { SharedSizeGroup = "C" });
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel) { SharedSizeGroup = "D" });
            // This column's width is bound to OptionalColumnWidth rather than fixed like the
            // others.
            var optionalColumn = new ColumnDefinition { SharedSizeGroup = "E" };
            optionalColumn.Bind(ColumnDefinition.WidthProperty, new Binding("OptionalColumnWidth"));
            header.ColumnDefinitions.Add(optionalColumn);
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel) { SharedSizeGroup = "F" });
            header.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel) { SharedSizeGroup = "G" });
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel) { SharedSizeGroup = "H" });
            header.ColumnDefinitions.Add(new ColumnDefinition(500, GridUnitType.Pixel) { SharedSizeGroup = "I" });
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel) { SharedSizeGroup = "J" });
            header.ColumnDefinitions.Add(new ColumnDefinition { SharedSizeGroup = "K" });

            var showLabel = CreateHeaderText();
            SetTranslation(showLabel, TextBlock.TextProperty, "Show", serviceProvider);
            header.Children.Add(CreateHeaderCell(0, showLabel));

            header.Children.Add(CreateHeaderSplitter(1));

            var iconLabel = CreateHeaderText();
            SetTranslation(iconLabel, TextBlock.TextProperty, "Icon", serviceProvider);
            header.Children.Add(CreateHeaderCell(2, iconLabel));

            var optionalSplitter = CreateHeaderSplitter(3);
            // The ^ is Avalonia's stream binding operator, which unwraps an observable or task
            // value. The splitter in column 3 and the cell in column 4 are both bound to the same
            // flag, so they appear and disappear together.
            optionalSplitter.Bind(Visual.IsVisibleProperty, new Binding("IsOptionalColumnVisible^"));
            header.Children.Add(optionalSplitter);

            var optionalLabel = CreateHeaderText();
            optionalLabel.Bind(TextBlock.TextProperty, new Binding("OptionalColumnHeader^"));
            var optionalCell = CreateHeaderCell(4, optionalLabel);
            optionalCell.Bind(Visual.IsVisibleProperty, new Binding("IsOptionalColumnVisible^"));
            header.Children.Add(optionalCell);

            header.Children.Add(CreateHeaderSplitter(5));

            var valueLabel = CreateHeaderText();
            valueLabel.Bind(TextBlock.TextProperty, new Binding("ValueColumnHeader^"));
            header.Children.Add(CreateHeaderCell(6, valueLabel));

            header.Children.Add(CreateHeaderSplitter(7));

            var instrumentationLabel = CreateHeaderText();
            SetTranslation(instrumentationLabel, TextBlock.TextProperty, "Instrumentation", serviceProvider);
            header.Children.Add(CreateHeaderCell(8, instrumentationLabel));

            header.Children.Add(CreateHeaderSplitter(9));

            // The cell panel's column 10 decides where the button goes, because the button's
            // parent is a plain Panel, not the Grid, and its own Grid row and column do not apply
            // there.
            var addButton = CreateAddButton(view, 1);
            // This button does not get the GridButton class, so its command comes from this
            // binding alone.
            addButton.Bind(Button.CommandProperty, new Binding("AddQuickInstrumentationCommand"));
            header.Children.Add(CreateHeaderCell(10, addButton));

            return header;
        }

        /// <summary>
        /// Wraps the child in a Panel so that the column and the topLabel class sit on the cell
        /// rather than on the child.
        /// </summary>
        private static Panel CreateHeaderCell(int column, Control child) {
            var cell = new Panel();
            Grid.SetColumn(cell, column);
            cell.Classes.Add("topLabel");
            cell.Children.Add(child);
            return cell;
        }

        private static TextBlock CreateHeaderText() {
            var label = new TextBlock();
            label.Classes.Add("topLabel");
            return label;
        }

        private static GridSplitter CreateHeaderSplitter(int column) {
            var splitter = new GridSplitter();
            Grid.SetColumn(splitter, column);
            splitter.Classes.Add("list");
            return splitter;
        }

        /// <summary>
        /// The column is always 2, which matches the button column of the punctuation grid.
        /// </summary>
        private static Button CreateAddButton(InstrumentationSettingsView view, int row) {
            var button = new Button();
            Grid.SetRow(button, row);
            Grid.SetColumn(button, 2);
            // If the lookup fails or the result is not a ControlTheme, the as cast sets Theme to
            // null.
            button.Theme = FindStaticResource(view, "TransparentButton") as ControlTheme;
            button.Content = new Icon {
                FontSize = 18,
                Value = "mdi-plus",
            };
            return button;
        }

        /// <summary>
        /// Fills one grid row: the translated label in column 0, the named list in column 1 and the
        /// add button in column 2.
        /// </summary>
        private static void AddSymbolRow(InstrumentationSettingsView view, Grid grid, INameScope nameScope, int row, string labelKey,
            string listName, string itemsPath, ITemplate<Panel> itemsPanel, IDataTemplate itemTemplate, IServiceProvider serviceProvider) {
            var label = new TextBlock();
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            label.Classes.Add("GridTextBlock");
            label.Classes.Add("body");
            SetTranslation(label, TextBlock.TextProperty, labelKey, serviceProvider);
            grid.Children.Add(label);

            var list = new ListBox {
                Name = listName,
            };
            // Registering the list under listName makes it findable by that name once
            // PopulateLayout attaches the scope.
            nameScope.Register(listName, list);
            Grid.SetRow(list, row);
            Grid.SetColumn(list, 1);
            list.Classes.Add("GridListBox");
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            list.ItemsPanel = itemsPanel;
            // This style is local to the list, so zero padding and the 40-pixel minimum width
            // apply only to this list's items.
            list.Styles.Add(new Style(x => x.OfType<ListBoxItem>()) {
                Setters = {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MinWidthProperty, 40d),
                },
            });
            list.ItemTemplate = itemTemplate;
            grid.Children.Add(list);

            var button = CreateAddButton(view, row);
            button.Classes.Add("GridButton");
            // With Source set to the list, the parameter follows whatever collection the list
            // shows. Combined with the GridButton style, AddSymbolCommand receives the collection
            // for this row.
            button.Bind(Button.CommandParameterProperty, new Binding(nameof(ItemsControl.ItemsSource)) { Source = list });
            grid.Children.Add(button);
        }

        /// <summary>
        /// The Translation markup extension is evaluated in code. If it yields an IBinding, the
        /// property is bound to it; otherwise the value is assigned once.
        /// </summary>
        private static void SetTranslation(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider) {
            var value = new Translation(key).ProvideValue(serviceProvider);
            if (value is IBinding binding) {
                target.Bind(property, binding);
            } else {
                target.SetValue(property, value);
            }
        }

        /// <summary>
        /// Searches the element's own resources and its ancestors first, then falls back to the
        /// application. It returns null when there is no current application.
        /// </summary>
        private static object FindStaticResource(StyledElement element, string key) {
            if (element.TryFindResource(key, out var value)) {
                return value;
            }
            return Application.Current?.FindResource(key);
        }
    }
}
