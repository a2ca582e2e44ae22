/*
 * Builds the instrument settings editor as a control tree in code. A DockPanel holds an OK/Cancel
 * row at the bottom and a scrolling stack of three cards. Each Binding path resolves against the
 * view model supplied as DataContext, so the view holds no state beyond its controls. The general
 * card pairs captions with combo boxes. The local-language and English cards each hold a names
 * list and an abbreviations list built by CreateListGrid, and each list's add button passes a
 * language code to its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.Services.Windows;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using DynamicData;
using System.Reactive.Subjects;

namespace rallezo.Views.Settings.Instrument
{
    public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
    {
        /// <summary>
        /// Two comma-separated shadows in "offsetX offsetY blur spread color" form, with colors as
        /// ARGB hex; BoxShadows.Parse reads this string for each list header.
        /// </summary>
        private const string HeaderShadow = "0 1.6 3.6 0 #22000000, 0 0.3 0.9 0 #1c000000";

        /// <summary>
        /// Builds the control tree here, so the host only has to assign the DataContext for the
        /// bindings to resolve.
        /// </summary>
        public InstrumentSettingsEditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button row is added before the scroll viewer because DockPanel lays out children in
        /// order and, by default, the last child fills what is left, so the cards take all space
        /// above the buttons.
        /// </summary>
        private void InitializeComponent()
        {
            var root = new DockPanel();

            var buttons = new StackPanel
            {
                Margin = new Thickness(0, 8, 24, 16),
                HorizontalAlignment = HorizontalAlignment.Right,
                Orientation = Orientation.Horizontal,
            };
            DockPanel.SetDock(buttons, Dock.Bottom);

            var okButton = new Button { Margin = new Thickness(2, 0, 2, 0) };
            okButton.Classes.Add("accent");
            okButton.Bind(Button.CommandProperty, new Binding("OkCommand"));
            okButton.Content = CreateTranslatedText("OK");
            buttons.Children.Add(okButton);

            var cancelButton = new Button { Margin = new Thickness(2, 0, 2, 0) };
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
            cancelButton.Content = CreateTranslatedText("Cancel");
            buttons.Children.Add(cancelButton);

            root.Children.Add(buttons);

            var scrollViewer = new ScrollViewer
            {
                Margin = new Thickness(16, 0, 8, 0),
                Padding = new Thickness(0, 0, 8, 0),
            };
            var cards = new StackPanel();
            scrollViewer.Content = cards;

            cards.Children.Add(CreateGeneralCard());
            cards.Children.Add(CreateLocalLanguageCard());
            cards.Children.Add(CreateEnglishCard());

            root.Children.Add(scrollViewer);

            Content = root;
        }

        /// <summary>
        /// Uses a two-column grid with a 120px caption column and a 240px combo column, and one
        /// Auto row per selection, so the row indexes passed below must stay 0 and 1.
        /// </summary>
        private Card CreateGeneralCard()
        {
            var card = new Card();
            card.Bind(Card.TitleProperty, new Binding("Title"));
            card.Margin = new Thickness(8);

            var grid = new Grid
            {
                Margin = new Thickness(8),
                ColumnDefinitions = new ColumnDefinitions("120,240"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };

            grid.Children.Add(CreateCaption("Family", 0));
            var familyBox = CreateSelectionBox(0, "Families", "SelectedFamily");
            // The template turns each bound item into its displayed content, so the list's item
            // type is not fixed here.
            familyBox.ItemTemplate = new FuncDataTemplate<object>((item, _) => CreateFamilyItem(item));
            grid.Children.Add(familyBox);

            grid.Children.Add(CreateCaption("Section", 1));
            var sectionBox = CreateSelectionBox(1, "Sections", "SelectedSection");
            sectionBox.ItemTemplate = new FuncDataTemplate<object>((item, _) => CreateSectionItem(item));
            grid.Children.Add(sectionBox);

            card.Content = grid;
            return card;
        }

        private Card CreateLocalLanguageCard()
        {
            var card = new Card();
            card.Bind(Card.TitleProperty, new Binding("Settings.Language.Name"));
            card.Margin = new Thickness(8);
            // The trailing ^ is Avalonia's stream binding operator: the card follows the latest
            // value pushed by the observable or task at ShowLocalLanguage.
            card.Bind(IsVisibleProperty, new Binding("ShowLocalLanguage^"));

            var panel = new WrapPanel { Orientation = Orientation.Horizontal };

            var addNameButton = CreateAddButton("AddNameCommand");
            // The add command receives the current language's code through a binding, while the
            // English card passes the literal "en", so one command serves both cards.
            addNameButton.Bind(Button.CommandParameterProperty, new Binding("Settings.Language.Code"));
            panel.Children.Add(CreateListGrid(
                new[] { 100d, 240d, 100d },
                new[] { "Default", "Names", "Plural" },
                addNameButton,
                "LocalNames",
                new FuncDataTemplate<StringObjectViewModel>((item, _) => CreateLocalNameRow(item))));

            var addAbbreviationButton = CreateAddButton("AddAbbreviationCommand");
            addAbbreviationButton.Bind(Button.CommandParameterProperty, new Binding("Settings.Language.Code"));
            panel.Children.Add(CreateListGrid(
                new[] { 100d, 240d },
                new[] { "Default", "Abbreviations" },
                addAbbreviationButton,
                "LocalAbbreviations",
                new FuncDataTemplate<object>((item, _) => CreateLocalAbbreviationRow(item))));

            card.Content = panel;
            return card;
        }

        private Card CreateEnglishCard()
        {
            var card = new Card
            {
                Title = "English",
                Margin = new Thickness(8),
            };

            var panel = new WrapPanel { Orientation = Orientation.Horizontal };

            var addNameButton = CreateAddButton("AddNameCommand");
            // Set directly, not bound, because this card always edits English entries.
            addNameButton.CommandParameter = "en";
            panel.Children.Add(CreateListGrid(
                new[] { 100d, 240d, 100d },
                new[] { "Default", "Names", "Plural" },
                addNameButton,
                "EnglishNames",
                new FuncDataTemplate<StringObjectViewModel>((item, _) => CreateEnglishNameRow(item))));

            var addAbbreviationButton = CreateAddButton("AddAbbreviationCommand");
            addAbbreviationButton.CommandParameter = "en";
            panel.Children.Add(CreateListGrid(
                new[] { 100d, 240d },
                new[] { "Default", "Abbreviations" },
                addAbbreviationButton,
                "EnglishAbbreviations",
                new FuncDataTemplate<object>((item, _) => CreateEnglishAbbreviationRow(item))));

            card.Content = panel;
            return card;
        }

        /// <summary>
        /// Puts the caption in column 0 of the given row, centred vertically against the combo box
        /// beside it.
        /// </summary>
        private static TextBlock CreateCaption(string key, int row)
        {
            var caption = CreateTranslatedText(key, "caption");
            Grid.SetRow(caption, row);
            Grid.SetColumn(caption, 0);
            caption.VerticalAlignment = VerticalAlignment.Center;
            return caption;
        }

        private static ComboBox CreateSelectionBox(int row, string itemsSourcePath, string selectedItemPath)
        {
            var comboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetRow(comboBox, row);
            Grid.SetColumn(comboBox, 1);
            // SelectedItem binds two-way by default in Avalonia, so picking an item writes back to
            // selectedItemPath.
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsSourcePath));
            comboBox.Bind(ComboBox.SelectedItemProperty, new Binding(selectedItemPath));
            return comboBox;
        }

        private static Button CreateAddButton(string commandPath)
        {
            var button = new Button();
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Content = new Icon
            {
                FontSize = 12,
                Value = "mdi-plus",
            };
            return button;
        }

        /// <summary>
        /// headerWidths and headerKeys are parallel arrays. headerWidths needs at least as many
        /// entries as headerKeys, or indexing throws. For three keys the header columns are 0 label
        /// 100 (A), 1 splitter 1 (B), 2 label 240 (C), 3 splitter (D), 4 label 100 (E), 5 splitter
        /// (F), 6 add button 48 (G).
        /// </summary>
        private static Grid CreateListGrid(double[] headerWidths, string[] headerKeys, Button addButton, string itemsSourcePath, IDataTemplate itemTemplate)
        {
            var grid = new Grid
            {
                Margin = new Thickness(8),
                ClipToBounds = true,
                ColumnDefinitions = new ColumnDefinitions("Auto"),
                RowDefinitions = new RowDefinitions("Auto,*"),
            };
            // Makes this grid the shared-size scope, so any grid inside the repeater that uses the
            // same group letters keeps its widths matched to the header, even when a splitter
            // changes them.
            Grid.SetIsSharedSizeScope(grid, true);

            var header = new Grid { Margin = new Thickness(6, 0, 0, 0) };
            var column = 0;
            for (var i = 0; i < headerKeys.Length; i++)
            {
                AddSharedColumn(header, headerWidths[i], column);
                var label = new Panel();
                Grid.SetColumn(label, column);
                label.Classes.Add("topLabel");
                label.Children.Add(CreateTranslatedText(headerKeys[i], "topLabel"));
                header.Children.Add(label);
                column++;

                // A 1px column after each label holds the splitter that resizes the label column
                // to its left.
                AddSharedColumn(header, 1, column);
                var splitter = new GridSplitter();
                Grid.SetColumn(splitter, column);
                splitter.Classes.Add("list");
                header.Children.Add(splitter);
                column++;
            }

            // The add button takes the last column, after every label/splitter pair.
            AddSharedColumn(header, 48, column);
            var buttonPanel = new Panel();
            Grid.SetColumn(buttonPanel, column);
            buttonPanel.Classes.Add("topLabel");
            buttonPanel.Children.Add(addButton);
            header.Children.Add(buttonPanel);

            var headerBorder = new Border
            {
                Margin = new Thickness(0, 0, 0, 4),
                BoxShadow = BoxShadows.Parse(HeaderShadow),
                Child = header,
            };
            Grid.SetRow(headerBorder, 0);
            Grid.SetColumn(headerBorder, 0);
            grid.Children.Add(headerBorder);

            // Sits in the "*" row below the header and renders one templated element per item of
            // the bound collection.
            var repeater = new ItemsRepeater();
            Grid.SetRow(repeater, 1);
            Grid.SetColumn(repeater, 0);
            repeater.Bind(ItemsRepeater.ItemsSourceProperty, new Binding(itemsSourcePath));
            repeater.ItemTemplate = itemTemplate;
            grid.Children.Add(repeater);

            return grid;
        }

        /// <summary>
        /// The group name is the letter at offset index from 'A' (index 0 gives "A", index 4 gives
        /// "E"). The same index always yields the same group, so the header and the rows line up by
        /// column position.
        /// </summary>
        private static void AddSharedColumn(Grid grid, double width, int index)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(width, GridUnitType.Pixel),
                SharedSizeGroup = ((char)('A' + index)).ToString(),
            });
        }

        /// <summary>
        /// styleClass is optional; when it is null, no class is added.
        /// </summary>
        private static TextBlock CreateTranslatedText(string key, string styleClass = null)
        {
            var textBlock = new TextBlock();
            if (styleClass != null)
            {
                textBlock.Classes.Add(styleClass);
            }

            // ProvideValue runs without a service provider. A binding result is attached so the
            // text follows it, any other result is shown as a string, and a null result leaves
            // Text null.
            var value = new Translation(key).ProvideValue(null);
            if (value is IBinding binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = value?.ToString();
            }

            return textBlock;
        }
    }
}
