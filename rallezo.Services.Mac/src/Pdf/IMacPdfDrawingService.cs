/*
 * Declares how a staged PDF becomes the PDF file a macOS print job sends. One method lays a flat
 * list of one-based source pages, in output order, into a target rectangle. The other renders
 * per-sheet plans within a physical safe rectangle. Both also take the printable rectangle, page
 * bounds, print type and settings, and write to outputPath.
 */
using rallezo.Services.Pdf;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Mac.Pdf;

public interface IMacPdfDrawingService : IPdfDrawingService
{
    Task<string> CreatePrintJobPdfAsync(
        StagedPDFFileModel stagedFile,
        IReadOnlyList<int> oneBasedPagesInOrder,
        string outputPath,
        SkiaSharp.SKRect layoutTargetRectPoints,
        SkiaSharp.SKRect actualPrintableRect,
        SkiaSharp.SKRect pageBounds,
        rallezo.Domain.Entities.PrintType printType,
        rallezo.Services.Mac.Printing.Models.MacPrintSettingsModel printSettings);

    Task<string> CreateApplicationManagedPrintJobPdfAsync(
        StagedPDFFileModel stagedFile,
        IReadOnlyList<rallezo.Services.Mac.Printing.Models.MacSheetRenderPlan> sheetPlans,
        string outputPath,
        SkiaSharp.SKRect physicalSafeRect,
        SkiaSharp.SKRect printableRect,
        SkiaSharp.SKRect pageBounds,
        rallezo.Domain.Entities.PrintType printType,
        rallezo.Services.Mac.Printing.Models.MacPrintSettingsModel printSettings);
}
