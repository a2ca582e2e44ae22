/*
 * Fills file- and page-specific content into canvas objects for one file and page, taking
 * everything from a CanvasRenderContext. Each object first gets its visibility for that file and
 * page. Hidden objects are then skipped. Visible ones are updated according to their concrete
 * type: page numbers, marked-range page index, desk or part numbers, part instruments read through
 * the file service, and work details. Objects are changed in place and handled one after another,
 * with the instrument lookup awaited per object.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Lang;
using rallezo.Services.Editor;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Context.Canvas;

/// <summary>
/// Applies file, page and foldout dependent content (page / sheet / part numbers and instruments,
/// foldout work details, per page visibility limits) to a list of canvas objects.
/// </summary>
public class CanvasContextApplier : ICanvasContextApplier
{
    private readonly IFileService _fileService;
    private readonly TranslationSource _translationSource;

    public CanvasContextApplier(IFileService fileService, TranslationSource translationSource)
    {
        _fileService = fileService;
        _translationSource = translationSource;
    }

    public async Task ApplyAsync(IEnumerable<ICanvasObject> canvasObjects, CanvasRenderContext ctx)
    {
        foreach (ICanvasObject canvasObject in canvasObjects)
        {
            // VisibilityLimit
            canvasObject.IsVisible = CanvasVisibility.IsVisibleOn(
                canvasObject.FileScope,
                canvasObject.SpecifiedFullFileName,
                canvasObject.PagesToAddTo,
                canvasObject.SpecifiedPageRange,
                ctx.File.FullFileName,
                ctx.PageNumber,
                ctx.NumPages,
                ctx.File.IsSelected);

            // Hidden objects keep their previous text and state; only IsVisible is updated for
            // them.
            if (!canvasObject.IsVisible)
            {
                continue;
            }

            if (canvasObject is PageNumbersCanvasObject pageNumbersCanvasObject)
            {
                pageNumbersCanvasObject.SetPageContext(
                    ctx.File.FullFileName,
                    ctx.PageNumber,
                    ctx.NumPages,
                    FoldoutLayout.GetFoldouts(ctx.File), // Gets the foldout page models for the given file
                    ctx.File.IsSelected);
            }

            if (canvasObject is MarkedRangeCanvasObject markedRangeObject)
            {
                // PageNumber is 1-based and the index is 0-based, so page 3 becomes index 2.
                markedRangeObject.CurrentPageIndex = ctx.PageNumber - 1;
            }

            // Desk-number objects only show their preview; the part index below applies to the
            // other part-number objects.
            if (canvasObject is PartNumbersCanvasObject { IsDeskNumber: true } deskNumberObject)
            {
                deskNumberObject.ShowPreview();
            }
            else if (canvasObject is PartNumbersCanvasObject partNumbersCanvasObject)
            {
                // With override numbering the file's own part number is used; otherwise it is the
                // 0-based file index plus one, so the third file (index 2) becomes part 3 of
                // TotalFiles.
                int partIndex = ctx.File.OverrideNumbering
                    ? ctx.File.PartNumberOverride
                    : ctx.FileIndex + 1;
                int totalFiles = ctx.TotalFiles;
                partNumbersCanvasObject.SetText(partIndex, totalFiles,
                    partNumbersCanvasObject.FractionBarDisplayType, "");
            }

            if (canvasObject is PartInstrumentsCanvasObject pi)
            {
                // When the lookup returns null, the translated not-found text is shown instead.
                string? partInstruments = await _fileService.GetPartInstrumentsFromFileAsync(ctx.File);
                pi.SetText(partInstruments ?? _translationSource["PartInstrumentNotFound"]);
            }

            // Without work details on the file, the object keeps its current text.
            if (canvasObject is WorkDetailsCanvasObject workDetailsCanvasObject
                && ctx.File.WorkDetails is not null)
            {
                workDetailsCanvasObject.SetText(ctx.File.WorkDetails);
            }
        }
    }
}
