/*
 * Turns editor canvas objects into per-page drawing models for each PDF file, then writes those
 * models into the file's pages with PdfiumLight. DrawCanvasObjectsToFiles drives the save path.
 * For each selected file, GetPageCanvasObjectModelsForFile expands every canvas object into page
 * models stamped with that object's id. DrawPageCanvasObjectsToFile then removes the objects being
 * replaced, draws the rest through DrawPageCanvasObjectsToPdfDocument, saves through a temporary
 * file and records which ids the saved file now carries. Printing and previews reuse the same
 * drawing on an in-memory document only: the copy label is laid out on printable, non-foldout
 * pages, drawn, flattened and rendered with SkiaSharp. Text follows the editor's own shaped
 * Avalonia layout, and every position goes from the editor's top-left space into the page's crop
 * box and rotation through GetPosition.
 */
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.Exceptions;
using rallezo.Services.Extensions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.Helpers;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using PdfiumLight;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using PdfFont = rallezo.Services.TextAndNumbering.Models.FontFile;
using Color = SkiaSharp.SKColor;
using TextAlignment = rallezo.Domain.Entities.TextAlignment;
using FontStyle = rallezo.Domain.Entities.FontStyle;
using Drawn = rallezo.Services.Editor.SavedObjects.SavedCanvasObjects.Drawn;

namespace rallezo.Services.Pdf;

/// <summary>
/// Holds no state beyond the injected services, and each call that works on a file opens and
/// disposes its own PdfDocument. The font service's list is read on every text layout and must be
/// non-empty for any text to be laid out.
/// </summary>
public class PdfDrawingService : IPdfDrawingService
{
    private readonly IFileService _fileService;
    private readonly IFontService _fontService;
    private readonly IEditorService _editorService;
    private readonly ILogger<PdfDrawingService> _logger;

    // The slant a simulated oblique face is drawn with.
    private const float SimulatedObliqueSlant = 0.3f;

    #region PdfDrawingService

    public PdfDrawingService(IFileService fileService, IFontService fontService, IEditorService editorService,
        ILogger<PdfDrawingService>? logger = null)
    {
        _fileService = fileService;
        _fontService = fontService;
        _editorService = editorService;
        // Without a logger, the warnings about left-out text go to the null logger and are
        // dropped.
        _logger      = logger ?? NullLogger<PdfDrawingService>.Instance;
    }

    /// <summary>
    /// Expands the canvas objects for one file in their given order, and that order is the order
    /// they are later drawn in. fileIndex is the file's position among all files, selected or not,
    /// and filesCount is that full count; only part numbering uses them. An object whose FileScope
    /// names another file contributes nothing.
    /// </summary>
    public async Task<IEnumerable<PageCanvasObjectModel>> GetPageCanvasObjectModelsForFile(PDFFileModel file,
        IEnumerable<CanvasObjectModel> canvasObjectModels, int fileIndex, int filesCount)
    {
        var pageCanvasObjectModels = new List<PageCanvasObjectModel>();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Every page object a canvas object produces points back at it, so
            // the file can tell which objects a later drawing replaces.
            var drawnBefore = pageCanvasObjectModels.Count;

            // The cut helper is a lazy iterator; AddRange enumerates it at once, so its models are
            // already in the list when the tagging loop below runs.
            switch (canvasObjectModel)
            {
                case PartNumbersCanvasObjectModel canvasObject:
                {
                    // With OverrideNumbering the file's own PartNumberOverride is used; otherwise
                    // the one-based position is used, so fileIndex 2 with 5 files gives number 3
                    // of a total of 5.
                    var number = file.OverrideNumbering ? file.PartNumberOverride : fileIndex + 1;
                    var partNumbersText = canvasObject.TotalStyle.GetNumberText(number, filesCount, canvasObject.FractionBarDisplayType);
                    var textCanvasObjects = GetPageTextCanvasObjectModelsForFile(file, canvasObject, partNumbersText);

                    pageCanvasObjectModels.AddRange(textCanvasObjects);
                    break;
                }
                case PageNumbersCanvasObjectModel canvasObject:
                {
                    var pageNumbersCanvasObjects = GetPagePageNumbersCanvasObjectModelsForFile(file, canvasObject);

                    pageCanvasObjectModels.AddRange(pageNumbersCanvasObjects);
                    break;
                }
                case PartInstrumentsCanvasObjectModel canvasObject:
                {
                    // Instrument text comes from the file service for each file and is awaited
                    // before any layout.
                    var partInstrumentsText = await _fileService.GetPartInstrumentsFromFileAsync(file);
                    var textCanvasObjects = GetPageTextCanvasObjectModelsForFile(file, canvasObject, partInstrumentsText);

                    pageCanvasObjectModels.AddRange(textCanvasObjects);
                    break;
                }
                case TextCanvasObjectModel canvasObject:
                {
                    var textCanvasObjects = GetPageTextCanvasObjectModelsForFile(file, canvasObject, canvasObject.Text);

                    pageCanvasObjectModels.AddRange(textCanvasObjects);
                    break;
                }
                case WorkDetailsCanvasObjectModel canvasObject:
                {
                    // A file without WorkDetails renders the template against an empty WorkModel
                    // rather than skipping the object.
                    var text = WorkDetailsTemplate.Render(canvasObject.TextTemplate, file.WorkDetails ?? new WorkModel());
                    var textCanvasObjects = GetPageTextCanvasObjectModelsForFile(file, canvasObject, text);

                    pageCanvasObjectModels.AddRange(textCanvasObjects);
                    break;
                }
                case ImageCanvasObjectModel canvasObject:
                {
                    var imageCanvasObjects = GetPageImageCanvasObjectModelsForFile(file, canvasObject);

                    pageCanvasObjectModels.AddRange(imageCanvasObjects);
                    break;
                }
                case MarkedRangeCanvasObjectModel cutCanvasObject:
                {
                    var cutCanvasObjects = GetPageCutCanvasObjectModelsForFile(file, cutCanvasObject);

                    pageCanvasObjectModels.AddRange(cutCanvasObjects);
                    break;
                }
                case ShapeCanvasObjectModel shapeCanvasObject:
                {
                    var shapeCanvasObjects = GetPageShapeCanvasObjectModelsForFile(file, shapeCanvasObject);

                    pageCanvasObjectModels.AddRange(shapeCanvasObjects);
                    break;
                }
            }

            // Only the models this canvas object added, from drawnBefore onward, get its id; an
            // object that added nothing tags nothing.
            foreach (var drawn in pageCanvasObjectModels.Skip(drawnBefore))
            {
                drawn.ObjectId = canvasObjectModel.Id;
            }
        }

        return pageCanvasObjectModels;
    }

    /// <summary>
    /// Lays out the same text once per chosen page, each time with that page's own size, because
    /// anchored positions depend on the page's width and height. Returns an empty list when the
    /// object is scoped to another file.
    /// </summary>
    private IEnumerable<PageTextCanvasObjectModel> GetPageTextCanvasObjectModelsForFile(PDFFileModel file, TextFormattingCanvasObjectModel canvasObjectModel, string text)
    {
        var result = new List<PageTextCanvasObjectModel>();

        // Files are matched by full path, so a file-scoped object reaches only the file whose path
        // equals SpecifiedFullFileName exactly.
        if (canvasObjectModel.FileScope == FileScope.SingleFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName)
        {
            return result;
        }

        switch (canvasObjectModel.PagesToAddTo)
        {
            case PagesToAddTo.FirstPage:
            {
                // GetPageSize reopens and parses the file for each page it is asked about; sizes
                // are not cached.
                var pageSize = GetPageSize(file, 0);

                var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, 0, pageSize.Width, pageSize.Height);

                result.Add(pageTextCanvasObject);
                break;
            }
            case PagesToAddTo.LastPage:
            {
                // Last uses NumPages - 1 as the zero-based index, e.g. index 4 of a 5-page file.
                var pageSize = GetPageSize(file, file.NumPages - 1);

                var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, file.NumPages - 1, pageSize.Width, pageSize.Height);

                result.Add(pageTextCanvasObject);
                break;
            }
            case PagesToAddTo.AllPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, i, pageSize.Width, pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
            case PagesToAddTo.EvenPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (i % 2 != 0) continue;

                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, i, pageSize.Width,
                        pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
            case PagesToAddTo.OddPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (i % 2 == 0) continue;

                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, i, pageSize.Width,
                        pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
            case PagesToAddTo.CurrentPage:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    // SpecifiedPageIndices are zero-based like i; indices past the end of the file
                    // are never reached by this loop and add nothing.
                    if (!canvasObjectModel.SpecifiedPageIndices.Contains(i)) continue;
                        
                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, i, pageSize.Width,
                        pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Page numbers get their text page by page, so unlike the other text objects each page can
    /// carry different text, or none.
    /// </summary>
    private IEnumerable<PageTextCanvasObjectModel> GetPagePageNumbersCanvasObjectModelsForFile(PDFFileModel file,
        PageNumbersCanvasObjectModel canvasObjectModel)
    {
        var result = new List<PageTextCanvasObjectModel>();

        if (canvasObjectModel.FileScope == FileScope.SingleFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName)
        {
            return result;
        }

        // The foldout layout is worked out once per file and shared by every page's text lookup.
        var foldouts = FoldoutLayout.GetFoldouts(file);
        // The mirrored copy is made once and reused for every page on which the object is
        // mirrored.
        var mirroredTemplate = canvasObjectModel.CloneMirrored();

        for (var zeroBasedPageNumber = 0; zeroBasedPageNumber < file.NumPages; zeroBasedPageNumber++)
        {
            var pageNumber = zeroBasedPageNumber + 1;

            // Visibility is tested with one-based page numbers and SpecifiedPageRange, not with
            // the zero-based SpecifiedPageIndices the other helpers use.
            if (!canvasObjectModel.PagesToAddTo.IsVisibleOnPage(canvasObjectModel.SpecifiedPageRange, pageNumber,
                    file.NumPages)) continue;

            var pageText = PageNumbering.GetPageText(canvasObjectModel, file.FullFileName, pageNumber, file.NumPages, foldouts);
            // A null page text skips the page without adding a model.
            if (pageText is null) continue;

            var template = canvasObjectModel.IsMirroredOnPage(pageNumber)
                ? mirroredTemplate
                : canvasObjectModel;

            var pageSize = GetPageSize(file, zeroBasedPageNumber);

            result.Add(GetPageTextCanvasObjectModel(template, pageText, zeroBasedPageNumber, pageSize.Width, pageSize.Height));
        }

        return result;
    }

    /// <summary>
    /// Uses the same page selection as the text helper, but each model carries the canvas object's
    /// image data instead of laid-out text.
    /// </summary>
    private IEnumerable<PageImageCanvasObjectModel> GetPageImageCanvasObjectModelsForFile(PDFFileModel file, ImageCanvasObjectModel canvasObjectModel)
    {
        var result = new List<PageImageCanvasObjectModel>();

        if (canvasObjectModel.FileScope == FileScope.SingleFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName)
        {
            return result;
        }

        switch (canvasObjectModel.PagesToAddTo)
        {
            case PagesToAddTo.FirstPage:
            {
                var pageSize = GetPageSize(file, 0);

                var pageImageCanvasObject = GetPageImageCanvasObjectModel(canvasObjectModel, 0, pageSize.Width, pageSize.Height);

                result.Add(pageImageCanvasObject);
                break;
            }
            case PagesToAddTo.LastPage:
            {
                var pageSize = GetPageSize(file, file.NumPages - 1);

                var pageImageCanvasObject = GetPageImageCanvasObjectModel(canvasObjectModel, file.NumPages - 1, pageSize.Width, pageSize.Height);

                result.Add(pageImageCanvasObject);
                break;
            }
            case PagesToAddTo.AllPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageImageCanvasObject = GetPageImageCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageImageCanvasObject);
                }
                break;
            }
            case PagesToAddTo.EvenPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (i % 2 != 0) continue;

                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageImageCanvasObject = GetPageImageCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageImageCanvasObject);
                }
                break;
            }
            case PagesToAddTo.OddPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (i % 2 == 0) continue;

                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageImageCanvasObject = GetPageImageCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageImageCanvasObject);
                }
                break;
            }
            case PagesToAddTo.CurrentPage:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (!canvasObjectModel.SpecifiedPageIndices.Contains(i)) continue;
                        
                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageImageCanvasObject = GetPageImageCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageImageCanvasObject);
                }
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Yields one drawing model for each page the cut crosses, plus label models on its start and
    /// end pages. Nothing runs until the sequence is enumerated.
    /// </summary>
    private IEnumerable<PageCanvasObjectModel> GetPageCutCanvasObjectModelsForFile(PDFFileModel file,
        MarkedRangeCanvasObjectModel cut)
    {
        if (cut.FileScope == FileScope.SingleFile && cut.SpecifiedFullFileName != file.FullFileName)
        {
            yield break;
        }

        // The range is clipped to the file. A cut stored with StartPageIndex 2 and EndPageIndex 4
        // on a 3-page file visits only page 2, so its end label is never produced.
        for (var pageIndex = Math.Max(cut.StartPageIndex, 0); pageIndex <= Math.Min(cut.EndPageIndex, file.NumPages - 1); pageIndex++)
        {
            var pageSize = GetPageSize(file, pageIndex);

            var drawing = CutGeometry.GetPageDrawing(pageIndex, cut.StartPageIndex, cut.StartPoint, cut.EndPageIndex,
                cut.EndPoint, cut.Style, pageSize.Width, pageSize.Height);

            // An empty drawing adds no model for the page, but the start and end labels below are
            // still considered.
            if (!drawing.IsEmpty)
            {
                // The model covers the whole page from 0,0, so the drawing's coordinates are page
                // coordinates.
                var cutCanvasObject = new PageCutCanvasObjectModel
                {
                    X = 0,
                    Y = 0,
                    Width = pageSize.Width,
                    Height = pageSize.Height,
                    PageNumber = pageIndex,
                    PageWidth = pageSize.Width,
                    PageHeight = pageSize.Height,
                    MarkerHexColor = cut.MarkerHexColor,
                    Drawing = drawing
                };

                // Only a CutCanvasObjectModel sets stroke, fill and arrow colours and stroke
                // width; other marked ranges leave those properties as the page model has them.
                if (cut is CutCanvasObjectModel runningCut)
                {
                    cutCanvasObject.StrokeHexColor = runningCut.StrokeHexColor;
                    cutCanvasObject.FillHexColor = runningCut.FillHexColor;
                    cutCanvasObject.ArrowHexColor = runningCut.ArrowHexColor;
                    cutCanvasObject.StrokeWidth = runningCut.StrokeWidth;
                }

                yield return cutCanvasObject;
            }

            // Labels come only on the cut's own start and end pages, after that page's drawing. A
            // cut that starts and ends on one page therefore yields the drawing, then the start
            // label, then the end label.
            if (pageIndex == cut.StartPageIndex)
            {
                var startLabel = GetCutLabel(cut, cut.StartLabel, cut.StartPoint, isStart: true, cut.StartLabelOffset, pageIndex, pageSize);
                if (startLabel is not null) yield return startLabel;
            }

            if (pageIndex == cut.EndPageIndex)
            {
                var endLabel = GetCutLabel(cut, cut.EndLabel, cut.EndPoint, isStart: false, cut.EndLabelOffset, pageIndex, pageSize);
                if (endLabel is not null) yield return endLabel;
            }
        }
    }

    /// The typeface a cut's labels are set in, or none when no font is
    /// loaded — the label then stays out of the PDF rather than crashing the save.
    private Typeface? CutLabelTypeface(MarkedRangeCanvasObjectModel cut)
    {
        if (!_fontService.Fonts.Any()) return null;

        // A label font that is not loaded falls back to the first loaded font instead of failing.
        var font = _fontService.Fonts.FirstOrDefault(f => f.Name == cut.LabelFont) ?? _fontService.Fonts.First();
        return new TypefaceModel(font, FontStyleExtensions.FromBooleans(cut.LabelIsBold, cut.LabelIsItalic)).TypeFace;
    }

    /// The label placed beside its marker, or none when it has no text, no
    /// font, or no place that fits it.
    private PageTextCanvasObjectModel? GetCutLabel(MarkedRangeCanvasObjectModel cut, string text, LinePoint marker,
        bool isStart, LinePoint? offset, int pageNumber, Size pageSize)
    {
        // Blank or whitespace-only text returns null before any font work.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (CutLabelTypeface(cut) is not { } typeface) return null;

        // Repeats CutLabelTypeface's lookup, including its first-font fallback, so the label model
        // names the font actually used.
        var font = _fontService.Fonts.FirstOrDefault(f => f.Name == cut.LabelFont) ?? _fontService.Fonts.First();

        // The label is set against its marker using the marker style, the marker height, the label
        // font and size, and any stored offset.
        var placement = CutLabels.Place(text, marker, isStart, cut.MarkerStyle, cut.Style.MarkerHeight, typeface,
            cut.LabelFontSize, offset);

        // No place fits the label — it stays out, the same as one whose
        // font cannot be loaded.
        if (placement is null) return null;

        // Carried as a text object, so the label comes out as text in the PDF
        // instead of a picture of it taken from the screen.
        var labelObject = new TextCanvasObjectModel
        {
            Font = font.Name,
            FontSize = cut.LabelFontSize,
            IsBold = cut.LabelIsBold,
            IsItalic = cut.LabelIsItalic,
            HexColor = cut.LabelHexColor,
            TextAlignment = TextAlignment.Center,
            PositionAnchor = PageLocation.TopLeft,
            Text = text
        };

        // The placement is written as relative PDF units and is read under the TopLeft anchor set
        // above.
        labelObject.RelativeXPdfUnits = placement.X;
        labelObject.RelativeYPdfUnits = placement.Y;
        labelObject.WidthPdfUnits = placement.Width;
        labelObject.HeightPdfUnits = placement.Height;

        // The label goes through the normal text layout, so it is wrapped and clipped to its box
        // like any text. It also receives the cut's id along with the cut's drawing.
        return GetPageTextCanvasObjectModel(labelObject, text, pageNumber, pageSize.Width, pageSize.Height);
    }

    /// <summary>
    /// Uses the same page selection as the text helper; the concrete page model type is chosen from
    /// the shape's type.
    /// </summary>
    private IEnumerable<PageShapeCanvasObjectModel> GetPageShapeCanvasObjectModelsForFile(PDFFileModel file, ShapeCanvasObjectModel canvasObjectModel)
    {
        var result = new List<PageShapeCanvasObjectModel>();

        if (canvasObjectModel.FileScope == FileScope.SingleFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName)
        {
            return result;
        }

        switch (canvasObjectModel.PagesToAddTo)
        {
            case PagesToAddTo.FirstPage:
            {
                var pageSize = GetPageSize(file, 0);

                var pageShapeCanvasObject = GetPageShapeCanvasObjectModel(canvasObjectModel, 0, pageSize.Width, pageSize.Height);

                result.Add(pageShapeCanvasObject);
                break;
            }
            case PagesToAddTo.LastPage:
            {
                var pageSize = GetPageSize(file, file.NumPages - 1);

                var pageShapeCanvasObject = GetPageShapeCanvasObjectModel(canvasObjectModel, file.NumPages - 1, pageSize.Width, pageSize.Height);

                result.Add(pageShapeCanvasObject);
                break;
            }
            case PagesToAddTo.AllPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageShapeCanvasObject = GetPageShapeCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageShapeCanvasObject);
                }
                break;
            }
            case PagesToAddTo.EvenPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (i % 2 != 0) continue;

                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageShapeCanvasObject = GetPageShapeCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageShapeCanvasObject);
                }
                break;
            }
            case PagesToAddTo.OddPages:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (i % 2 == 0) continue;

                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageShapeCanvasObject = GetPageShapeCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageShapeCanvasObject);
                }
                break;
            }
            case PagesToAddTo.CurrentPage:
            {
                for (var i = 0; i < file.NumPages; i++)
                {
                    if (!canvasObjectModel.SpecifiedPageIndices.Contains(i)) continue;
                        
                    var pageSize = GetPageSize(file, zeroBasedPageNumber: i);

                    var pageShapeCanvasObject = GetPageShapeCanvasObjectModel(canvasObjectModel, i, pageSize.Width, pageSize.Height);

                    result.Add(pageShapeCanvasObject);
                }
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Chooses pages from what will actually print: PagesToPrint minus FoldoutPages, made
    /// zero-based. Here Even and Odd count positions in that list, not page indices.
    /// </summary>
    private IEnumerable<PageTextCanvasObjectModel> GetPageTextCanvasObjectModelsForFileForPrinting(PDFFileModel file, TextFormattingCanvasObjectModel canvasObjectModel, string text)
    {
        var result = new List<PageTextCanvasObjectModel>();

        if (canvasObjectModel.FileScope == FileScope.SingleFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName)
        {
            return result;
        }

        // Example: PagesToPrint 1, 2, 3, 4 with foldout page 3 gives indices 0, 1, 3. Except also
        // drops duplicates and keeps first-seen order.
        var pageIndices = file.PagesToPrint
            .Except(file.FoldoutPages)
            .Select(n => n - 1)
            .ToList();

        switch (canvasObjectModel.PagesToAddTo)
        {
            case PagesToAddTo.FirstPage:
            {
                // First and Last need at least one printable non-foldout page, because First and
                // Last throw on an empty list. RenderCopyLabelPreviewAsync checks for that case
                // before calling in.
                var pageIndex = pageIndices.First();

                var pageSize = GetPageSize(file, pageIndex);

                var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, pageIndex, pageSize.Width, pageSize.Height);

                result.Add(pageTextCanvasObject);
                break;
            }
            case PagesToAddTo.LastPage:
            {
                var pageIndex = pageIndices.Last();

                var pageSize = GetPageSize(file, pageIndex);

                var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, pageIndex, pageSize.Width, pageSize.Height);

                result.Add(pageTextCanvasObject);
                break;
            }
            case PagesToAddTo.AllPages:
            {
                for (var i = 0; i < pageIndices.Count; i++)
                {
                    var pageIndex = pageIndices[i];

                    var pageSize = GetPageSize(file, pageIndex);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, pageIndex, pageSize.Width, pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
            case PagesToAddTo.EvenPages:
            {
                for (var i = 0; i < pageIndices.Count; i++)
                {
                    // Position 0 counts as even, so Even stamps the first, third, fifth printed
                    // page; with indices 0, 1, 3 it stamps 0 and 3.
                    if (i.IsOdd()) continue;

                    var pageIndex = pageIndices[i];

                    var pageSize = GetPageSize(file, pageIndex);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, pageIndex, pageSize.Width,
                        pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
            case PagesToAddTo.OddPages:
            {
                for (var i = 0; i < pageIndices.Count; i++)
                {
                    // Odd stamps the second, fourth and later alternate printed pages; with
                    // indices 0, 1, 3 it stamps only 1.
                    if (i.IsEven()) continue;

                    var pageIndex = pageIndices[i];

                    var pageSize = GetPageSize(file, pageIndex);

                    var pageTextCanvasObject = GetPageTextCanvasObjectModel(canvasObjectModel, text, pageIndex, pageSize.Width,
                        pageSize.Height);

                    result.Add(pageTextCanvasObject);
                }
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Standardizes the position and styling of the text canvas object onto single page object models for each file.
    /// </summary>
    /// <param name="tfcom">The text formatting being used to standardize text position and appearance on the final document.</param>
    /// <param name="text">The text to be standardized.</param>
    /// <param name="pageNumber">The page this resultant page text object is to sit on.</param>
    /// <param name="pageWidth">The pdf page width.</param>
    /// <param name="pageHeight">The pdf page height.</param>
    /// <returns>A PageTextCanvasObject page model.</returns>
    public PageTextCanvasObjectModel GetPageTextCanvasObjectModel(TextFormattingCanvasObjectModel tfcom, string text, int pageNumber, double pageWidth, double pageHeight)
    {
        // Fonts are resolved by exact family name. An empty font list, or a name not in it, throws
        // ServiceException with a message key, and the unknown-name case also carries the
        // requested name.
        if (!_fontService.Fonts.Any())
        {
            throw new ServiceException("CouldNotLoadFonts");
        }

        var textAlignment = tfcom.TextAlignment.ToAvalonia();
        var font = _fontService.Fonts.FirstOrDefault(f => f.Name == tfcom.Font);
        if (font is null)
        {
            throw new ServiceException("CouldNotLoadFont", tfcom.Font);
        }

        // The bold and italic flags combine into one FontStyle for the typeface.
        var fontStyle = FontStyleExtensions.FromBooleans(tfcom.IsBold, tfcom.IsItalic);
        var textTypeface = new TypefaceModel(font, fontStyle);

        // Lines the box will actually take, counted by the same layout the
        // editor built them with — so the PDF breaks where the screen did.
        using var layout = TextBoxLayout.Create(text, textTypeface.TypeFace, tfcom.FontSize, textAlignment, tfcom.WidthPdfUnits);
        // FittingLines counts how many laid-out lines fit in HeightPdfUnits; lines below those are
        // dropped rather than drawn past the box.
        var linesToShow = TextBoxLayout.FittingLines(layout, textTypeface.TypeFace, tfcom.FontSize, tfcom.HeightPdfUnits);

        var lines = new List<Line>();

        foreach (var textLine in layout.TextLines.Take(linesToShow))
        {
            // Each line's text is cut from the source by the line's first source index and length.
            var lineStart = textLine.FirstTextSourceIndex;
            var lineLength = textLine.Length;
            var lineText = text.Substring(lineStart, lineLength);

            var lineHeight = textLine.Height;

            var glyphs = new List<Character>();

            foreach (var textRun in textLine.TextRuns)
            {
                // Only shaped runs carry glyphs; any other kind of run adds nothing to the line.
                if (textRun is ShapedTextRun shaped)
                    glyphs.AddRange(Glyphs(shaped, textTypeface));
            }

            // Glyphs past the box's side are left off the line.
            var glyphX = textLine.Start;
            // TakeWhile stops at the first glyph that does not fit, and the captured pen carries
            // across calls, so every glyph after that one is dropped even if a later one would
            // fit. Example: with start 0, a box 100 wide and advances 40, 40, 40, the third glyph
            // is tested at 80. FitsAcross decides whether 80 plus 40 fits in 100; if it does not,
            // two glyphs stay.
            var takenGlyphs = glyphs.TakeWhile(glyph =>
            {
                var fits = TextBoxLayout.FitsAcross(glyphX, glyph.Advance, tfcom.WidthPdfUnits);
                glyphX += glyph.Advance;
                return fits;
            }).Count();
            // The trim works by count, so the list keeps its order and the kept glyphs are exactly
            // those tested true.
            glyphs.RemoveRange(takenGlyphs, glyphs.Count - takenGlyphs);

            lines.Add(new Line(lineText, lineHeight, textLine.Start, glyphs, textLine.Baseline));
        }

        // X and Y come from the anchor, the page size and the relative offsets. Y is measured down
        // from the page top; GetPosition turns both into page space when drawing.
        var pageTextCanvasObject = new PageTextCanvasObjectModel
        {
            Width = tfcom.WidthPdfUnits,
            Height = tfcom.HeightPdfUnits,
            X = CanvasPositionHelper.GetXFromRelativeX(tfcom.PositionAnchor, pageWidth, tfcom.RelativeXPdfUnits, tfcom.WidthPdfUnits),
            Y = CanvasPositionHelper.GetYFromRelativeY(tfcom.PositionAnchor, pageHeight, tfcom.RelativeYPdfUnits, tfcom.HeightPdfUnits),
            HexColor = tfcom.HexColor,
            TypefaceModel = textTypeface,
            Lines = lines,
            PageNumber = pageNumber,
            FontSize = tfcom.FontSize,
            BaseLineY = lines.Count > 0 ? lines[0].Baseline : 0,
            PageWidth = pageWidth,
            PageHeight = pageHeight
        };

        return pageTextCanvasObject;
    }

    /// Whether a shaped run was drawn with the text's own face, named and
    /// weighted as the text asks for, with nothing simulated.
    private static bool IsTextsOwnFace(ShapedTextRun run, GlyphFont face, TypefaceModel text)
    {
        // All checks must pass for a run's characters to count as the text's own face; any
        // difference marks them with their fallback face. Bold needs weight exactly 700 and
        // regular needs less than 600, so a 600 face never counts as the text's own.
        if (run.Properties.Typeface.FontFamily.Name != text.TypeFace.FontFamily.Name) return false;
        // A family that does not list the requested style never counts as its own face, even when
        // the name matches.
        if (!text.FontFamilyModel.FontStyles.ContainsKey(text.FontStyle)) return false;
        if (face.SimulatedBold || face.SimulatedOblique) return false;
        if (face.IsItalic != text.FontStyle.IsItalic()) return false;

        return text.FontStyle.IsBold() ? face.Weight == 700 : face.Weight < 600;
    }

    /// Each cluster the run was drawn with, taken from the shaped text itself
    /// rather than remeasured.
    private static IEnumerable<Character> Glyphs(ShapedTextRun run, TypefaceModel textTypeface)
    {
        // Characters is the run's slice of text, while cluster values are source offsets; they are
        // rebased below so they index into this slice.
        var glyphRun = run.GlyphRun;
        var runText = glyphRun.Characters.Span.ToString();
        var glyphTypeface = glyphRun.GlyphTypeface;
        var face = GlyphFont.Of(glyphTypeface);
        // Null means the character is drawn in the text's own font; otherwise it carries the face
        // to embed.
        GlyphFont? faceMatchesText = IsTextsOwnFace(run, face, textTypeface) ? null : face;

        var infos = glyphRun.GlyphInfos;
        if (infos.Count == 0) yield break;

        // Scale turns design units into the run's size: at 12 pt with a 2048-unit em, an advance
        // of 1139 units becomes about 6.67.
        var scale = glyphRun.FontRenderingEmSize / glyphTypeface.Metrics.DesignEmHeight;
        var first = int.MaxValue;
        // Clusters are rebased on the smallest cluster in the run, whatever order the glyph infos
        // come in.
        for (var index = 0; index < infos.Count; index++) first = Math.Min(first, infos[index].GlyphCluster);

        for (var index = 0; index < infos.Count; index++)
        {
            var cluster = infos[index].GlyphCluster - first;
            // A glyph sharing its predecessor's cluster was already emitted with it, so each
            // cluster yields one Character. Example: rebased clusters 0, 0, 1, 3 over text of
            // length 4 give [0..1) with two glyphs, then [1..3), then [3..4).
            if (index > 0 && cluster == infos[index - 1].GlyphCluster - first) continue;

            // The cluster's text runs up to where the next cluster begins.
            var end = runText.Length;
            // The cluster ends where the next glyph with a different cluster begins, or at the end
            // of the run's text.
            for (var next = index + 1; next < infos.Count; next++)
                if (infos[next].GlyphCluster - first != cluster) { end = infos[next].GlyphCluster - first; break; }

            // Clusters outside the text, or with no characters, are skipped, so the substring
            // below stays in range.
            if (cluster < 0 || cluster >= runText.Length || end <= cluster) continue;

            // Every glyph sharing the cluster, each with its own offset.
            var glyphs = new List<ShapedGlyph>();
            // Only consecutive glyphs with the same cluster are gathered; the loop stops at the
            // first different one.
            for (var glyph = index; glyph < infos.Count && infos[glyph].GlyphCluster - first == cluster; glyph++)
            {
                glyphs.Add(new ShapedGlyph(infos[glyph].GlyphIndex, infos[glyph].GlyphAdvance,
                    infos[glyph].GlyphOffset.X, infos[glyph].GlyphOffset.Y));
            }

            var clusterText = runText[cluster..Math.Min(end, runText.Length)];

            // Newlines draw nothing.
            if (clusterText.IsNewlineCharacters()) continue;

            // The advance is the sum over the cluster's glyphs, so the drawing pen moves past the
            // whole cluster at once.
            yield return new Character(clusterText, glyphs.Sum(glyph => glyph.Advance), faceMatchesText, glyphs,
                IsPlainText(clusterText, glyphs, glyphTypeface, scale));
        }
    }

    /// Whether the cluster is one glyph right on its own pen position, at the
    /// advance the font itself gives for it: only such a stretch of a run can
    /// be set with its characters' own positions and advances, and a run set
    /// that way lands as the editor measured it.
    private static bool IsPlainText(string clusterText, List<ShapedGlyph> glyphs, GlyphTypeface glyphTypeface, double scale)
    {
        // A cluster with two or more glyphs, or with any offset, is never plain.
        if (glyphs.Count != 1 || glyphs[0].OffsetX != 0 || glyphs[0].OffsetY != 0) return false;

        var runes = clusterText.EnumerateRunes();
        // The cluster must be exactly one Unicode scalar. A surrogate pair is one rune of length 2
        // and still passes, but a letter followed by a combining mark does not.
        if (!runes.MoveNext() || runes.Current.Utf16SequenceLength != clusterText.Length) return false;

        // The font's own character map must give the very glyph the shaper chose, so a substituted
        // form such as a ligature fails here. The font's advance, scaled, must also match the
        // shaped advance to within 0.05.
        return glyphTypeface.CharacterToGlyphMap.TryGetGlyph(runes.Current.Value, out var glyph)
            && glyph == glyphs[0].Id
            && glyphTypeface.TryGetHorizontalGlyphAdvance(glyph, out var advance)
            && Math.Abs(advance * scale - glyphs[0].Advance) <= 0.05;
    }

    /// <summary>
    /// Builds the image model for one page; its position is resolved from the anchor and page size,
    /// as for text.
    /// </summary>
    public PageImageCanvasObjectModel GetPageImageCanvasObjectModel(ImageCanvasObjectModel picom, int pageNumber, double pageWidth, double pageHeight)
    {
        return new PageImageCanvasObjectModel
        {
            Width = picom.WidthPdfUnits,
            Height = picom.HeightPdfUnits,
            X = CanvasPositionHelper.GetXFromRelativeX(picom.PositionAnchor, pageWidth, picom.RelativeXPdfUnits, picom.WidthPdfUnits),
            Y = CanvasPositionHelper.GetYFromRelativeY(picom.PositionAnchor, pageHeight, picom.RelativeYPdfUnits, picom.HeightPdfUnits),
            PageNumber = pageNumber,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ImageData = picom.ImageData
        };
    }

    /// <summary>
    /// Any shape model not matched below becomes a rectangle.
    /// </summary>
    private PageShapeCanvasObjectModel GetPageShapeCanvasObjectModel(ShapeCanvasObjectModel scom, int pageNumber, double pageWidth, double pageHeight)
    {
        PageShapeCanvasObjectModel pageShapeCanvasObject = scom switch
        {
            OvalCanvasObjectModel => new PageOvalCanvasObjectModel(),
            LineCanvasObjectModel line => new PageLineCanvasObjectModel
            {
                StartCorner = line.StartCorner,
                LineStyle = line.LineStyle,
                StartArrowHead = line.StartArrowHead,
                EndArrowHead = line.EndArrowHead
            },
            FreeformCanvasObjectModel freeform => new PageFreeformCanvasObjectModel
            {
                Outline = freeform.Outline
            },
            FreeformLineCanvasObjectModel freeformLine => new PageFreeformLineCanvasObjectModel
            {
                Path = freeformLine.Path,
                LineStyle = freeformLine.LineStyle,
                StartArrowHead = freeformLine.StartArrowHead,
                EndArrowHead = freeformLine.EndArrowHead
            },
            _ => new PageRectangleCanvasObjectModel()
        };

        // The box, page and stroke properties are set after the switch, so every concrete type
        // gets them in the same way.
        pageShapeCanvasObject.Width = scom.WidthPdfUnits;
        pageShapeCanvasObject.Height = scom.HeightPdfUnits;
        pageShapeCanvasObject.X = CanvasPositionHelper.GetXFromRelativeX(scom.PositionAnchor, pageWidth, scom.RelativeXPdfUnits, scom.WidthPdfUnits);
        pageShapeCanvasObject.Y = CanvasPositionHelper.GetYFromRelativeY(scom.PositionAnchor, pageHeight, scom.RelativeYPdfUnits, scom.HeightPdfUnits);
        pageShapeCanvasObject.PageNumber = pageNumber;
        pageShapeCanvasObject.PageWidth = pageWidth;
        pageShapeCanvasObject.PageHeight = pageHeight;
        pageShapeCanvasObject.FillHexColor = scom.FillHexColor;
        pageShapeCanvasObject.StrokeWidth = scom.StrokeWidth;
        pageShapeCanvasObject.StrokeHexColor = scom.StrokeHexColor;

        return pageShapeCanvasObject;
    }

    /// The face a character is embedded from: its own fallback face, or the
    /// text's own face when the fallback one cannot be found.
    private static Face FontOf(PageTextCanvasObjectModel text, Character character, IReadOnlySet<Face> missing) =>
        character.Font is { } font && !missing.Contains(Face.Of(font)) ? Face.Of(font) : Face.Of(text.TypefaceModel.FontFamilyModel.Name, text.TypefaceModel.FontStyle);

    /// The font embedded for a face, subset to the characters and glyphs it
    /// draws, and keyed by the face and that use.
    private static nint LoadFont(PdfDocument document, Face font, FontUse use, Func<PdfFont?> fontFile) =>
        document.LoadFont($"{font.Family}|{font.Weight}|{font.IsItalic}|{use.Characters}|{string.Join(',', use.Glyphs)}", () => fontFile() switch
        {
            { } file => FontSubsetter.TrySubset(file, use.Characters, use.Glyphs) ?? file.Data,
            null => null
        });

    /// A face by family, weight and slant.
    private readonly record struct Face(string Family, int Weight, bool IsItalic)
    {
        /// <summary>
        /// Bold maps to weight 700 and anything else to 400, matching the weight test in
        /// IsTextsOwnFace.
        /// </summary>
        public static Face Of(string family, FontStyle style) => new(family, style.IsBold() ? 700 : 400, style.IsItalic());

        /// <summary>
        /// A fallback face keeps its real weight, so a 600 face is a different key from both 400
        /// and 700.
        /// </summary>
        public static Face Of(GlyphFont font) => new(font.Family, font.Weight, font.IsItalic);
    }

    /// The characters and glyphs a face is drawn with.
    private sealed record FontUse(string Characters, ushort[] Glyphs)
    {
        /// <summary>
        /// The use given to the text's own face when no character in these objects was gathered for
        /// it.
        /// </summary>
        public static readonly FontUse None = new("", []);
    }

    /// The font and simulation a run is drawn with; consecutive characters
    /// with the same look go out together as one run.
    private readonly record struct Look(nint Font, float Slant, float EmboldenWidth);

    /// The pen of the line being set, and the run gathered along it.
    private struct LineDrawing
    {
        /// <summary>
        /// lineX is the page-space pen at the line's start; runX is measured from it, so a run is
        /// set at lineX + runX.
        /// </summary>
        public float lineX;
        public float baselineY;
        public double runX;
        public Look runLook;
        public List<uint> runGlyphs;
        public StringBuilder runText;
    }

    /// Draws a text object's lines onto its page. Plain glyphs with the same
    /// look go out together as one run with their text; clusters whose glyphs
    /// the shaper moved go out glyph by glyph at their own positions. A
    /// character whose fallback face cannot be embedded is drawn as text in
    /// the text's own font, and text with no font at all is left out with a
    /// warning.
    private void DrawPageTextCanvasObjectToPdfPage(PdfDocument document,
        PageTextCanvasObjectModel textCanvasObject, IReadOnlyDictionary<Face, FontUse> fontUses, IReadOnlySet<Face> missing)
    {
        // The page handle is disposed when drawing ends; GenerateContent is called once, after
        // every line has been added.
        using var page = document.GetPage(textCanvasObject.PageNumber);

        // SKColor.Parse throws on a malformed hex colour, before anything is added to the page.
        var color = Color.Parse(textCanvasObject.HexColor);
        var fontSize = (float)textCanvasObject.FontSize;

        // The text's own face, loaded only when a character needs it.
        var typeface = textCanvasObject.TypefaceModel;
        var textFontKey = Face.Of(typeface.FontFamilyModel.Name, typeface.FontStyle);
        // Lazy loads the text's own font at most once per text object, and only when some
        // character is drawn in it or stands in for a missing face.
        var textFont = new Lazy<nint>(() => LoadFont(document, textFontKey, fontUses.GetValueOrDefault(textFontKey, FontUse.None), () => TextFontFile(typeface)));

        var baselineY = 0d;
        var toldLeftOut = false;

        foreach (var lineModel in textCanvasObject.Lines)
        {
            // Each line starts at the box's X plus the line's start. Its baseline is the box's Y,
            // plus all earlier line heights, plus this line's baseline, and both get the same 6
            // added. Example: with box Y 100, a first line of height 14 and baseline 11, and a
            // second line with baseline 11, the baselines are 117 and 131.
            var line = new LineDrawing
            {
                lineX = (float)textCanvasObject.X + 6f + (float)lineModel.Start,
                baselineY = (float)textCanvasObject.Y + (float)(baselineY + lineModel.Baseline) + 6f,
                runX = 0,
                runLook = default,
                runGlyphs = [],
                runText = new StringBuilder()
            };

            // clusterX is the pen along the line, relative to lineX. It advances past every
            // cluster, drawn or not, so later glyphs keep their positions.
            var clusterX = 0d;

            foreach (var glyph in lineModel.Glyphs)
            {
                var glyphs = glyph.Glyphs ?? [];
                Look look;

                if (glyph.Font is { } face)
                {
                    var fallbackKey = Face.Of(face);

                    // A missing fallback face gets a zero font, handled just below; any other
                    // fallback face loads its subset from fontUses, which
                    // DrawPageCanvasObjectsToPdfDocument fills for every face not missing.
                    // Simulated oblique slants by 0.3, and simulated bold emboldens by a width
                    // taken from the size.
                    look = new Look(missing.Contains(fallbackKey) ? nint.Zero : LoadFont(document, fallbackKey, fontUses[fallbackKey], () => _fontService.TryGetFontFile(fallbackKey.Family, fallbackKey.Weight, fallbackKey.IsItalic)), face.SimulatedOblique ? SimulatedObliqueSlant : 0, face.SimulatedBold ? SimulatedBoldWidth(fontSize) : 0);

                    if (look.Font == nint.Zero)
                    {
                        // The gathered run is set first, so it goes out before this character and
                        // the next run starts fresh after it.
                        FlushRun(ref line);

                        if (textFont.Value != nint.Zero)
                        {
                            var glyphsObject = document.CreateTextObject(textFont.Value, fontSize);

                            // The substitute goes out as text, not glyph ids, at the cluster's pen
                            // position in the text's own font.
                            page.AddText(glyphsObject, glyph.Text, GetPosition(page, (float)(line.lineX + clusterX), line.baselineY), color);
                        }
                        else
                        {
                            PleaseTellUserHowMuchIsGoingMissing(glyph);
                        }

                        clusterX += glyph.Advance;
                        continue;
                    }
                }
                else
                {
                    // Characters with no fallback face use the text's own font, which triggers its
                    // lazy load the first time.
                    look = new Look(textFont.Value, 0, 0);

                    if (look.Font == nint.Zero)
                    {
                        FlushRun(ref line);
                        PleaseTellUserHowMuchIsGoingMissing(glyph);
                        clusterX += glyph.Advance;
                        continue;
                    }
                }

                // A single glyph without offset joins a run even when it is not IsPlain; IsPlain
                // only decides whether the run must end after it.
                var isPlainAdvance = glyphs.Count == 1 && glyphs[0].OffsetX == 0 && glyphs[0].OffsetY == 0;

                if (isPlainAdvance)
                {
                    // A change of look ends the run; Look is a record struct, so the font handle,
                    // slant and embolden width must all match.
                    if (line.runGlyphs.Count > 0 && line.runLook != look) FlushRun(ref line);
                    if (line.runGlyphs.Count == 0)
                    {
                        line.runX = clusterX;
                        line.runLook = look;
                    }

                    line.runGlyphs.Add((uint)glyphs[0].Id);
                    line.runText.Append(glyph.Text);
                    clusterX += glyph.Advance;

                    // A glyph the font's own advance would not place right,
                    // such as a ligature, ends the run so the next one starts
                    // at its own pen position.
                    if (!glyph.IsPlain) FlushRun(ref line);
                    continue;
                }

                // A cluster the shaper moved breaks any run and goes out glyph by glyph.
                FlushRun(ref line);

                // Each glyph of the cluster goes out alone at its own offset.
                var glyphPenX = clusterX;

                for (var index = 0; index < glyphs.Count; index++)
                {
                    // Only the first glyph carries the cluster's text, so its characters appear
                    // once in the page's text; the other glyphs carry empty text.
                    WriteGlyphs(line.lineX + glyphPenX + glyphs[index].OffsetX, line.baselineY + glyphs[index].OffsetY, look,
                        [glyphs[index].Id], index == 0 ? glyph.Text : "");

                    glyphPenX += glyphs[index].Advance;
                }

                clusterX += glyph.Advance;
            }

            FlushRun(ref line);
            // Line heights add up, so the next line's baseline sits below this one.
            baselineY += lineModel.Height;
        }

        page.GenerateContent();

        // Every run or single glyph written gets a new text object in the same font handle and
        // size.
        void WriteGlyphs(double x, double y, Look look, uint[] glyphIds, string text) =>
            page.AddGlyphs(document.CreateTextObject(look.Font, fontSize), glyphIds, text,
                GetPosition(page, (float)x, (float)y), color, look.Slant, look.EmboldenWidth);

        // Sets the run gathered on the current line's pen, if it gathered any.
        void FlushRun(ref LineDrawing drawing)
        {
            // An empty run writes nothing; the glyph and text buffers are cleared either way.
            if (drawing.runGlyphs.Count > 0)
            {
                WriteGlyphs(drawing.lineX + drawing.runX, drawing.baselineY, drawing.runLook, [.. drawing.runGlyphs],
                    drawing.runText.ToString());
            }

            drawing.runGlyphs.Clear();
            drawing.runText.Clear();
        }

        // Warns once per text object when characters are left out for want
        // of a font.
        void PleaseTellUserHowMuchIsGoingMissing(Character character)
        {
            // Only the first left-out character of the object is named in the log; later ones pass
            // silently.
            if (toldLeftOut) return;

            toldLeftOut = true;

            _logger.LogWarning(
                "Text in {Font} ({Style}) left out of page {Page}: no font for it could be loaded, starting at \"{Text}\".",
                typeface.FontFamilyModel.Name, typeface.FontStyle, textCanvasObject.PageNumber + 1, character.Text);
        }
    }

    /// The stroke width a simulated bold is emboldened by: a share of the
    /// font size, from 1/24 at 9 pt and below to 1/32 at 36 pt and above.
    private static float SimulatedBoldWidth(float fontSize)
    {
        // Examples: 9 pt gives 0.375, 22.5 pt gives about 0.82 and 36 pt gives 1.125. Sizes
        // outside 9 to 36 clamp to the end shares.
        var smallness = Math.Clamp((fontSize - 9) / (36 - 9), 0, 1);
        return fontSize * (1f / 24 + -(1f / 96) * smallness);
    }

    /// The file a text's font would be embedded from, or null when the
    /// service cannot provide one.
    private PdfFont? TextFontFile(TypefaceModel typeface)
    {
        // Only InvalidOperationException counts as having no font file; any other exception
        // propagates out of the lazy load.
        try
        {
            return _fontService.GetFontFile(typeface);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The image bytes are decoded by SkiaSharp and placed with the box form of GetPosition.
    /// </summary>
    private void DrawPageImageCanvasObjectToPage(PdfDocument document, PageImageCanvasObjectModel imageCanvasObject)
    {
        using var page = document.GetPage(imageCanvasObject.PageNumber);

        using var memoryStream = new MemoryStream(imageCanvasObject.ImageData);

        using var skData = SKData.Create(memoryStream);

        using var skBitmap = SKBitmap.Decode(skData);

        var position = GetPosition(page, (float)imageCanvasObject.X, (float)imageCanvasObject.Y, (float)imageCanvasObject.Width, (float)imageCanvasObject.Height);

        // The decoded bitmap is placed at the converted corner and sized to the box's width and
        // height in PDF units.
        page.AddImage(skBitmap, position.X, position.Y, imageCanvasObject.Width, imageCanvasObject.Height);
    }

    private void DrawPageRectangleCanvasObjectToPage(PdfDocument document, PageRectangleCanvasObjectModel rectangleCanvasObject)
    {
        using var page = document.GetPage(rectangleCanvasObject.PageNumber);

        var position = GetPosition(page, (float)rectangleCanvasObject.X, (float)rectangleCanvasObject.Y, (float)rectangleCanvasObject.Width, (float)rectangleCanvasObject.Height);

        // Fill and stroke colours are parsed separately; a malformed one throws before the
        // rectangle is added.
        var fillColor = Color.Parse(rectangleCanvasObject.FillHexColor);

        var strokeColor = Color.Parse(rectangleCanvasObject.StrokeHexColor);

        page.AddRectangle(position.X, position.Y, (float)rectangleCanvasObject.Width, (float)rectangleCanvasObject.Height, rectangleCanvasObject.StrokeWidth, strokeColor, fillColor);
    }

    private void DrawPageOvalCanvasObjectToPage(PdfDocument document, PageOvalCanvasObjectModel ovalCanvasObject)
    {
        using var page = document.GetPage(ovalCanvasObject.PageNumber);

        var position = GetPosition(page, (float)ovalCanvasObject.X, (float)ovalCanvasObject.Y, (float)ovalCanvasObject.Width, (float)ovalCanvasObject.Height);

        // The oval uses the same corner conversion and colour parsing as the rectangle, drawn
        // inside the same box.
        var fillColor = Color.Parse(ovalCanvasObject.FillHexColor);

        var strokeColor = Color.Parse(ovalCanvasObject.StrokeHexColor);

        page.AddEllipse(position.X, position.Y, (float)ovalCanvasObject.Width, (float)ovalCanvasObject.Height, ovalCanvasObject.StrokeWidth, strokeColor, fillColor);
    }

    private void DrawPageFreeformCanvasObjectToPage(PdfDocument document, PageFreeformCanvasObjectModel freeformCanvasObject)
    {
        using var page = document.GetPage(freeformCanvasObject.PageNumber);

        var width = (float)freeformCanvasObject.Width;
        var height = (float)freeformCanvasObject.Height;
        var position = GetPosition(page, (float)freeformCanvasObject.X, (float)freeformCanvasObject.Y, width, height);

        // The outline's smoothed rings, flipped into PDF space where y runs up.
        var rings = freeformCanvasObject.Outline.ToBox(width, height).SmoothRings().Select(ring => ring
            .Select(point => new SKPoint((float)point.X, height - (float)point.Y))
            .ToList()).ToList();

        // Example of the flip: in a box 50 high, the point (10, 5) becomes (10, 45). The rings are
        // placed relative to the converted corner.
        page.AddOutline(position.X, position.Y, rings, freeformCanvasObject.StrokeWidth,
            SKColor.Parse(freeformCanvasObject.StrokeHexColor), SKColor.Parse(freeformCanvasObject.FillHexColor));
    }

    private void DrawPageCutCanvasObjectToPage(PdfDocument document, PageCutCanvasObjectModel cutCanvasObject)
    {
        using var page = document.GetPage(cutCanvasObject.PageNumber);

        var height = (float)cutCanvasObject.Height;
        // The drawing spans the whole page, so its box is placed at 0,0 with the page's width and
        // height.
        var position = GetPosition(page, 0, 0, (float)cutCanvasObject.Width, height);

        // The background first, then the strokes, markers in the marker colour.
        var strokeColor = SKColor.Parse(cutCanvasObject.StrokeHexColor);
        var markerColor = SKColor.Parse(cutCanvasObject.MarkerHexColor);
        var arrowColor = SKColor.Parse(cutCanvasObject.ArrowHexColor);

        SKPoint ToPage(LinePoint point) => new((float)point.X, height - (float)point.Y);

        // When present, the background is filled with zero width and a transparent stroke, leaving
        // only the fill.
        if (cutCanvasObject.Drawing.Background is { } background)
        {
            page.AddOutline(position.X, position.Y, new List<IReadOnlyList<SKPoint>> { background.Select(ToPage).ToList() }, 0, SKColors.Transparent, SKColor.Parse(cutCanvasObject.FillHexColor));
        }

        // Strokes flagged as markers use the marker colour and all others the stroke colour; none
        // are dashed.
        foreach (var stroke in cutCanvasObject.Drawing.Strokes)
            page.AddPath(position.X, position.Y, stroke.Points.Select(ToPage).ToList(), false, (float)stroke.Width,
                stroke.IsMarker ? markerColor : strokeColor, null, false);

        // Arrow heads last — over the strokes — in the editor's arrow colour.
        foreach (var head in cutCanvasObject.Drawing.Heads)
            page.AddPath(position.X, position.Y, head.Points.Select(ToPage).ToList(), head.IsFilled,
                (float)cutCanvasObject.Drawing.HeadWidth, arrowColor);
    }

    /// <summary>
    /// Draws a straight line from the same ends and dash pattern the editor uses; the stroke and
    /// its heads share one colour and width.
    /// </summary>
    private void DrawPageLineCanvasObjectToPage(PdfDocument document, PageLineCanvasObjectModel lineCanvasObject)
    {
        // A line the editor drew as nothing at all — a zero-width stroke —
        // stays nothing in the page: no path is carried out, because there is
        // nothing to carry.
        if (lineCanvasObject.StrokeWidth <= 0)
        {
            return;
        }

        using var page = document.GetPage(lineCanvasObject.PageNumber);

        var width = (float)lineCanvasObject.Width;
        var height = (float)lineCanvasObject.Height;
        var position = GetPosition(page, (float)lineCanvasObject.X, (float)lineCanvasObject.Y, width, height);
        var color = SKColor.Parse(lineCanvasObject.StrokeHexColor);

        // The very same geometry the editor drew from, shown flat onto the
        // page's drawn extent — the editor's first point is its top; a PDF
        // page's is the bottom — so each drawing uses exactly the line shown.
        var (start, end) = CanvasLineGeometry.GetEnds(lineCanvasObject.StartCorner, width, height);

        // An empty dash list means a solid line, so dashes are converted to floats only when there
        // are some.
        var drawing = CanvasLineGeometry.GetDrawing(start, end, lineCanvasObject.StrokeWidth, lineCanvasObject.LineStyle, lineCanvasObject.StartArrowHead, lineCanvasObject.EndArrowHead);

        // The stroke only when its two ends differ; the arrow heads below are
        // drawn either way.
        if (drawing.Start != drawing.End)
            page.AddPath(position.X, position.Y, [new SKPoint((float)drawing.Start.X, height - (float)drawing.Start.Y),
                new SKPoint((float)drawing.End.X, height - (float)drawing.End.Y)], false,
                lineCanvasObject.StrokeWidth, color,
                drawing.Dashes.Count > 0 ? drawing.Dashes.Select(dash => (float)dash).ToArray() : null, false);

        // Heads use the line's stroke width and are filled when the head shape asks for it.
        foreach (var head in drawing.Heads)
            page.AddPath(position.X, position.Y,
                head.Points.Select(point => new SKPoint((float)point.X, height - (float)point.Y)).ToList(),
                head.IsFilled, lineCanvasObject.StrokeWidth, color);
    }

    /// <summary>
    /// Works like the straight line, but the path is the freeform path fitted to the box and may
    /// hold many points.
    /// </summary>
    private void DrawPageFreeformLineCanvasObjectToPage(PdfDocument document, PageFreeformLineCanvasObjectModel freeformLineCanvasObject)
    {
        // A line the editor drew as nothing at all — a zero-width stroke —
        // stays nothing in the page: no path is carried out, because there is
        // nothing to carry.
        if (freeformLineCanvasObject.StrokeWidth <= 0)
        {
            return;
        }

        using var page = document.GetPage(freeformLineCanvasObject.PageNumber);

        var width = (float)freeformLineCanvasObject.Width;
        var height = (float)freeformLineCanvasObject.Height;
        var position = GetPosition(page, (float)freeformLineCanvasObject.X, (float)freeformLineCanvasObject.Y, width, height);
        var color = SKColor.Parse(freeformLineCanvasObject.StrokeHexColor);

        // The very same geometry the editor drew from, shown flat onto the
        // page's drawn extent — the editor's first point is its top; a PDF
        // page's is the bottom — so each drawing uses exactly the line shown.
        var box = freeformLineCanvasObject.Path.ToBox(width, height);

        var drawing = box.GetDrawing(freeformLineCanvasObject.StrokeWidth, freeformLineCanvasObject.LineStyle, freeformLineCanvasObject.StartArrowHead, freeformLineCanvasObject.EndArrowHead);

        // A path with fewer than two points has nothing to stroke; its heads are still drawn.
        if (drawing.Points.Count >= 2)
            page.AddPath(position.X, position.Y,
                drawing.Points.Select(point => new SKPoint((float)point.X, height - (float)point.Y)).ToList(),
                false,
                freeformLineCanvasObject.StrokeWidth, color,
                drawing.Dashes.Count > 0 ? drawing.Dashes.Select(dash => (float)dash).ToArray() : null, true);

        foreach (var head in drawing.Heads)
            page.AddPath(position.X, position.Y,
                head.Points.Select(point => new SKPoint((float)point.X, height - (float)point.Y)).ToList(),
                head.IsFilled, freeformLineCanvasObject.StrokeWidth, color);
    }

    /// <summary>
    /// Converts a top-left editor point to page space, using the page's crop box or, without one,
    /// its media box, together with its rotation. On an unrotated page with a crop box of 0 to 595
    /// by 0 to 842, the point (50, 100) becomes (50, 742).
    /// </summary>
    public SKPoint GetPosition(PdfPage page, float x, float y)
    {
        var cropBox = page.GetCropBox();

        var mediaBox = page.GetMediaBox();

        var rotation = page.GetRotation();

        float left, right, bottom, top;

        if (cropBox != null)
        {
            left = cropBox.Value.Left;
            right = cropBox.Value.Right;
            top = cropBox.Value.Top;
            bottom = cropBox.Value.Bottom;
        }
        else
        {
            left = mediaBox.Left;
            right = mediaBox.Right;
            top = mediaBox.Top;
            bottom = mediaBox.Bottom;
        }

        var adjustedPosition = new SKPoint();

        // Rotation comes as quarter turns 0 to 3; any other value leaves the point at the origin.
        switch (rotation)
        {
            case 0: // 0 degrees
                adjustedPosition.X = left + x;
                adjustedPosition.Y = top - y;
                break;

            // At a quarter turn the editor's y runs right from the left edge and its x runs up
            // from the bottom.
            case 1: // 90 degrees clockwise
                adjustedPosition.X = left + y;
                adjustedPosition.Y = bottom + x;
                break;

            case 2: // 180 degrees
                adjustedPosition.X = right - x;
                adjustedPosition.Y = bottom + y;
                break;

            case 3: // 270 degrees clockwise
                adjustedPosition.X = right - y;
                adjustedPosition.Y = top - x;
                break;
        }

        return adjustedPosition;
    }

    /// <summary>
    /// Using the position models, adjusts the position to be correct for the page's media and crop box.
    /// </summary>
    /// <param name="width">The width of the object to be drawn.</param>
    /// <param name="height">The height of the object to be drawn.</param>
    /// <returns>The adjusted position of the object.</returns>
    public SKPoint GetPosition(PdfPage page, float x, float y, float width, float height)
    {
        var cropBox = page.GetCropBox();

        var mediaBox = page.GetMediaBox();

        var rotation = page.GetRotation();

        float left, right, bottom, top;

        if (cropBox != null)
        {
            left = cropBox.Value.Left;
            right = cropBox.Value.Right;
            top = cropBox.Value.Top;
            bottom = cropBox.Value.Bottom;
        }
        else
        {
            left = mediaBox.Left;
            right = mediaBox.Right;
            top = mediaBox.Top;
            bottom = mediaBox.Bottom;
        }

        var adjustedPosition = new SKPoint();

        switch (rotation)
        {
            case 0: // 0 degrees
                adjustedPosition.X = left + x;
                adjustedPosition.Y = top - y - height;
                break;

            case 1: // 90 degrees clockwise
                adjustedPosition.X = left + y + height;
                adjustedPosition.Y = bottom + x;
                break;

            case 2: // 180 degrees
                adjustedPosition.X = right - x;
                adjustedPosition.Y = bottom + y + height;
                break;

            case 3: // 270 degrees clockwise
                adjustedPosition.X = right - y - height;
                adjustedPosition.Y = top - x;
                break;
        }

        return adjustedPosition;
    }

    #endregion

    #region IPdfDrawingService

    /// <summary>
    /// Builds a PDF of rendered page images, one output page per entry of oneBasedPagesInOrder, in
    /// that order. Labels are drawn into the opened source document in memory only; this method
    /// never saves the source.
    /// </summary>
    public async Task<string> CreatePrintJobPdfAsync(StagedPDFFileModel stagedFile,
        IReadOnlyList<int> oneBasedPagesInOrder, string outputPath)
    {
        var outputDirectory = Path.GetDirectoryName(outputPath);

        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            // Creates the output folder when the path names one; a bare file name needs no folder.
            Directory.CreateDirectory(outputDirectory);
        }

        // Label models are computed once for the whole file and filtered page by page while
        // rendering.
        var pageTextCanvasObjects = await GetPageTextCanvasObjectsForPrinting(stagedFile);

        using var inputStream = FileAccessRetry.OpenRead(stagedFile.FullFileName);

        using var sourceDocument = new PdfDocument(inputStream, stagedFile.Password);
        // The output is created fresh, replacing any file at the path, and is not shared with
        // other openers while it is written.
        using var outputStream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var outputPdf = SKDocument.CreatePdf(outputStream);

        foreach (var oneBasedPageNumber in oneBasedPagesInOrder)
        {
            // Every page number must lie in 1 to NumPages; the first one outside that range throws
            // ArgumentOutOfRangeException.
            if (oneBasedPageNumber is < 1 || oneBasedPageNumber > stagedFile.NumPages)
            {
                throw new ArgumentOutOfRangeException(nameof(oneBasedPagesInOrder),
                    $"Page number {oneBasedPageNumber} is outside the valid range 1..{stagedFile.NumPages}.");
            }

            var pageSize = GetPageSize(sourceDocument, oneBasedPageNumber - 1);

            using var renderedBitmap = PrintPageNotMadeServiceException.Rendering(
                stagedFile.FileNameExtension, oneBasedPageNumber, () =>
                    GetRenderedPageForPrinting(sourceDocument, oneBasedPageNumber, pageTextCanvasObjects));

            using var image = SKImage.FromBitmap(renderedBitmap);

            // Each output page takes the source page's size, and the rendered bitmap is stretched
            // to fill it.
            using var canvas = outputPdf.BeginPage((float)pageSize.Width, (float)pageSize.Height);

            canvas.DrawImage(image, new SKRect(0, 0, (float)pageSize.Width, (float)pageSize.Height));

            outputPdf.EndPage();
        }

        // Close finishes the PDF before the output stream is disposed.
        outputPdf.Close();

        return outputPath;
    }

    /// <summary>
    /// Opens and parses the file on every call; the page loops above call it once per page.
    /// </summary>
    public Size GetPageSize(PDFFileModel file, int zeroBasedPageNumber)
    {
        using var fileStream = FileAccessRetry.OpenRead(file.FullFileName);

        using var document = new PdfDocument(fileStream, file.Password);

        using var pdfPage = document.GetPage(zeroBasedPageNumber);

        return new Size(pdfPage.Width, pdfPage.Height);
    }

    /// <summary>
    /// Uses a document that is already open, so no file is read.
    /// </summary>
    public Size GetPageSize(PdfDocument document, int zeroBasedPageNumber)
    {
        using var pdfPage = document.GetPage(zeroBasedPageNumber);

        return new Size(pdfPage.Width, pdfPage.Height);
    }

    /// <summary>
    /// Draws into every selected PDF file in list order and returns the recorded result for each. A
    /// drawn dictionary passed in is filled in place; a new one compares files by reference.
    /// Unselected and non-PDF files still count in fileIndex and files.Count for numbering.
    /// </summary>
    public async Task<IReadOnlyDictionary<IFile, Drawn>> DrawCanvasObjectsToFiles(IList<FileModel> files,
        IEnumerable<CanvasObjectModel> canvasObjects, IProgress<ProgressReportModel> progress,
        IReadOnlyDictionary<IFile, IReadOnlySet<Guid>>? replacedObjectIds = null,
        Dictionary<IFile, Drawn>? drawn = null)
    {
        // Materialised once, because the objects are read again for every file.
        var canvasObjectModels = canvasObjects.ToList();

        drawn ??= new Dictionary<IFile, Drawn>(ReferenceEqualityComparer.Instance);

        // Progress counts only selected files, although the loop walks all of them.
        var report = ProgressReportModel.InitialiseReport(files.Count(f => f.IsSelected), 0);
        report.CurrentStage = "Drawing...";
        progress.Report(report);
        // The short delay after each report gives up the thread, so progress handlers get a chance
        // to run between files.
        await Task.Delay(10);

        for (int fileIndex = 0; fileIndex < files.Count; fileIndex++)
        {
            if (files[fileIndex] is PDFFileModel { IsSelected: true } pdfFile)
            {
                List<PageCanvasObjectModel> pageCanvasObjects = (await GetPageCanvasObjectModelsForFile(pdfFile, canvasObjectModels, fileIndex, files.Count)).ToList();

                // The objects already in the file that this drawing replaces.
                var replaced = replacedObjectIds?.GetValueOrDefault(pdfFile) ?? new HashSet<Guid>();

                // An exception while drawing one file propagates and stops the files after it;
                // results already recorded stay in drawn.
                drawn[pdfFile] = DrawPageCanvasObjectsToFile(pdfFile, pageCanvasObjects, canvasObjectModels, replaced);

                report.ProgressIncrement++;
                progress.Report(report);
                await Task.Delay(10);
            }
        }

        return drawn;
    }

    /// <summary>
    /// Returns empty when the staged file does not ask for numbering; otherwise it returns one
    /// label model per chosen printable page.
    /// </summary>
    public async Task<IEnumerable<PageTextCanvasObjectModel>> GetPageTextCanvasObjectsForPrinting(StagedPDFFileModel file)
    {
        if (!file.AddNumbering)
        {
            return [];
        }

        var deskNumberCanvasObject = await _editorService.GetPartNumbersCanvasObjectModelByIdAsync(
            DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId);

        if (deskNumberCanvasObject is null)
        {
            throw new ServiceException("CouldNotGetTemplateForDeskNumbers");
        }

        // An explicit label for this copy number wins. Otherwise the copy number and the last desk
        // number are formatted with the template's style and the prefix, for example copy 3 of 8.
        var deskNumberText = file.CopyLabels?.GetValueOrDefault(file.CopyNumber)
            ?? deskNumberCanvasObject.TotalStyle.GetNumberText(
            file.CopyNumber,
            file.LastDeskNumber,
            deskNumberCanvasObject.FractionBarDisplayType,
            file.DeskNumberPrefix ?? "");

        return GetPageTextCanvasObjectModelsForFileForPrinting(file, deskNumberCanvasObject,
            deskNumberText);
    }

    /// <summary>
    /// Returns true when the label would not fit the desk-number template's box at its font and
    /// size. Without a template, or when its font is not loaded, it returns false.
    /// </summary>
    public async Task<bool> CopyLabelOverflowsAsync(string label)
    {
        var template = await _editorService.GetPartNumbersCanvasObjectModelByIdAsync(
            DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId);

        if (template is null || _fontService.Fonts.FirstOrDefault(f => f.Name == template.Font) is not { } family)
        {
            return false;
        }

        var typeface = new TypefaceModel(family, FontStyleExtensions.FromBooleans(template.IsBold, template.IsItalic)).TypeFace;

        return TextBoxLayout.Overflows(label, typeface, template.FontSize, template.TextAlignment.ToAvalonia(),
            template.WidthPdfUnits, template.HeightPdfUnits);
    }

    /// <summary>
    /// Renders a PNG of the area around the copy label on the first page it lands on, sized to fit
    /// within maxWidth by maxHeight. Returns null when there is no template, no printable
    /// non-foldout page, no label model, or an empty crop.
    /// </summary>
    public async Task<byte[]?> RenderCopyLabelPreviewAsync(PDFFileModel file, string label, int maxWidth, int maxHeight)
    {
        var deskNumberCanvasObject = await _editorService.GetPartNumbersCanvasObjectModelByIdAsync(
            DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId);

        // Page numbers are one-based, so a FirstOrDefault of 0 means the list is empty.
        if (deskNumberCanvasObject is null || file.PagesToPrint.Except(file.FoldoutPages).FirstOrDefault() is 0)
        {
            return null;
        }

        // Layout, drawing and rendering run on a pool thread.
        return await Task.Run(() =>
        {
            var canvasObject = GetPageTextCanvasObjectModelsForFileForPrinting(file, deskNumberCanvasObject, label)
                .FirstOrDefault();

            if (canvasObject is null)
            {
                return null;
            }

            using var inputStream = FileAccessRetry.OpenRead(file.FullFileName);
            using var document = new PdfDocument(inputStream, file.Password);

            // The label is drawn into the in-memory document only; the file on disk is left as it
            // was.
            DrawPageCanvasObjectsToPdfDocument(document, [canvasObject]);

            // Flattened first, so the label renders as part of the page.
            using (var page = document.GetPage(canvasObject.PageNumber))
            {
                _ = page.FlattenPage();
            }

            using var pdfPage = document.GetPage(canvasObject.PageNumber);

            // The label with some of the page around it, kept inside the page
            // and grown to the preview's ratio.
            var margin = Math.Max(canvasObject.Height * 2, 24);
            // The margin is twice the label height, but at least 24: a label 20 high gets 40 on
            // each side, then each side is clamped to the page.
            var left = Math.Max(0, canvasObject.X - margin);
            var top = Math.Max(0, canvasObject.Y - margin);
            var right = Math.Min(pdfPage.Width, canvasObject.X + canvasObject.Width + margin);
            var bottom = Math.Min(pdfPage.Height, canvasObject.Y + canvasObject.Height + margin);

            if (right <= left || bottom <= top)
            {
                return null;
            }

            // The width is grown to the height times the preview ratio, then the height to the new
            // width over it. For a 200 by 100 preview the ratio is 2, so a 100 by 80 window grows
            // to 160 wide and stays 80 high.
            var aspect = (double)maxWidth / maxHeight;

            (left, right) = Grown(left, right, (bottom - top) * aspect, pdfPage.Width);
            (top, bottom) = Grown(top, bottom, (right - left) / aspect, pdfPage.Height);

            // The smaller scale keeps the whole window inside the preview; for example, a 160 by
            // 80 window going into 200 by 100 is scaled by 1.25.
            var scale = Math.Min(maxWidth / (right - left), maxHeight / (bottom - top));

            // The page is rendered at that scale, and the window's scaled position and size pick
            // out the pixels kept, each dimension at least 1 pixel.
            using var bitmap = pdfPage.RenderSkia((int)Math.Round(pdfPage.Width * scale), (int)Math.Round(pdfPage.Height * scale),
                (int)Math.Round(left * scale), (int)Math.Round(top * scale),
                Math.Max(1, (int)Math.Round((right - left) * scale)),
                Math.Max(1, (int)Math.Round((bottom - top) * scale)));

            using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);

            return encoded.ToArray();
        });
    }

    /// A range grown on both sides to at least its size, sliding inside the
    /// page where an even share cannot fit — a label at the paper's edge.
    private static (double low, double high) Grown(double from, double to, double size, double limit)
    {
        // A range already at least as large as size comes back unchanged. Grown to 40, 10 to 30
        // becomes 0 to 40, and 5 to 25 becomes -5 to 35, then slides to 0 to 40. With limit 100,
        // 80 to 95 grown to 30 becomes 72.5 to 102.5, then slides to 70 to 100. A size above the
        // limit yields the whole 0 to limit.
        if (to - from >= size) return (from, to);

        var growth = (size - (to - from)) / 2;
        (from, to) = (from - growth, to + growth);

        if (from < 0) { to -= from; from = 0; }
        if (to > limit) { from -= to - limit; to = limit; }

        return (double.Max(0, from), to);
    }

    /// Load page object models for a single file that can then be rendered and printed alongside.
    public SKBitmap GetRenderedPageForPrinting(PdfDocument document, int pageNumber,
        IEnumerable<PageTextCanvasObjectModel> canvasObjects)
    {
        // pageNumber is one-based, while the models carry zero-based page numbers, hence the minus
        // 1.
        var canvasObjectsOnSinglePage = canvasObjects.Where(co => co.PageNumber == pageNumber - 1);

        // Only this page's labels are drawn, onto the caller's in-memory document, before that
        // page is flattened.
        DrawPageCanvasObjectsToPdfDocument(document, canvasObjectsOnSinglePage);

        using (var page = document.GetPage(pageNumber - 1))
        {
            _ = page.FlattenPage();
        }

        // The page is opened again after flattening and rendered from that new handle.
        using var pdfPage = document.GetPage(pageNumber - 1);

        // The caller owns the returned bitmap and must dispose it.
        return pdfPage.RenderSkia(100, 100, 600, 600, PdfRotation.Rotate0, PdfRenderFlags.Annotations | PdfRenderFlags.Printing);
    }
    #endregion IPdfDrawingService

    /// <summary>
    /// Draws the page models onto the file and saves it, then records which
    /// canvas objects the file now holds.
    ///
    /// `pageCanvasOjects` is `canvasObjects` expanded: every canvas
    /// model becomes the objects it draws out into, each pointing back at
    /// it through `ObjectId`, so what is already in the file sorts out
    /// cleanly into the objects this time replaces and the ones it leaves.
    /// </summary>
    private Drawn DrawPageCanvasObjectsToFile(PDFFileModel file, IReadOnlyList<PageCanvasObjectModel> pageCanvasOjects,
        IReadOnlyCollection<CanvasObjectModel> canvasObjects, IReadOnlySet<Guid> replaced)
    {
        // The saved-object record is read before the file changes, so it describes the file as it
        // was.
        var saved = SavedCanvasObjects.Read(file);

        // Drawn into a temporary file beside the original, which then
        // replaces it.
        var temporaryFileName = FileAccessRetry.TempPathFor(file.FullFileName);

        HashSet<Guid> objectIds;

        // The source stream stays open only while drawing and saving to the temporary file; it is
        // closed before the replace.
        using (var fileStream = FileAccessRetry.OpenRead(file.FullFileName))
        {
            using var document = new PdfDocument(fileStream, file.Password);

            // The objects this drawing replaces come out before it draws.
            SavedCanvasObjects.RemoveTagged(document, replaced);

            // Replaced objects are removed first, so a redrawn object takes the place of its
            // earlier copy instead of adding a second one.
            DrawPageCanvasObjectsToPdfDocument(document, pageCanvasOjects);

            // The ids the document's tagged objects carry after drawing.
            objectIds = SavedCanvasObjects.ReadTags(document).Keys.ToHashSet();
            // Saving goes to the temporary file, so the original is untouched if drawing or saving
            // throws.
            FileAccessRetry.WriteTempFile(temporaryFileName, stream => document.Save(stream));
        }

        // The replace happens only after the document and its stream have been disposed.
        FileAccessRetry.ReplaceFile(temporaryFileName, file.FullFileName);

        // Only objects whose tags the saved file holds count as drawn.
        var drawnIds = pageCanvasOjects.Select(o => o.ObjectId).OfType<Guid>().Where(objectIds.Contains).ToHashSet();
        // Objects keep their canvas order; an object whose tag is not in the saved file is left
        // out of the record.
        var drawnObjects = canvasObjects.Where(o => drawnIds.Contains(o.Id)).ToList();
        // Updated combines the earlier record, the replaced ids, the drawn objects and the ids now
        // present in the file for this path.
        var store = SavedCanvasObjects.Updated(saved, replaced, drawnObjects, objectIds, file.FullFileName);

        // A file with no earlier record and nothing to store gets no record written.
        var wroteObjects = saved is not null || store.Objects.Count > 0
            ? SavedCanvasObjects.Write(file, store)
            : true;

        // The flag is true when the record was written or when nothing was drawn that needed
        // recording.
        return new Drawn(drawnIds, wroteObjects || drawnIds.Count == 0);
    }

    /// <summary>
    /// Takes the list of page models and draws them to the pdf file, by page number.
    /// Shared by the printing service and the main drawing implementation.
    /// </summary>
    /// <param name="document">The pdf document to be printed on.</param>
    public void DrawPageCanvasObjectsToPdfDocument(PdfDocument document,
        IEnumerable<PageCanvasObjectModel> pageCanvasObjects)
    {
        // Draws into the document in memory and never saves it; callers save or render it. The
        // list is materialised because it is scanned for fonts before drawing. Characters in a
        // face with no font file add their text, but no glyphs, to the text's own face, because
        // they are drawn as text in that font. Example: an object with "Ab" in its own face and
        // "€" in a found fallback face gives two uses, each with its sorted characters and glyph
        // ids.
        var objects = pageCanvasObjects.ToList();

        // The fallback faces no font file can be found for.
        var missing = objects.OfType<PageTextCanvasObjectModel>().SelectMany(text => text.Lines.SelectMany(line => line.Glyphs)).Select(character => character.Font).OfType<GlyphFont>().Select(Face.Of).Distinct().Where(font => _fontService.TryGetFontFile(font.Family, font.Weight, font.IsItalic) is null).ToHashSet();

        // What each embedded face draws — the characters and the glyphs — so
        // it can be subset; glyphs of a missing face belong to no embedded one.
        var fontUses = objects.OfType<PageTextCanvasObjectModel>().SelectMany(text => text.Lines.SelectMany(line => line.Glyphs).Select(character => (Font: FontOf(text, character, missing), Text: character.Text, Glyphs: character.Font is { } font && missing.Contains(Face.Of(font)) ? Array.Empty<ShapedGlyph>() : character.Glyphs ?? Array.Empty<ShapedGlyph>()))).GroupBy(use => use.Font).ToDictionary(font => font.Key, font => new FontUse(string.Concat(font.SelectMany(use => use.Text.EnumerateRunes()).Distinct().OrderBy(rune => rune.Value)), font.SelectMany(use => use.Glyphs).Select(glyph => glyph.Id).Distinct().Order().ToArray()));

        // Every page that gets an object is isolated once, before anything is drawn on it.
        foreach (var pageNumber in objects.Select(o => o.PageNumber).Distinct())
        {
            document.IsolatePageContent(pageNumber);
        }

        foreach (var pageCanvasObject in objects)
        {
            // The tag is set before each object, so whatever that object adds carries its id;
            // objects without an id are drawn untagged.
            document.ObjectTag = pageCanvasObject.ObjectId is { } objectId ? SavedCanvasObjects.Tag(objectId) : null;

            // Page models of any other type are skipped without error.
            switch (pageCanvasObject)
            {
                case PageTextCanvasObjectModel textCanvasObject:
                    DrawPageTextCanvasObjectToPdfPage(document, textCanvasObject, fontUses, missing);
                    break;
                case PageImageCanvasObjectModel imageCanvasObject:
                    DrawPageImageCanvasObjectToPage(document, imageCanvasObject);
                    break;
                case PageRectangleCanvasObjectModel rectangleCanvasObject:
                    DrawPageRectangleCanvasObjectToPage(document, rectangleCanvasObject);
                    break;
                case PageOvalCanvasObjectModel ovalCanvasObject:
                    DrawPageOvalCanvasObjectToPage(document, ovalCanvasObject);
                    break;
                case PageLineCanvasObjectModel lineCanvasObject:
                    DrawPageLineCanvasObjectToPage(document, lineCanvasObject);
                    break;
                case PageFreeformCanvasObjectModel freeformCanvasObject:
                    DrawPageFreeformCanvasObjectToPage(document, freeformCanvasObject);
                    break;
                case PageFreeformLineCanvasObjectModel freeformLineCanvasObject:
                    DrawPageFreeformLineCanvasObjectToPage(document, freeformLineCanvasObject);
                    break;
                case PageCutCanvasObjectModel cutCanvasObject:
                    DrawPageCutCanvasObjectToPage(document, cutCanvasObject);
                    break;
            }
        }

        // Anything drawn afterwards carries no identity of its own.
        document.ObjectTag = null;
    }
}
