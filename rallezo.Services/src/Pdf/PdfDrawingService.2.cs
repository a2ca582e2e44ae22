/*
 * Turns editor canvas objects (plain text, part numbers, part instruments, work details, images
 * and rectangles) into page-specific models for PDF files and draws them onto those files with
 * PdfiumLight. DrawCanvasObjectsToFiles walks the selected files and expands each object through
 * GetPageCanvasObjectModelsForFile into one model per target page. Text models are shaped with
 * Avalonia into lines and per-glyph advances, so drawing can place every glyph at a fixed
 * position. The models are written into a temporary copy of each file, which then replaces the
 * original. A separate printing path builds desk-number text for a staged file, draws it onto
 * pages held in memory, flattens and rasterises them, and assembles the bitmaps into a new PDF
 * with SkiaSharp. GetPosition converts editor coordinates, measured down from the top-left, into
 * PDF space, taking the crop box and page rotation into account.
 */
using Avalonia.Media.TextFormatting;
using rallezo.Domain.Entities;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Infrastructure.Extensions;
using PdfiumLight;
using SkiaSharp;

namespace rallezo.Services.Pdf;

/// <summary>
/// Holds no per-call state apart from the injected services, so each public method works only from
/// its arguments and the files or documents they name.
/// </summary>
public class PdfDrawingService : IPdfDrawingService {
    /// <summary>
    /// Supplies the part instruments text for a file and fills work-detail templates. Both are used
    /// only when building file-specific text.
    /// </summary>
    private readonly IFileService _fileService;
    /// <summary>
    /// Provides the loaded font families, which are searched by name when shaping text, and the
    /// font bytes that are embedded in the document when text is drawn.
    /// </summary>
    private readonly IFontService _fontService;
    /// <summary>
    /// Used only by the printing path, to fetch the desk-number template object by its fixed id.
    /// </summary>
    private readonly IEditorService _editorService;

    public PdfDrawingService(IFileService fileService, IFontService fontService, IEditorService editorService) {
        _fileService = fileService;
        _fontService = fontService;
        _editorService = editorService;
    }

    /// <summary>
    /// Generates a list of 'CanvasObjectModel's corresponding to pages 
    /// in the given pdf file according to the given list of 'CanvasObjectModel's.
    /// </summary>
    public async Task<IEnumerable<PageCanvasObjectModel>> GetPageCanvasObjectModelsForFile(
        PDFFileModel file,
        IEnumerable<CanvasObjectModel> canvasObjectModels,
        int fileIndex,
        int filesCount) {
        // Results are appended in the order of the incoming canvas objects, and within each object
        // in page order. Later drawing follows this order.
        List<PageCanvasObjectModel> pageCanvasObjectModels = new();

        foreach (CanvasObjectModel canvasObjectModel in canvasObjectModels) {
            // Type tests run from the specialised text kinds down to plain text. All four text
            // kinds are handed on as TextFormattingCanvasObjectModel, so if one of them derived
            // from another, moving its branch later would send it down the wrong path. Objects of
            // any other type add nothing.
            if (canvasObjectModel is PartNumbersCanvasObjectModel partNumbersCanvasObjectModel) {
                // With no override, the number is the file's position in the caller's list plus
                // one. For example, fileIndex 2 of 5 gives part 3, so the text reads as 3 of 5 in
                // whatever style TotalStyle produces.
                int number = file.OverrideNumbering
                                 ? file.PartNumberOverride
                                 : fileIndex + 1;

                // The total is always the caller's filesCount, even when PartNumberOverride
                // supplies the number.
                string partNumberText = partNumbersCanvasObjectModel.TotalStyle.GetNumberText(
                    number,
                    filesCount,
                    partNumbersCanvasObjectModel.FractionBarDisplayType);

                var models = GetPageTextCanvasObjectModelsForFile(
                    file,
                    partNumbersCanvasObjectModel,
                    partNumberText);

                pageCanvasObjectModels.AddRange(models);
            } else if (canvasObjectModel is PartInstrumentsCanvasObjectModel partInstrumentsCanvasObjectModel) {
                // The instruments text is fetched once per file and the same string is placed on
                // every page this object targets.
                string instruments = await _fileService.GetPartInstrumentsFromFileAsync(file);
                var models = GetPageTextCanvasObjectModelsForFile(
                    file,
                    partInstrumentsCanvasObjectModel,
                    instruments);
                pageCanvasObjectModels.AddRange(models);
            } else if (canvasObjectModel is TextCanvasObjectModel textCanvasObjectModel) {
                var models = GetPageTextCanvasObjectModelsForFile(
                    file,
                    textCanvasObjectModel,
                    textCanvasObjectModel.Text);
                pageCanvasObjectModels.AddRange(models);
            } else if (canvasObjectModel is WorkDetailsCanvasObjectModel workDetailsCanvasObjectModel) {
                // A file without work details gets an empty WorkModel, so the template is still
                // processed rather than failing on null.
                string text = _fileService.ReplaceWorkComponents(workDetailsCanvasObjectModel.TextTemplate,
                                                                 file.WorkDetails ?? new WorkModel(),
                                                                 Array.Empty<string>(),
                                                                 true);
                var models = GetPageTextCanvasObjectModelsForFile(file, workDetailsCanvasObjectModel, text);
                pageCanvasObjectModels.AddRange(models);
            } else if (canvasObjectModel is ImageCanvasObjectModel imageCanvasObjectModel) {
                // Images and rectangles carry no text, so they go through their own expanders with
                // the same file-scope and page rules.
                var models = GetPageImageCanvasObjectModelsForFile(file, imageCanvasObjectModel);
                pageCanvasObjectModels.AddRange(models);
            } else if (canvasObjectModel is RectangleCanvasObjectModel rectangleCanvasObjectModel) {
                var models = GetPageRectangleCanvasObjectModelsForFile(file, rectangleCanvasObjectModel);
                pageCanvasObjectModels.AddRange(models);
            }
        }

        return pageCanvasObjectModels;
    }

    /// <summary>
    /// Converts a TextFormattingCanvasObjectModel into a collection of page versions of it based on PagesAdToSetting.
    /// </summary>
    private IEnumerable<PageTextCanvasObjectModel> GetPageTextCanvasObjectModelsForFile(
        PDFFileModel file,
        TextFormattingCanvasObjectModel canvasObjectModel,
        string text) {
        List<PageTextCanvasObjectModel> pageCanvasObjectModels = new();

        // An object limited to one file is matched by exact path with ordinal string comparison.
        // For example, a stored "C:\a.pdf" does not match "c:\a.pdf", and the object produces
        // nothing for that file.
        if (canvasObjectModel.FileScope == FileScope.SpecifiedFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName) {
            return pageCanvasObjectModels;
        }

        // A PagesToAddTo value with no case here leaves the list empty.
        switch (canvasObjectModel.PagesToAddTo) {
            case PagesToAddTo.FirstPage: {
                // The page size is read for each page separately, because pages in one file can
                // differ in size and positions are computed per page.
                Size pageSize = GetPageSize(file, 0);

                PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                    canvasObjectModel,
                    text,
                    0,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.LastPage: {
                // The last page is index NumPages - 1; for a 10-page file that is index 9.
                Size pageSize = GetPageSize(file, file.NumPages - 1);

                PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                    canvasObjectModel,
                    text,
                    file.NumPages - 1,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.AllPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    Size pageSize = GetPageSize(file, i);

                    PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                        canvasObjectModel,
                        text,
                        i,
                        pageSize.Width,
                        pageSize.Height);
                    pageCanvasObjectModels.Add(pageCanvasObjectModel);
                }

                break;
            }
            // "Odd-numbered" means one-based page numbers 1, 3, 5 and so on, which are the even
            // zero-based indices. For example, a 5-page file gets indices 0, 2 and 4.
            case PagesToAddTo.OddNumberedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (i % 2 == 0) {
                        Size pageSize = GetPageSize(file, i);

                        PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                            canvasObjectModel,
                            text,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            // One-based pages 2, 4 and so on; a 5-page file gets indices 1 and 3.
            case PagesToAddTo.EvenNumberedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (i % 2 != 0) {
                        Size pageSize = GetPageSize(file, i);

                        PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                            canvasObjectModel,
                            text,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            case PagesToAddTo.SpecifiedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    // SpecifiedPageIndices are zero-based. Because the loop walks the file's pages
                    // rather than the list, a value outside 0..NumPages-1 never matches, and a
                    // duplicate value still yields only one model.
                    if (canvasObjectModel.SpecifiedPageIndices.Contains(i)) {
                        Size pageSize = GetPageSize(file, i);

                        PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                            canvasObjectModel,
                            text,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
        }

        return pageCanvasObjectModels;
    }

    /// <summary>
    /// Converts a ImageCanvasObjectModel into a collection of page versions of it based on PagesAdToSetting.
    /// </summary>
    private IEnumerable<PageImageCanvasObjectModel> GetPageImageCanvasObjectModelsForFile(
        PDFFileModel file,
        ImageCanvasObjectModel canvasObjectModel) {
        // Same file-scope check and page rules as the text expander, without text or shaping.
        List<PageImageCanvasObjectModel> pageCanvasObjectModels = new();

        if (canvasObjectModel.FileScope == FileScope.SpecifiedFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName) {
            return pageCanvasObjectModels;
        }

        // Page indices chosen here match the text expander case for case, so mixed objects land on
        // the same pages.
        switch (canvasObjectModel.PagesToAddTo) {
            case PagesToAddTo.FirstPage: {
                Size pageSize = GetPageSize(file, 0);

                PageImageCanvasObjectModel pageCanvasObjectModel = GetPageImageCanvasObjectModel(
                    canvasObjectModel,
                    0,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.LastPage: {
                Size pageSize = GetPageSize(file, file.NumPages - 1);

                PageImageCanvasObjectModel pageCanvasObjectModel = GetPageImageCanvasObjectModel(
                    canvasObjectModel,
                    file.NumPages - 1,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.AllPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    Size pageSize = GetPageSize(file, i);

                    PageImageCanvasObjectModel pageCanvasObjectModel = GetPageImageCanvasObjectModel(
                        canvasObjectModel,
                        i,
                        pageSize.Width,
                        pageSize.Height);
                    pageCanvasObjectModels.Add(pageCanvasObjectModel);
                }

                break;
            }
            case PagesToAddTo.OddNumberedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (i % 2 == 0) {
                        Size pageSize = GetPageSize(file, i);

                        PageImageCanvasObjectModel pageCanvasObjectModel = GetPageImageCanvasObjectModel(
                            canvasObjectModel,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            case PagesToAddTo.EvenNumberedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (i % 2 != 0) {
                        Size pageSize = GetPageSize(file, i);

                        PageImageCanvasObjectModel pageCanvasObjectModel = GetPageImageCanvasObjectModel(
                            canvasObjectModel,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            case PagesToAddTo.SpecifiedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (canvasObjectModel.SpecifiedPageIndices.Contains(i)) {
                        Size pageSize = GetPageSize(file, i);

                        PageImageCanvasObjectModel pageCanvasObjectModel = GetPageImageCanvasObjectModel(
                            canvasObjectModel,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
        }

        return pageCanvasObjectModels;
    } 

    /// <summary>
    /// Converts a RectangleCanvasObjectModel into a collection of page versions of it based on PagesAdToSetting.
    /// </summary>
    private IEnumerable<PageRectangleCanvasObjectModel> GetPageRectangleCanvasObjectModelsForFile(
        PDFFileModel file,
        RectangleCanvasObjectModel canvasObjectModel) {
        // Same file-scope check and page rules as the text and image expanders.
        List<PageRectangleCanvasObjectModel> pageCanvasObjectModels = new();

        if (canvasObjectModel.FileScope == FileScope.SpecifiedFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName) {
            return pageCanvasObjectModels;
        }

        // Each case builds one rectangle model per chosen page, using that page's own size.
        switch (canvasObjectModel.PagesToAddTo) {
            case PagesToAddTo.FirstPage: {
                Size pageSize = GetPageSize(file, 0);

                PageRectangleCanvasObjectModel pageCanvasObjectModel = GetPageRectangleCanvasObjectModel(
                    canvasObjectModel,
                    0,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.LastPage: {
                Size pageSize = GetPageSize(file, file.NumPages - 1);

                PageRectangleCanvasObjectModel pageCanvasObjectModel = GetPageRectangleCanvasObjectModel(
                    canvasObjectModel,
                    file.NumPages - 1,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.AllPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    Size pageSize = GetPageSize(file, i);

                    PageRectangleCanvasObjectModel pageCanvasObjectModel = GetPageRectangleCanvasObjectModel(
                        canvasObjectModel,
                        i,
                        pageSize.Width,
                        pageSize.Height);
                    pageCanvasObjectModels.Add(pageCanvasObjectModel);
                }

                break;
            }
            case PagesToAddTo.OddNumberedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (i % 2 == 0) {
                        Size pageSize = GetPageSize(file, i);

                        PageRectangleCanvasObjectModel pageCanvasObjectModel = GetPageRectangleCanvasObjectModel(
                            canvasObjectModel,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            case PagesToAddTo.EvenNumberedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (i % 2 != 0) {
                        Size pageSize = GetPageSize(file, i);

                        PageRectangleCanvasObjectModel pageCanvasObjectModel = GetPageRectangleCanvasObjectModel(
                            canvasObjectModel,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            case PagesToAddTo.SpecifiedPages: {
                for (int i = 0; i < file.NumPages; i++) {
                    if (canvasObjectModel.SpecifiedPageIndices.Contains(i)) {
                        Size pageSize = GetPageSize(file, i);

                        PageRectangleCanvasObjectModel pageCanvasObjectModel = GetPageRectangleCanvasObjectModel(
                            canvasObjectModel,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
        }

        return pageCanvasObjectModels;
    }


    /// <summary>
    /// Printing counterpart of the text expander. It chooses pages from the print selection instead
    /// of from every page in the file, and it has no SpecifiedPages case, so that setting yields an
    /// empty list here.
    /// </summary>
    private IEnumerable<PageTextCanvasObjectModel> GetPageTextCanvasObjectModelsForFileForPrinting(
        PDFFileModel file,
        TextFormattingCanvasObjectModel canvasObjectModel,
        string text) {
        List<PageTextCanvasObjectModel> pageCanvasObjectModels = new();

        if (canvasObjectModel.FileScope == FileScope.SpecifiedFile && canvasObjectModel.SpecifiedFullFileName != file.FullFileName) {
            return pageCanvasObjectModels;
        }

        // PagesToPrint is one-based and is converted to zero-based after removing foldout pages.
        // Except also drops duplicates and keeps first-seen order. For example, PagesToPrint
        // {1,2,3,4,5} with foldout {3} gives [0,1,3,4].
        List<int> zeroBasedPageNumbersToDrawOn = file.PagesToPrint.Except(file.FoldoutPages)
                                                     .Select(n => n - 1)
                                                     .ToList();

        switch (canvasObjectModel.PagesToAddTo) {
            case PagesToAddTo.FirstPage: { // Top of stack
                // First throws InvalidOperationException when every page to print is a foldout or
                // none are selected; Last below does the same.
                int i = zeroBasedPageNumbersToDrawOn.First();

                Size pageSize = GetPageSize(file, i);

                PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                    canvasObjectModel,
                    text,
                    i,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.LastPage: { // Bottom of stack
                int i = zeroBasedPageNumbersToDrawOn.Last();

                Size pageSize = GetPageSize(file, i);

                PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                    canvasObjectModel,
                    text,
                    i,
                    pageSize.Width,
                    pageSize.Height);
                pageCanvasObjectModels.Add(pageCanvasObjectModel);
                break;
            }
            case PagesToAddTo.AllPages: { // Every page
                for (int arrayIndex = 0; arrayIndex < zeroBasedPageNumbersToDrawOn.Count; arrayIndex++) {
                    int i = zeroBasedPageNumbersToDrawOn[arrayIndex];

                    Size pageSize = GetPageSize(file, i);

                    PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                        canvasObjectModel,
                        text,
                        i,
                        pageSize.Width,
                        pageSize.Height);
                    pageCanvasObjectModels.Add(pageCanvasObjectModel);
                }

                break;
            }
            // Odd and even here refer to position in the filtered list, not to page number. With
            // [0,1,3,4], positions 0 and 2 select zero-based pages 0 and 3, which are printed
            // pages 1 and 4.
            case PagesToAddTo.OddNumberedPages: {
                for (int arrayIndex = 0; arrayIndex < zeroBasedPageNumbersToDrawOn.Count; arrayIndex++) {
                    if (arrayIndex.IsEven()) {
                        int i = zeroBasedPageNumbersToDrawOn[arrayIndex];

                        Size pageSize = GetPageSize(file, i);

                        PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                            canvasObjectModel,
                            text,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
            case PagesToAddTo.EvenNumberedPages: {
                for (int arrayIndex = 0; arrayIndex < zeroBasedPageNumbersToDrawOn.Count; arrayIndex++) {
                    // Odd positions 1 and 3 of [0,1,3,4] select zero-based pages 1 and 4.
                    if (arrayIndex.IsOdd()) {
                        int i = zeroBasedPageNumbersToDrawOn[arrayIndex];

                        Size pageSize = GetPageSize(file, i);

                        PageTextCanvasObjectModel pageCanvasObjectModel = GetPageTextCanvasObjectModel(
                            canvasObjectModel,
                            text,
                            i,
                            pageSize.Width,
                            pageSize.Height);
                        pageCanvasObjectModels.Add(pageCanvasObjectModel);
                    }
                }

                break;
            }
        }

        return pageCanvasObjectModels;
    }

    /// <summary>
    /// Converts a TextFormattingCanvasObjectModel into a PageTextCanvasObjectModel.
    /// </summary>
    public PageTextCanvasObjectModel GetPageTextCanvasObjectModel(
        TextFormattingCanvasObjectModel tfcom,
        string text,
        int pageNumber,
        double pageWidth,
        double pageHeight) {
        // Throws before any layout if no fonts were loaded, so an empty font list is reported
        // separately from a single missing font.
        if (!_fontService.Fonts.Any()) {
            throw new ServiceException("CouldNotLoadFonts");
        }

        Avalonia.Media.TextAlignment textAlignment = tfcom.TextAlignment.ToAvalonia();

        // Look up font
        FontFamilyModel? fontFamilyModel = _fontService.Fonts.FirstOrDefault(f => f.Name == tfcom.Font);
        // The font is matched by exact name against the loaded families; an unknown name throws
        // with that name.
        if (fontFamilyModel is null) {
            throw new ServiceException("CouldNotLoadFont", tfcom.Font);
        }

        // Bold and italic flags are combined into one FontStyle, which with the family selects the
        // typeface used both for shaping here and for the font bytes embedded when drawing.
        FontStyle fontStyle = FontStyleExtensions.FromBooleans(tfcom.IsBold, tfcom.IsItalic);
        TypefaceModel typefaceModel = new(fontFamilyModel, fontStyle);

        // Wrapping uses the box size minus 12, which matches the 6-unit inset added on each side
        // when glyphs are drawn. A 200 by 50 box therefore lays text out in 188 by 38.
        TextLayout textLayout = new(
            text,
            typefaceModel.TypeFace,
            tfcom.FontSize,
            null,
            textAlignment: textAlignment,
            textWrapping: Avalonia.Media.TextWrapping.WrapWithOverflow,
            maxWidth: tfcom.WidthDeviceIndependentPixels - 12,
            maxHeight: tfcom.HeightDeviceIndependentPixels - 12
        );

        // glyphMatcher and lastSourceIndex carry over between runs and lines. glyphMatcher numbers
        // each output character across the whole text, and lastSourceIndex is the running source
        // position of the current character in the full string.
        List<Line> lines = new();
        double baseLineY = 0;
        bool baseLineHasFirstLineHeight = false;
        int glyphMatcher = 0;
        int lastSourceIndex = 0;

        foreach (TextLine textLine in textLayout.TextLines) {
            int lineStartIndex = textLine.FirstTextSourceIndex;
            int lineLength = textLine.Length;
            // The line's own text is cut from the source using the layout's start index and
            // length, so it includes any trailing newline characters.
            string lineText = text.Substring(lineStartIndex, lineLength);
            double lineHeight = textLine.Height;

            List<Character> characters = new();

            // Get the character advances
            IReadOnlyList<TextRun> textRuns = textLine.TextRuns;
            // Only shaped runs carry glyphs; any other run kind in the line contributes no
            // characters.
            foreach (TextRun textRun in textRuns) {
                if (textRun is ShapedTextRun shapedTextRun) {
                    Avalonia.Media.GlyphRun glyphRun = shapedTextRun.GlyphRun;
                    // The baseline offset is taken from the first shaped run in the whole layout
                    // and stored once; later lines are placed by adding line heights to it when
                    // drawing.
                    if (!baseLineHasFirstLineHeight) {
                        baseLineY = glyphRun.BaselineOrigin.Y;
                        baseLineHasFirstLineHeight = true;
                    }

                    Dictionary<int, string> currentTextRunCharacters = new();
                    Dictionary<int, double> currentTextRunAdvances = new();

                    int glyphInfoIndex = 0;
                    // Characters are paired with glyphs by cluster. When the next unused glyph's
                    // cluster equals this character's source position, a new entry starts with
                    // that glyph's advance. Otherwise the character joins the previous entry. For
                    // example, with "fi" shaped into one glyph of cluster 0, 'f' opens an entry
                    // with that advance and 'i' is appended, giving one "fi" entry.
                    foreach (char character in glyphRun.Characters.Span) {
                        bool hasNextGlyph = glyphInfoIndex < glyphRun.GlyphInfos.Count;
                        GlyphInfo nextGlyphInfo = hasNextGlyph ? glyphRun.GlyphInfos[glyphInfoIndex] : default;

                        if (hasNextGlyph && nextGlyphInfo.GlyphCluster == lastSourceIndex) {
                            currentTextRunCharacters.Add(glyphMatcher, character.ToString());
                            currentTextRunAdvances.Add(glyphMatcher, nextGlyphInfo.GlyphAdvance);
                            glyphMatcher += 1;
                            glyphInfoIndex += 1;
                        } else {
                            // Continuation characters add no advance of their own; the entry keeps
                            // the advance of the glyph that opened it.
                            currentTextRunCharacters[glyphMatcher - 1] += character;
                        }

                        lastSourceIndex += 1;
                    }

                    foreach (int index in currentTextRunCharacters.Keys) {
                        string c = currentTextRunCharacters[index];
                        double a = currentTextRunAdvances[index];

                        // Newline entries are not kept, so no glyph is drawn for them and their
                        // advance is not added to the line's x offset.
                        bool isNewLineCharacter = c.IsNewlineCharacters();
                        if (!isNewLineCharacter) {
                            characters.Add(new Character(c, a));
                        }
                    }
                }
            }

            // The start is the alignment offset less the leading overhang, so centred or
            // right-aligned lines begin further right; drawing adds it to the 6-unit inset.
            Line line = new(
                lineText,
                lineHeight,
                textLine.Start - textLine.OverhangLeading,
                characters);

            lines.Add(line);
        }

        // X and Y are recomputed for each page from that page's width and height with the object's
        // anchor, so the same object gets its own position on pages of different sizes.
        PageTextCanvasObjectModel textCanvasObjectModel =
            new() {
                Width = tfcom.WidthDeviceIndependentPixels,
                Height = tfcom.HeightDeviceIndependentPixels,
                X = CanvasPositionHelper.GetXFromRelativeX(tfcom.PositionAnchor, pageWidth,
                    tfcom.RelativeXDeviceIndependentPixels, tfcom.WidthDeviceIndependentPixels),
                Y = CanvasPositionHelper.GetYFromRelativeY(tfcom.PositionAnchor, pageHeight,
                    tfcom.RelativeYDeviceIndependentPixels, tfcom.HeightDeviceIndependentPixels),
                HexColor = tfcom.HexColor,
                TypefaceModel = typefaceModel,
                Lines = lines,
                PageNumber = pageNumber,
                FontSize = tfcom.FontSize,
                BaseLineY = baseLineY,
                PageWidth = pageWidth,
                PageHeight = pageHeight
            };

        return textCanvasObjectModel;
    }

    /// <summary>
    /// Builds one image placement for a page. Size is copied from the editor object, and the
    /// position is computed from this page's width and height with the object's anchor.
    /// </summary>
    public PageImageCanvasObjectModel GetPageImageCanvasObjectModel(
        ImageCanvasObjectModel picom, int pageNumber, double pageWidth, double pageHeight) {
        PageImageCanvasObjectModel imageCanvasObjectModel = new() {
            Width = picom.WidthDeviceIndependentPixels,
            Height = picom.HeightDeviceIndependentPixels,
            X = CanvasPositionHelper.GetXFromRelativeX(picom.PositionAnchor, pageWidth,
                picom.RelativeXDeviceIndependentPixels, picom.WidthDeviceIndependentPixels),
            Y = CanvasPositionHelper.GetYFromRelativeY(picom.PositionAnchor, pageHeight,
                picom.RelativeYDeviceIndependentPixels, picom.HeightDeviceIndependentPixels),
            PageNumber = pageNumber,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ImageData = picom.ImageData
        };

        return imageCanvasObjectModel;
    }

    private PageRectangleCanvasObjectModel GetPageRectangleCanvasObjectModel(
        RectangleCanvasObjectModel rcom, int pageNumber, double pageWidth, double pageHeight) {
        // Builds one rectangle placement for a page, carrying fill, stroke width and stroke colour
        // unchanged from the editor object.
        PageRectangleCanvasObjectModel rectangleCanvasObjectModel = new() {
            Width = rcom.WidthDeviceIndependentPixels,
            Height = rcom.HeightDeviceIndependentPixels,
            X = CanvasPositionHelper.GetXFromRelativeX(rcom.PositionAnchor, pageWidth,
                rcom.RelativeXDeviceIndependentPixels, rcom.WidthDeviceIndependentPixels),
            Y = CanvasPositionHelper.GetYFromRelativeY(rcom.PositionAnchor, pageHeight,
                rcom.RelativeYDeviceIndependentPixels, rcom.HeightDeviceIndependentPixels),
            PageNumber = pageNumber,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            FillHexColor = rcom.FillHexColor,
            StrokeWidth = rcom.StrokeWidth,
            StrokeHexColor = rcom.StrokeHexColor
        };

        return rectangleCanvasObjectModel;
    }

    /// <summary>
    /// Gets the size of the given page in the given file.
    /// </summary>
    public Size GetPageSize(PDFFileModel file, int zeroBasedPageNumber) {
        using FileStream fileStream = File.Open(file.FullFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        using PdfDocument document = new(fileStream);
        using PdfPage page = document.GetPage(zeroBasedPageNumber);
        // Opens, reads and closes the PDF on every call. The size is in PDF units as reported by
        // Pdfium for the zero-based page.
        Size pageSize = new(page.Width, page.Height);

        return pageSize;
    }

    /// <summary>
    /// Gets the size of the given page in the given PdfiumLight document.
    /// </summary>
    public Size GetPageSize(PdfDocument document, int zeroBasedPageNumber) {
        using PdfPage page = document.GetPage(zeroBasedPageNumber);
        // Same as the file-based overload, but reuses an already open document, as the printing
        // path does.
        Size pageSize = new(page.Width, page.Height);

        return pageSize;
    }
    
    /// <summary>
    /// Handles drawing all the available CanvasObjectModels into the selected files.
    /// Handler for ProgressIncrement value is specifically written to support this.
    /// Yields control to the UI between files.
    /// </summary>
    public async Task DrawCanvasObjectsToFiles(IList<FileModel> files, IEnumerable<CanvasObjectModel> canvasObjects, IProgress<ProgressReportModel> progress) {
        PDFFileModel? pdfFile;

        // The total counts only selected files, matching the number of increments reported in the
        // loop.
        ProgressReportModel report = ProgressReportModel.InitialiseReport(files.Where(f => f.IsSelected).Count());

        report.CurrentStage = "Drawing...";
        progress.Report(report);
        // The short delay gives the UI a chance to show the report before drawing starts.
        await Task.Delay(10);

        // The index runs over the full list, including unselected and non-PDF files. Part numbers
        // therefore follow list position. For example, in [A unselected, B, C], B is part 2 of 3.
        for (int i = 0; i < files.Count; i++) {
            if (files[i].IsSelected && files[i] is PDFFileModel) {

                pdfFile = files[i] as PDFFileModel;

                IEnumerable<PageCanvasObjectModel> pageCanvasObjects = await GetPageCanvasObjectModelsForFile(pdfFile!, canvasObjects, i, files.Count);

                // Each file is rewritten in place through a temporary copy before progress is
                // reported for it.
                DrawPageCanvasObjectsToFile(pdfFile!, pageCanvasObjects);

                report.ProgressIncrement += 1;
                progress.Report(report);

                await Task.Delay(10);
            }
        }
    }
    
    /// <summary>
    /// Returns desk-number text placements for a staged file, or an empty sequence when numbering
    /// is off.
    /// </summary>
    public async Task<IEnumerable<PageTextCanvasObjectModel>> GetPageTextCanvasObjectsForPrinting(StagedPDFFileModel file) {
        if (!file.AddNumbering) {
            return Array.Empty<PageTextCanvasObjectModel>();
        }

        // The desk-number template is a fixed editor object; if it is missing, printing with
        // numbering throws rather than printing without numbers.
        PartNumbersCanvasObjectModel? deskNumberCanvasObject =
            await _editorService.GetPartNumbersCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings
                                                                              .DeskNumbersCanvasObjectId);
        if (deskNumberCanvasObject is null) {
            throw new ServiceException("CouldNotGetTemplateForDeskNumbers");
        }

        // The text shows this copy's number against the last desk number, with the prefix in
        // front; a null prefix becomes an empty string.
        string text = deskNumberCanvasObject.TotalStyle.GetNumberText(
            file.CopyNumber, 
            file.LastDeskNumber, 
            deskNumberCanvasObject.FractionBarDisplayType,
            file.DeskNumberPrefix ?? "");

        IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects =
            GetPageTextCanvasObjectModelsForFileForPrinting(file, deskNumberCanvasObject, text);

        return pageTextCanvasObjects;
    }

    /// <summary>
    /// Draws the one-based page's text objects onto the in-memory document, flattens that page and
    /// renders it to a bitmap. The document object stays changed after the call.
    /// </summary>
    public SKBitmap GetRenderedPageForPrinting(
        PdfDocument document,
        int pageNumber,
        IEnumerable<PageTextCanvasObjectModel> canvasObjects) {
        // Page numbers are one based, page object indices are zero based
        var pageSpecificCanvasObjects = canvasObjects
                                            .Where(co => co.PageNumber == pageNumber-1);

        // Only objects for this page are drawn; they are added to the document in memory and are
        // not saved by this method.
        DrawPageCanvasObjectsToPdfDocument(document, pageSpecificCanvasObjects);
        
        using (PdfPage page1 = document.GetPage(pageNumber-1)) {
            // Flattening with the Print flag folds annotations and form content into the page
            // contents before rendering.
            int result = page1.FlattenPage(FlatFlags.Print);
        }
        
        using PdfPage pageForRender = document.GetPage(pageNumber-1);
        // The page is fetched again after flattening, so rendering works from a fresh page object.
        SKBitmap sKBitmap = pageForRender.RenderSkia(
            100,
            100,
            600.0f,
            600.0f,
            PdfRotation.Rotate0,
            PdfRenderFlags.ReverseByteOrder | PdfRenderFlags.Annotations
        );

        return sKBitmap;
    }

    /// <summary>
    /// Writes the drawn document to a temporary path first and only then replaces the original, so
    /// a failure while saving leaves the original untouched.
    /// </summary>
    private void DrawPageCanvasObjectsToFile(PDFFileModel file, IEnumerable<PageCanvasObjectModel> pageCanvasOjects) {
        string tempFullFileName = file.TempFullFileName;

        using (FileStream fileStream = File.Open(file.FullFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (PdfDocument document = new(fileStream)) {
            DrawPageCanvasObjectsToPdfDocument(document, pageCanvasOjects);

            // FileMode.Create truncates any earlier temporary file at that path.
            using (FileStream outputStream =
                   File.Open(tempFullFileName, FileMode.Create, FileAccess.ReadWrite)) {
                document.Save(outputStream);
            }
        }
        
        // The move happens after both using blocks close, so the original file is no longer held
        // open when it is replaced.
        MoveTempFileToPath(tempFullFileName, file.FullFileName);
    }

    /// <summary>
    /// Dispatches each placement to its drawing method by runtime type; any other type is skipped.
    /// Every placement names its own page, so pages are fetched per object.
    /// </summary>
    public void DrawPageCanvasObjectsToPdfDocument(PdfDocument document, IEnumerable<PageCanvasObjectModel> pageCanvasObjects) {
        foreach (PageCanvasObjectModel pageCanvasObject in pageCanvasObjects) {
            if (pageCanvasObject is PageTextCanvasObjectModel pageTextCanvasObject) {
                DrawPageTextCanvasObjectToPdfPage(document, pageTextCanvasObject);
            } else if (pageCanvasObject is PageImageCanvasObjectModel pageImageCanvasObject) {
                DrawPageImageCanvasObjectToPage(document, pageImageCanvasObject);
            } else if (pageCanvasObject is PageRectangleCanvasObjectModel pageRectangleCanvasObject) {
                DrawPageRectangleCanvasObjectToPage(document, pageRectangleCanvasObject);
            }
        }
    }

    private void DrawPageTextCanvasObjectToPdfPage(
        PdfDocument document,
        PageTextCanvasObjectModel textCanvasObject) {
        using PdfPage page = document.GetPage(textCanvasObject.PageNumber);
        // The hex colour is parsed by SkiaSharp, and an unparsable string throws before anything
        // is added to the page.
        SKColor sKColor = SKColor.Parse(textCanvasObject.HexColor);

        // The typeface's font bytes are loaded into the document on each call, so text objects
        // created below use that font.
        byte[] fontBytes = _fontService.GetFontBytes(textCanvasObject.TypefaceModel);
        document.LoadFontBytes(fontBytes);

        // The first line sits at the stored baseline offset, and each later line is moved down by
        // the heights of the lines before it.
        double nextLineTopY = textCanvasObject.BaseLineY;

        foreach (Line line in textCanvasObject.Lines) {
            double nextXOffsetFromStart = 0;
            foreach (Character character in line.Glyphs) {
                // A separate text object is created for every character entry, so each glyph is
                // placed at its own measured position instead of relying on the PDF viewer's
                // spacing.
                nint textObject = document.CreateTextObject((float)textCanvasObject.FontSize);
                // The 6-unit inset matches the 12 subtracted from the layout width and height,
                // putting glyphs where the editor draws them inside the box.
                float relativeXFromWidgetTopLeftAligned =
                    6 + (float)line.Start + (float)nextXOffsetFromStart;
                float relativeYFromWidgetTopLeftAligned = 6;

                float xOnPage = (float)textCanvasObject.X + relativeXFromWidgetTopLeftAligned;
                // Y is in top-down editor units here; GetPosition flips it into PDF space.
                float yOnPage = (float)textCanvasObject.Y + (float)nextLineTopY +
                    relativeYFromWidgetTopLeftAligned;

                SKPoint pdfPoint = GetPosition(page,
                    xOnPage,
                    yOnPage);

                page.AddText(textObject, character.Glyph, pdfPoint, sKColor);
                // The advance comes from Avalonia shaping, so spacing matches the editor rather
                // than the font metrics Pdfium would use.
                nextXOffsetFromStart += character.Advance;
            }

            nextLineTopY += line.Height;
        }
    }

    /// <summary>
    /// Decodes the stored image bytes with SkiaSharp and places the bitmap on its page at the
    /// object's size.
    /// </summary>
    private void DrawPageImageCanvasObjectToPage(
        PdfDocument document,
        PageImageCanvasObjectModel imageCanvasObject) {
        using PdfPage page = document.GetPage(imageCanvasObject.PageNumber);
        using MemoryStream memoryStream = new(imageCanvasObject.ImageData);
        using SKData skData = SKData.Create(memoryStream);
        using SKBitmap skBitmap = SKBitmap.Decode(skData);

        // The sized overload returns the box's bottom-left corner in PDF space, which is where the
        // image is anchored.
        SKPoint pdfPoint = GetPosition(page,
            (float)imageCanvasObject.X,
            (float)imageCanvasObject.Y,
            (float)imageCanvasObject.Width,
            (float)imageCanvasObject.Height);

        page.AddImage(skBitmap, pdfPoint.X, pdfPoint.Y,
            imageCanvasObject.Width, imageCanvasObject.Height);
    }

    /// <summary>
    /// Draws a filled and stroked rectangle on its page, using the same corner conversion as
    /// images.
    /// </summary>
    private void DrawPageRectangleCanvasObjectToPage(
        PdfDocument document,
        PageRectangleCanvasObjectModel rectangleCanvasObject) {
        using PdfPage page = document.GetPage(rectangleCanvasObject.PageNumber);

        SKPoint pdfPoint = GetPosition(page,
            (float)rectangleCanvasObject.X,
            (float)rectangleCanvasObject.Y,
            (float)rectangleCanvasObject.Width,
            (float)rectangleCanvasObject.Height);

        // Both colours are parsed before drawing, so an invalid fill or stroke string throws
        // before the page is touched.
        SKColor fillSKColor = SKColor.Parse(rectangleCanvasObject.FillHexColor);
        SKColor strokeSKColor = SKColor.Parse(rectangleCanvasObject.StrokeHexColor);

        page.AddRectangle(pdfPoint.X, pdfPoint.Y,
            (float)rectangleCanvasObject.Width, (float)rectangleCanvasObject.Height,
            rectangleCanvasObject.StrokeWidth, strokeSKColor, fillSKColor);
    }
    
    /// <summary>
    /// Gets the point from the top left corner of the given page.
    /// </summary>
    public SKPoint GetPosition(
        PdfPage page,
        float x,
        float y) {
        // The crop box is used when present, otherwise the media box, so positions are measured
        // from the visible area of the page.
        SKRect? cropBox = page.GetCropBox();
        SKRect mediaBox = page.GetMediaBox();
        int rotationValue = page.GetRotation(); // 0,1,2,3 corresponding to 0, 90, 180, 270 degrees

        float left;
        float right;
        float top;
        float bottom;
        if (cropBox is not null) {
            left = ((SKRect)cropBox).Left;
            right = ((SKRect)cropBox).Right;
            top = ((SKRect)cropBox).Top;
            bottom = ((SKRect)cropBox).Bottom;
        } else {
            left = mediaBox.Left;
            right = mediaBox.Right;
            top = mediaBox.Top;
            bottom = mediaBox.Bottom;
        }

        SKPoint pdfPoint = new();
        // On an unrotated page the editor's downward y becomes a distance below the box's top
        // edge. For example, with a crop box left 0 and top 842, x 100 and y 50 map to (100, 792).
        // Rotations 1 to 3 swap or mirror the axes from the other box edges. Any other rotation
        // value leaves the point at (0, 0).
        switch (rotationValue) {
            case 0: // Implementation hasn't been verified for pages with rotation
                pdfPoint.X = left + x;
                pdfPoint.Y = top - y;
                break;
            case 1:
                pdfPoint.X = left + y;
                pdfPoint.Y = bottom + x;
                break;
            case 2:
                pdfPoint.X = right - x;
                pdfPoint.Y = bottom + y;
                break;
            case 3:
                pdfPoint.X = right - y;
                pdfPoint.Y = top - x;
                break;
        }

        return pdfPoint;
    }

    public SKPoint GetPosition(
        PdfPage page,
        float x,
        float y,
        float width,
        float height) {
        SKRect? cropBox = page.GetCropBox();
        SKRect mediaBox = page.GetMediaBox();
        int rotationValue = page.GetRotation(); // 0,1,2,3 corresponding to 0, 90, 180, 270 degrees

        float left;
        float right;
        float top;
        float bottom;
        if (cropBox is not null) {
            left = ((SKRect)cropBox).Left;
            right = ((SKRect)cropBox).Right;
            top = ((SKRect)cropBox).Top;
            bottom = ((SKRect)cropBox).Bottom;
        } else {
            left = mediaBox.Left;
            right = mediaBox.Right;
            top = mediaBox.Top;
            bottom = mediaBox.Bottom;
        }

        SKPoint pdfPoint = new();
        switch (rotationValue) {
            case 0: // Implementation hasn't been verified for pages with rotation
                pdfPoint.X = left + x;
                // Subtracting the height moves from the box's top-left to its bottom-left corner.
                // For example, top 842, y 50 and height 30 give 762.
                pdfPoint.Y = top - y - height;
                break;
            case 1:
                pdfPoint.X = left + y + height;
                pdfPoint.Y = bottom + x;
                break;
            case 2:
                pdfPoint.X = right - x;
                pdfPoint.Y = bottom + y + height;
                break;
            case 3:
                pdfPoint.X = right - y - height;
                pdfPoint.Y = top - x;
                break;
        }

        return pdfPoint;
    }

    public static void MoveTempFileToPath(string tempFileName, string fileName) {
        try {
            // Overwrites the destination if it exists.
            File.Move(tempFileName, fileName, true);
        } finally {
            // After a successful move the temporary file no longer exists. After a failed move it
            // is deleted here, and the exception still reaches the caller.
            if (File.Exists(tempFileName)) {
                File.Delete(tempFileName);
            }
        }
    }

    /// <summary>
    /// Builds a print-ready PDF in which every requested page is rendered to a bitmap with desk
    /// numbers drawn in, in the order given, and returns the output path.
    /// </summary>
    public async Task<string> CreatePrintJobPdfAsync(
        StagedPDFFileModel stagedFile,
        IReadOnlyList<int> oneBasedPagesInOrder,
        string outputPath) {
        string? folderPath = Path.GetDirectoryName(outputPath);
        // A path with no directory part, such as a bare file name, skips folder creation.
        if (!string.IsNullOrWhiteSpace(folderPath)) {
            Directory.CreateDirectory(folderPath);
        }

        // Desk-number placements are built once for the whole file and filtered per page when each
        // page is rendered.
        IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects = await GetPageTextCanvasObjectsForPrinting(stagedFile);

        using FileStream inputStream = File.Open(
            stagedFile.FullFileName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        using PdfDocument sourceDocument = new(inputStream);
        using FileStream outputStream = File.Open(
            outputPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);

        using SKDocument outputPdf = SKDocument.CreatePdf(outputStream);

        foreach (int oneBasedPageNumber in oneBasedPagesInOrder) {
            // An out-of-range page number throws inside the loop, after earlier pages have already
            // been written to the output stream.
            if (oneBasedPageNumber < 1 || oneBasedPageNumber > stagedFile.NumPages) {
                throw new ArgumentOutOfRangeException(
                    nameof(oneBasedPagesInOrder),
                    $"Page number {oneBasedPageNumber} is outside the valid range 1..{stagedFile.NumPages}.");
            }

            // Output pages take the source page's size in PDF units, so each rendered bitmap is
            // scaled to fill a page of the original dimensions.
            Size pageSize =
                GetPageSize(sourceDocument, oneBasedPageNumber - 1); // Uses 0 based index
            using SKBitmap renderedBitmap =
                GetRenderedPageForPrinting(sourceDocument, oneBasedPageNumber, pageTextCanvasObjects);
            using SKImage image = SKImage.FromBitmap(renderedBitmap);
            using SKCanvas canvas = outputPdf.BeginPage((float)pageSize.Width, (float)pageSize.Height);
            // Each output page holds only the rendered image, so its text and vectors are not kept
            // as PDF objects.
            canvas.DrawImage(image, new SKRect(0, 0, (float)pageSize.Width, (float)pageSize.Height));
            outputPdf.EndPage();
        }

        // Close finishes the SkiaSharp PDF stream; the output file is complete only after this
        // call.
        outputPdf.Close();
        return outputPath;
    }
}
