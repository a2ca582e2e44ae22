/*
 * Builds the printer settings screen in code and assigns it as the control's content. The
 * constructor calls BuildLayout, which first registers class-based styles and a converter
 * resource, then assembles two cards stacked inside a vertical scroll viewer. Controls bind by
 * path to properties of the inherited DataContext: the printer list and selection, checkbox
 * options, AddPaperCommand, HasPapers and PaperConfigurationGroups. Small static helpers create
 * the bordered sections, headers and checkboxes, and SetTranslated feeds most labels through
 * Translation, binding or setting each result depending on what it returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GridExtra.Avalonia;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;
using Projektanker.Icons.Avalonia;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
    /// <summary>
    /// The configCard style and every CreateSection border look up this key as a dynamic resource,
    /// so their border brush changes with the active theme.
    /// </summary>
    private const string CardStrokeBrushKey = "CardStrokeColorDefaultBrush";

    public PrinterSettingsView()
    {
        // The whole tree is created here, before any DataContext exists, and the path bindings
        // resolve once the view model is assigned.
        BuildLayout();
    }

    private void BuildLayout()
    {
        AddStyles();
        // The converter is stored in this control's resources, so any descendant, including the
        // generated group items, can find it by key.
        Resources.Add("PreserveNonNullConverter", CreatePreserveNonNullConverter());

        var printerCard = new Card { Margin = new Thickness(8) };
        // The card title goes through SetTranslated like the other labels, so it is bound or set
        // depending on what Translation returns.
        SetTranslated(printerCard, Card.TitleProperty, "PrinterSettingsLabel");
        // The default printer section sits above a responsive grid whose two sections share a row
        // at medium widths and stack at small widths.
        printerCard.Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CreateDefaultPrinterSection(),
                new ResponsiveGrid
                {
                    ColumnSpacing = 8,
                    RowSpacing = 8,
                    Children =
                    {
                        CreateGridSection(
                            "PrintOrder",
                            CreateOption("AccordionPrintSinglePagesFirst", "AccordionPrintSinglePagesFirst"),
                            CreateOption("PrintFilesInReverseOrder", "PrintFilesInReverseOrder"),
                            CreateOption("PrintCopiesInReverseOrder", "PrintCopiesInReverseOrder")),
                        CreateGridSection(
                            "Metadata",
                            CreateOption("PreferPrintSettingsFromMetadata", "PreferPrintSettingsFromMetadata"),
                            CreateOption("SavePrintSettingsToMetadata", "SavePrintSettingsToMetadata")),
                    },
                },
            },
        };

        var configurationsCard = new Card { Margin = new Thickness(8) };
        SetTranslated(configurationsCard, Card.TitleProperty, "PrintConfigurations");
        configurationsCard.Content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                CreateConfigurationsHeader(),
                CreateEmptyConfigurationsNotice(),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("PaperConfigurationGroups"),
                    ItemTemplate = new FuncDataTemplate<PaperPrintConfigurationGroupViewModel>(
                        (_, _) => BuildPaperConfigurationGroup()),
                },
            },
        };

        // Turning off horizontal scrolling limits the content to the viewport width, so the
        // responsive grid lays out against a real width and not unlimited space.
        Content = new ScrollViewer
        {
            Margin = new Thickness(16, 0, 8, 0),
            Padding = new Thickness(0, 0, 8, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Children =
                {
                    printerCard,
                    configurationsCard,
                },
            },
        };
    }

    private void AddStyles()
    {
        // A radius of 999 is far larger than the pill's height, so both ends render fully rounded
        // at any realistic size.
        Styles.Add(new Style(x => x.OfType<Border>().Class("configStatusPill"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 3)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0)),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("configStatusPill"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("configCard"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(CardStrokeBrushKey)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(10)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("configLabel"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.75),
            },
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("configValue"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        // FindStaticResource runs from the constructor, before the control is in a visual tree.
        // The lookup therefore finds only this control's own resources and otherwise falls back to
        // the application resources.
        Styles.Add(new Style(x => x.OfType<Button>().Class("headerIconButton"))
        {
            Setters =
            {
                new Setter(StyledElement.ThemeProperty, FindStaticResource("TransparentButton")),
                new Setter(Layoutable.MinWidthProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6)),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("rowActionButton"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
            },
        });
    }

    private static Border CreateDefaultPrinterSection()
    {
        // Avalonia binds SelectedItem two-way by default, so choosing an entry writes back to
        // SelectedPrinter.
        var printerSelection = new ComboBox
        {
            Classes = { "list" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Printers"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPrinter"),
        };
        SetTranslated(printerSelection, ComboBox.PlaceholderTextProperty, "DefaultPrinter");

        var section = CreateSection(12);
        section.Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CreateSectionHeader("DefaultPrinter"),
                printerSelection,
            },
        };
        return section;
    }

    private static Border CreateGridSection(string headerKey, params Control[] options)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(CreateSectionHeader(headerKey));
        // The options appear under the header in the order they are passed. Passing no options
        // leaves a section that holds only the header.
        content.Children.AddRange(options);

        var section = CreateSection(12);
        // The column spans are out of 12. For example, two sections with MD 6 fill one row at
        // medium widths, and SM 12 gives each its own row at small widths.
        ResponsiveGrid.SetMD(section, 6);
        ResponsiveGrid.SetSM(section, 12);
        section.Child = content;
        return section;
    }

    private Grid CreateConfigurationsHeader()
    {
        var instruction = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetTranslated(instruction, TextBlock.TextProperty, "PrintConfigurationInstruction");

        var addPaperText = new TextBlock();
        SetTranslated(addPaperText, TextBlock.TextProperty, "AddPaper");

        var addPaperButton = new Button
        {
            [!Button.CommandProperty] = new Binding("AddPaperCommand"),
            Theme = FindStaticResource("DefaultButton") as ControlTheme,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Icon { FontSize = 16, Value = "mdi-plus" },
                    addPaperText,
                },
            },
        };
        // Column 1 is the Auto column, so the button takes only its natural width and the
        // instruction text fills the star column.
        Grid.SetColumn(addPaperButton, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                instruction,
                addPaperButton,
            },
        };
    }

    private static Border CreateEmptyConfigurationsNotice()
    {
        var notice = CreateSection(16);
        // In this path, "!" negates the value and "^" reads the latest value of HasPapers as an
        // observable or task. The notice shows only while that value is false.
        notice[!Visual.IsVisibleProperty] = new Binding("!HasPapers^");
        // This text is a fixed literal, so it does not follow the translation mechanism that the
        // other labels use.
        notice.Child = new TextBlock { Text = "No papers available." };
        return notice;
    }

    private static Border CreateSection(double padding)
    {
        // The brush is attached through the indexer as a dynamic resource and not as a fixed
        // value, so theme switches update existing sections.
        return new Border
        {
            Padding = new Thickness(padding),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension(CardStrokeBrushKey),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        };
    }

    private static TextBlock CreateSectionHeader(string key)
    {
        var header = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
        };
        SetTranslated(header, TextBlock.TextProperty, key);
        return header;
    }

    private static CheckBox CreateOption(string key, string path)
    {
        // The checkbox binds IsChecked two-way by default, so toggling it writes straight to the
        // property named by path. Every call in this view passes the same string as both the
        // translation key and the path.
        var option = new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new Binding(path),
        };
        SetTranslated(option, ContentControl.ContentProperty, key);
        return option;
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // No service provider is passed, so the markup extension has to work without one. Its
        // result is checked at runtime.
        var value = new Translation(key).ProvideValue(null!);
        // A binding is attached so the property keeps following it. Any other value is stored once
        // as a local value.
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private object? FindStaticResource(string key)
    {
        // The control's own resource lookup is tried first, then the application resources. The
        // method returns null when neither has the key or no application exists.
        return this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
    }
}
