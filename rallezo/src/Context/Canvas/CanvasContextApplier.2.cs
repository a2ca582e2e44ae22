/*
 * Prepares canvas objects for one file and page. For each object it sets visibility from the
 * object's file scope and page range. For visible objects only, it fills in text that depends on
 * the file: part number and count, instruments read from the file, and the work details. The
 * objects are handled one at a time in order, and the instruments lookup is awaited for each
 * instruments object before the next object is processed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Context.Canvas
{
    public class CanvasContextApplier : ICanvasContextApplier
    {
        private readonly IFileService _fileService;
        private readonly TranslationSource _translationSource;

        public CanvasContextApplier(IFileService fileService, TranslationSource translationSource)
        {
            _fileService = fileService;
            _translationSource = translationSource;
        }

        public async Task ApplyAsync(
            IEnumerable<ICanvasObject> canvasObjects,
            CanvasRenderContext ctx)
        {
            foreach (var canvasObject in canvasObjects)
            {
                // && binds tighter than ||, so this reads All OR (OnlyForSpecifiedFile AND the
                // name matches); an object scoped to a different file is hidden.
                var isVisibleForFile =
                    canvasObject.FileScope == FileScope.All
                    || canvasObject.FileScope == FileScope.OnlyForSpecifiedFile
                    && canvasObject.SpecifiedFullFileName == ctx.File.FullFileName;

                canvasObject.IsVisible = isVisibleForFile
                    && canvasObject.PagesToAddTo.IsVisibleOnPage(
                        canvasObject.SpecifiedPageRange,
                        ctx.PageNumber,
                        ctx.NumPages);

                // Hidden objects keep their previous text, because no text is computed for them.
                if (!canvasObject.IsVisible)
                    continue;

                if (canvasObject is PartNumbersCanvasObject partNumbersCanvasObject)
                {
                    // Numbering is 1-based: with FileIndex 0 and TotalFiles 3 the values are 1 and
                    // 3, unless the file carries its own override number.
                    var index = ctx.File.OverrideNumbering
                        ? ctx.File.PartNumberOverride
                        : ctx.FileIndex + 1;

                    var count = ctx.TotalFiles;
                    partNumbersCanvasObject.SetText(index, count, partNumbersCanvasObject.FractionBarDisplayType, "");
                }

                if (canvasObject is PartInstrumentsCanvasObject partInstrumentsCanvasObject)
                {
                    var partInstruments = await _fileService.GetPartInstrumentsFromFileAsync(ctx.File);
                    // A null result falls back to the translated not-found text, so the object is
                    // never left with the previous file's instruments.
                    partInstrumentsCanvasObject.SetText(partInstruments ?? _translationSource["PartInstrumentNotFound"]);
                }

               
                // When WorkDetails is null the object keeps whatever text it already had.
                if (canvasObject is WorkDetailsCanvasObject workDetailsCanvasObject && ctx.File.WorkDetails != null)
                {
                    workDetailsCanvasObject.SetText(ctx.File.WorkDetails);
                }
            }
        }
    }
}
