/*
 * Abstract base view model for every object drawn on an editor page, plus a static factory that
 * rebuilds concrete objects from saved models. It holds the state all objects share: id,
 * selection, z-order, visibility, which pages and files the object targets, canvas size and the
 * chosen length unit. FromModel first gets a concrete instance from CreateCanvasObject. It then
 * copies the shared settings and works out visibility for the given page. Last, it runs a chain of
 * independent type checks, so each block whose view-model and model types both match adds its own
 * settings. X, Y and ToModel throw unless a derived class overrides them, and hit testing is left
 * abstract.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.FileNaming;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;

namespace rallezo.ViewModels.Editor;

/// <summary>
/// Derived classes must supply hit testing and should override X, Y and ToModel, since the base
/// versions throw NotSupportedException.
/// </summary>
public abstract class CanvasObject : ReactiveObject, ICanvasObject
{
    /// <summary>
    /// In MilliMeters. Field for <see cref="LengthUnit"/>.
    /// </summary>
    private LengthUnit _lengthUnit = LengthUnit.mm;

    /// <summary>
    /// In MilliMeters. The length unit for this object.
    /// </summary>
    public LengthUnit LengthUnit
    {
        get => _lengthUnit;
        set
        {
            // Raising the change lets the three unit observables built in the constructor emit a
            // new value.
            this.RaiseAndSetIfChanged(ref _lengthUnit, value);
        }
    }

    /// <summary>
    /// The group name for the radio buttons.
    /// </summary>
    protected string _lengthUnitGroupName = "Unit";

    /// <summary>
    /// The group name for the radio buttons.
    /// </summary>
    public string LengthUnitGroupName => _lengthUnitGroupName;

    /// <summary>
    /// True if the length unit is in milli-meters.
    /// </summary>
    public IObservable<bool> MillimetersVisible { get; set; }

    /// <summary>
    /// True if the length unit is in centimeters.
    /// </summary>
    public IObservable<bool> CentimetersVisible { get; set; }

    /// <summary>
    /// True if the length unit is in inches.
    /// </summary>
    public IObservable<bool> InchesVisible { get; set; }

    /// <summary>
    /// True if the object is part of a page template.
    /// </summary>
    public bool IsInPageTemplate
    {
        // Backed by the public field _isInPageTemplate, declared at the end of the class;
        // FromModel sets it from its isInPageTemplate argument.
        get => _isInPageTemplate;
        set => this.RaiseAndSetIfChanged(ref _isInPageTemplate, value);
    }

    /// <summary>
    /// Assigned once by the constructor from its arguments and kept for derived classes to use.
    /// </summary>
    protected ISettingsService _settingsService;
    protected IEditorService _editorService;

    #region Public properties

    public Guid Id { get; set; }

    /// <summary>
    /// The base accessors throw, so any binding or caller reading X on a type that does not
    /// override it gets NotSupportedException.
    /// </summary>
    public virtual double X
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public virtual double Y
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    protected double _canvasWidth;

    public double CanvasWidth
    {
        get => _canvasWidth;
        set
        {
            this.RaiseAndSetIfChanged(ref _canvasWidth, value);
            // Notifies listeners of X as well, so bindings re-read X after the width changes; that
            // read only succeeds when X is overridden.
            this.RaisePropertyChanged(nameof(X));
        }
    }

    private double _canvasHeight;

    public double CanvasHeight
    {
        get => _canvasHeight;
        set
        {
            this.RaiseAndSetIfChanged(ref _canvasHeight, value);
            // Same pairing as CanvasWidth, but for the vertical axis: a height change makes
            // bindings re-read Y.
            this.RaisePropertyChanged(nameof(Y));
        }
    }

    /// <summary>
    /// Public field; writing it directly bypasses IsSelected and so raises no change notification.
    /// </summary>
    public bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }

    /// <summary>
    /// Defaults to true, but FromModel always overwrites it with model.IsSelectable.
    /// </summary>
    public bool _isSelectable = true;

    public bool IsSelectable
    {
        get => _isSelectable;
        set => this.RaiseAndSetIfChanged(ref _isSelectable, value);
    }

    private int _zIndex;

    public int ZIndex
    {
        get => _zIndex;
        set => this.RaiseAndSetIfChanged(ref _zIndex, value);
    }

    /// <summary>
    /// Together with SpecifiedPageRange, this decides IsVisible in FromModel through
    /// IsVisibleOnPage.
    /// </summary>
    private PagesToAddTo _pagesToAddTo;

    public PagesToAddTo PagesToAddTo
    {
        get => _pagesToAddTo;
        set => this.RaiseAndSetIfChanged(ref _pagesToAddTo, value);
    }

    private string _specifiedPageRange = "";

    /// <summary>
    /// Ranges examples:
    /// "1, 2, 3" - adds the object only to pages 1, 2 and 3
    /// "4..13" - adds the object only to pages 4, 5, ..., 13
    /// ".." - adds the object to pages 1, 2, ... until the end of the pdf
    /// "4..1" - adds the object to even pages (never to odd)
    /// "4..2" - adds the object to odd pages (never to even)
    /// </summary>
    public string SpecifiedPageRange
    {
        get => _specifiedPageRange;
        set => this.RaiseAndSetIfChanged(ref _specifiedPageRange, value);
    }

    private FileScope _fileScope;

    public FileScope FileScope
    {
        get => _fileScope;
        set => this.RaiseAndSetIfChanged(ref _fileScope, value);
    }

    private string _specifiedFullFileName = "";

    /// <summary>
    /// A filePath is basically a full path including the file name, but this function also replaces file path variables in order to make
    /// dynamically generated file paths possible.
    /// Path variables can have a format in the form of [xxx] where xxx are not commas, tabs, newlines, or spaces.
    /// Existing example:
    ///  "[file path]\[file name without extension].pdf"
    ///  "[when I press add button]"
    ///  "c:\methods\[file name without extension].pdf"
    /// </summary>
    public string SpecifiedFullFileName
    {
        get => _specifiedFullFileName;
        set => this.RaiseAndSetIfChanged(ref _specifiedFullFileName, value);
    }

    /// <summary>
    /// Defaults to false; FromModel sets it for the page being built, so the same model can be
    /// visible on one page and hidden on another.
    /// </summary>
    public bool _isVisible;

    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    #endregion

    #region Must be implemented by the derived class

    /// <summary>
    /// The base throws, so saving an object whose type does not override this fails with
    /// NotSupportedException.
    /// </summary>
    public virtual CanvasObjectModel ToModel()
    {
        throw new NotSupportedException();
    }

    #endregion

    #region

    /// <summary>
    /// Each observable maps LengthUnit to a flag for one unit. WhenAnyValue emits the current value
    /// on subscription and again on each change, so a radio button bound to it starts in the right
    /// state.
    /// </summary>
    protected CanvasObject(ISettingsService settingsService, IEditorService editorService)
    {
        _settingsService = settingsService;
        _editorService = editorService;

        MillimetersVisible =
            this.WhenAnyValue(vm => vm.LengthUnit)
                .Select(lu => lu == LengthUnit.mm);
        CentimetersVisible =
            this.WhenAnyValue(vm => vm.LengthUnit)
                .Select(lu => lu == LengthUnit.cm);
        InchesVisible =
            this.WhenAnyValue(vm => vm.LengthUnit)
                .Select(lu => lu == LengthUnit.inch);
    }

    /// <summary>
    /// pageNumber is 1-based, as the CurrentPageIndex line below shows, and numPages is the total
    /// used for the range check. Non-null specifiedFullFileName and specifiedPageRange arguments
    /// override the model's own values.
    /// </summary>
    public static ICanvasObject FromModel(CanvasObjectModel model, IServiceProvider serviceProvider, double canvasWidth,
        double canvasHeight, int pageNumber,
        int numPages, bool isInPageTemplate = false, string specifiedFullFileName = null,
        string specifiedPageRange = null)
    {
        var item = CreateCanvasObject(model, serviceProvider);
        item.Id = model.Id;
        item.PagesToAddTo = model.PagesToAddTo;
        // If this item is part of a method extend, we add the extended file's specifiedPageRange,
        // otherwise we add this canvas object's specifiedPageRange
        item.SpecifiedPageRange = specifiedPageRange ?? 
            (!string.IsNullOrWhiteSpace(model.SpecifiedPageRange) ? model.SpecifiedPageRange : "1");
        item.FileScope = model.FileScope;
        // If this item is part of a method extend, we add the extended file's specifiedFullFileName,
        // otherwise we add this canvas object's specifiedFullFileName
        item.SpecifiedFullFileName = specifiedFullFileName ?? model.SpecifiedFullFileName;
        // This must come after SpecifiedPageRange is resolved. For example, a null argument and a
        // blank saved range give the range "1", and IsVisibleOnPage then judges pageNumber against
        // numPages with that range.
        item.IsVisible = model.PagesToAddTo.IsVisibleOnPage(item.SpecifiedPageRange, pageNumber, numPages);
        item.IsInPageTemplate = isInPageTemplate;
        item.IsSelectable = model.IsSelectable;
        // Setting the canvas size also raises change notifications for X and Y.
        item.CanvasWidth = canvasWidth;
        item.CanvasHeight = canvasHeight;

        // Each nested pair of checks needs both the view model and the model to be of the matching
        // kind; on a mismatch the block is skipped without error. The anchor and relative offsets
        // come from the base model, while width and height come from the rectangular model, in PDF
        // units.
        if (item is RectangleSelectingCanvasObject r)
            if (model is RectangularCanvasObjectModel rm)
            {
                r.PositionAnchor = model.PositionAnchor;
                r.Width = rm.WidthPdfUnits;
                r.Height = rm.HeightPdfUnits;
                r.RelativeX = model.RelativeXPdfUnits;
                r.RelativeY = model.RelativeYPdfUnits;
            }

        if (item is TextCanvasObject text)
            if (model is TextFormattingCanvasObjectModel tfcom)
            {
                // The font service is resolved only inside this block, so non-text objects never
                // need it.
                var fontService = serviceProvider.GetRequiredService<IFontService>();
                IList<FontFamilyModel> fonts = fontService.Fonts;

                // Text is copied only for TextCanvasObjectModel; other text-formatting models
                // reach this block but keep whatever text their own type sets.
                if (model is TextCanvasObjectModel m) text.Text = m.Text;
                text.IsEditing = false;
                text.IsItalic = tfcom.IsItalic;
                text.IsBold = tfcom.IsBold;
                // If HexColor does not parse, FontColor keeps its existing value.
                if (Avalonia.Media.Color.TryParse(tfcom.HexColor, out var color)) text.FontColor = color;
                // AddRange appends to Fonts, so the list holds the full font set once per newly
                // created object.
                text.Fonts.AddRange(fonts);
                // The name is matched exactly. An unknown or null name falls back to the first
                // font, and an empty font list makes First() throw.
                text.Font = fonts.Where(x => x.Name == tfcom.Font).FirstOrDefault() ?? fonts.First();
                text.FontSize = tfcom.FontSize;
                text.TextAlignment = tfcom.TextAlignment.ToAvalonia();
            }

        if (item is PartNumbersCanvasObject pn)
            if (model is PartNumbersCanvasObjectModel m)
            {
                pn.TotalStyle = m.TotalStyle;
                pn.FractionBarDisplayType = m.FractionBarDisplayType;
            }

        if (item is PageNumbersCanvasObject pno)
            if (model is PageNumbersCanvasObjectModel m)
            {
                pno.Prefix = m.Prefix;
                pno.Suffix = m.Suffix;
                pno.SkipLastPage = m.SkipLastPage;
                pno.MirrorOnEvenPages = m.MirrorOnEvenPages;
                pno.UseFoldoutSubNumbering = m.UseFoldoutSubNumbering;
                pno.FoldoutSubNumberStyle = m.FoldoutSubNumberStyle;
                pno.FoldoutSubNumberSeparator = m.FoldoutSubNumberSeparator;
                pno.SetSections(m.Sections);
            }

        if (item is WorkDetailsCanvasObject wd)
            if (model is WorkDetailsCanvasObjectModel m)
                wd.TextTemplate = m.TextTemplate;

        if (item is ImageCanvasObject img)
            if (model is ImageCanvasObjectModel m)
            {
                // Set Image Data
                if (m.ImageData != null && m.ImageData.Length > 0)
                    using (var ms = new MemoryStream(m.ImageData))
                    {
                        // Reached only for non-null, non-empty data. The bitmap is decoded while
                        // the stream is open, and the using block then disposes the stream.
                        img.Image = new Bitmap(ms);
                    }

                // Set other image properties
                img.ImageContentType = m.ImageContentType ?? "";
                // Null content type and file name become empty strings, so later string use does
                // not meet null.
                img.ImageFileName = m.ImageFileName ?? "";
            }


        if (item is ShapeCanvasObject sh)
            if (model is ShapeCanvasObjectModel m)
            {
                // A colour that fails to parse leaves that colour at its current value, while
                // StrokeWidth is always copied.
                if (Avalonia.Media.Color.TryParse(m.FillHexColor, out var fillColor)) sh.FillColor = fillColor;
                if (Avalonia.Media.Color.TryParse(m.StrokeHexColor, out var strokeColor)) sh.StrokeColor = strokeColor;
                sh.StrokeWidth = m.StrokeWidth;
            }

        // This check is independent of the shape block above, so an object that matches both gets
        // the shape colours and also IsCircle.
        if (item is OvalCanvasObject o)
            if (model is OvalCanvasObjectModel m)
                o.IsCircle = m.IsCircle;

        if (item is LineCanvasObject line)
            if (model is LineCanvasObjectModel m)
            {
                line.StartCorner = m.StartCorner;
                line.LineStyle = m.LineStyle;
                line.StartArrowHead = m.StartArrowHead;
                line.EndArrowHead = m.EndArrowHead;
            }

        if (item is FreeformCanvasObject fc)
            if (model is FreeformCanvasObjectModel fcm)
                fc.Outline = fcm.Outline;

        if (item is FreeformLineCanvasObject flc)
            if (model is FreeformLineCanvasObjectModel flcm)
            {
                flc.LineStyle = flcm.LineStyle;
                flc.StartArrowHead = flcm.StartArrowHead;
                flc.EndArrowHead = flcm.EndArrowHead;
                flc.Path = flcm.Path;
            }

        if (item is MarkedRangeCanvasObject mr)
            if (model is MarkedRangeCanvasObjectModel m)
            {
                // Fonts are set first, then the style from the whole model, then the points and
                // the start and end page indices.
                var fontService = serviceProvider.GetRequiredService<IFontService>();
                mr.SetFonts(fontService.Fonts);
                mr.SetStyle(m);
                mr.StartPoint = m.StartPoint;
                mr.EndPoint = m.EndPoint;
                mr.SetPages(m.StartPageIndex, m.EndPageIndex);
                if (mr is CutCanvasObject cut && m is CutCanvasObjectModel cutModel)
                {
                    // Curves are copied into a new dictionary, so adding or removing entries on
                    // the view model does not change the model's dictionary. The CutCurve values
                    // themselves are shared.
                    cut.Curves = new Dictionary<int, CutCurve>(cutModel.Curves);
                    // A new dictionary with the same keys, each value exposed as
                    // IReadOnlyList<LinePoint>. The lists themselves are the model's, not copies.
                    cut.Backgrounds = cutModel.Backgrounds.ToDictionary(page => page.Key, page => (IReadOnlyList<LinePoint>)page.Value);
                }

                mr.StartLabelOffset = m.StartLabelOffset;
                mr.EndLabelOffset = m.EndLabelOffset;
                // Converts the 1-based page number to a 0-based index; pageNumber 3 gives
                // CurrentPageIndex 2.
                mr.CurrentPageIndex = pageNumber - 1;
            }

        return item;
    }

    /// <summary>
    /// All four services are resolved with GetRequiredService before the switch, so each must be
    /// registered even if the chosen type does not use it. The first matching switch arm wins, and
    /// a model type that matches no arm throws NotSupportedException.
    /// </summary>
    private static CanvasObject CreateCanvasObject(CanvasObjectModel model, IServiceProvider serviceProvider)
    {
        var settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        var editorService = serviceProvider.GetRequiredService<IEditorService>();
        var translationSource = serviceProvider.GetRequiredService<TranslationSource>();
        var fileService = serviceProvider.GetRequiredService<IFileService>();

        return model switch
        {
            TextCanvasObjectModel =>
                new TextCanvasObject(settingsService, editorService, translationSource),
            PartNumbersCanvasObjectModel =>
                new PartNumbersCanvasObject(settingsService, editorService, translationSource),
            PageNumbersCanvasObjectModel =>
                new PageNumbersCanvasObject(settingsService, editorService, translationSource),
            PartInstrumentsCanvasObjectModel =>
                new PartInstrumentsCanvasObject(settingsService, editorService, translationSource),
            WorkDetailsCanvasObjectModel =>
                new WorkDetailsCanvasObject(settingsService, editorService, fileService, translationSource),
            ImageCanvasObjectModel =>
                new ImageCanvasObject(settingsService, editorService, translationSource),
            RectangleCanvasObjectModel =>
                new RectangleCanvasObject(settingsService, editorService, translationSource),
            OvalCanvasObjectModel =>
                new OvalCanvasObject(settingsService, editorService, translationSource),
            LineCanvasObjectModel =>
                new LineCanvasObject(settingsService, editorService, translationSource),
            FreeformCanvasObjectModel =>
                new FreeformCanvasObject(settingsService, editorService, translationSource),
            FreeformLineCanvasObjectModel =>
                new FreeformLineCanvasObject(settingsService, editorService, translationSource),
            CutCanvasObjectModel =>
                new CutCanvasObject(settingsService, editorService, translationSource),
            ExcerptCanvasObjectModel =>
                new ExcerptCanvasObject(settingsService, editorService, translationSource),
            _ => throw new NotSupportedException()
        };
    }

    #endregion

    /// <summary>
    /// Public backing field for IsInPageTemplate; writes made here raise no change notification.
    /// </summary>
    public bool _isInPageTemplate; 

    /// <summary>
    /// Takes a point in the same coordinate space the caller uses for clicks, and returns whether
    /// it falls on the object.
    /// </summary>
    public abstract bool IsClickInsideBounds(double x, double y);

    public abstract bool IsClickInsideSelectionHandle(double clickX, double clickY);
}
