/*
 * Shared flow for imposed jobs that the app lays out itself. It reads settings with the preset
 * forced to landscape, then measures page, printable and centred safe rectangles from the printer
 * geometry. Next it asks the subclass for one sheet-side plan per side index until a plan is empty
 * or says nothing follows. All plans are drawn into a single temporary PDF, which is sent as one
 * print job. Subclasses may hold per-job state between OnBeginJob and OnEndJob. OnEndJob runs in
 * the finally block even when the job fails.
 */
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using SkiaSharp;
using rallezo.Services.Settings;
using Microsoft.Extensions.Logging;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public abstract class MacApplicationManagedSheetPrintQueueBase : MacBasePrintQueue
{
    protected MacApplicationManagedSheetPrintQueueBase(
        ISettingsService settingsService, IMacPrintService printService, IMacPrintInteropService printInteropService, IMacPdfDrawingService pdfService, PrintType printType, ILoggerFactory loggerFactory
    ) : base( settingsService, printService, printInteropService, pdfService, printType, loggerFactory )
    {
    }

    /// <summary>
    /// Progress is reported once, after the job is handed to the printer, rather than per side.
    /// </summary>
    public override async Task PrintPages( IStagedFile file, IProgress<PrintingProgressReportModel> progress, PrintingProgressReportModel report, PrintTypeModel printTypeModelOverride )
    {
        if ( file is not StagedPDFFileModel stagedFile )
            throw new InvalidOperationException( "Can only print PDFs" );

        // A GUID in the file name keeps concurrent jobs from sharing a temp file. The file is
        // deleted in the finally block.
        string tempPdf = Path.Combine( Path.GetTempPath(), $"rallezo-imposed-{Guid.NewGuid():N}.pdf" );

        try
        {
            MacPrintSettingsModel printSettings = await this.GetMacPrintSettingsAsync( stagedFile, printTypeModelOverride );

            MacPageGeometryModel pageGeometry = await this._printInteropService.GetPageGeometry( printSettings.Preset );
            SKRect printableRect = MacPrintGeometryHelper.GetPrintableRect( pageGeometry, printSettings.PrintableAreaMode, stagedFile );
            SKRect physicalSafeRect = MacPrintGeometryHelper.GetCenteredSafeRect( pageGeometry, printSettings.PrintableAreaMode, stagedFile );
            SKRect pageBounds = MacPrintGeometryHelper.GetPaperRect( pageGeometry, printSettings.PrintableAreaMode, stagedFile );

            // Subclass job state must be ready before the first GetSheetRenderPlan call.
            this.OnBeginJob( stagedFile, printSettings );

            List<MacSheetRenderPlan> plans = [];
            int sideIndex = 0;

            // Side indexes start at 0 and rise by one per plan. Any non-empty plan is kept even if
            // it is the last one, and an empty plan is dropped and ends the loop.
            while ( true )
            {
                MacSheetRenderPlan plan = this.GetSheetRenderPlan( stagedFile, printSettings, sideIndex, physicalSafeRect );
                if ( plan.Placements.Count == 0 )
                {
                    break;
                }

                this.LogSheetDiagnostics( stagedFile, printSettings, pageGeometry, pageBounds, printableRect, physicalSafeRect, plan, sideIndex );
                plans.Add( plan );

                if ( !plan.HasMoreSheetsAfterThis )
                {
                    break;
                }
                sideIndex++;
            }

            // Every side is drawn into one PDF, so the printer receives the whole imposed job in a
            // single submission.
            await this._pdfService.CreateApplicationManagedPrintJobPdfAsync(
                stagedFile, plans, tempPdf,
                physicalSafeRect, printableRect, pageBounds,
                this.PrintType, printSettings
            );

            string jobName = $"{stagedFile.FileNameExtension} - Copy {stagedFile.CopyNumber}";
            await this._printInteropService.PrintPdfJobAsync( printSettings.Preset, tempPdf, jobName );

            // Only non-blank placements count, so booklet padding pages do not advance progress.
            report.ProgressIncrement += plans.SelectMany( plan => plan.Placements ).Count( placement => !placement.IsBlank );
            progress.Report( report );
        }
        catch ( PrintPageNotMadeServiceException ex )
        {
            // Both handlers log and rethrow, leaving callers to handle the failure.
            this._logger.LogWarning( ex, "A page couldn't be made to print | Document={DocumentName} | PrintType={PrintType}", stagedFile.FileNameExtension, this.PrintType );
            throw;
        }
        catch ( Exception ex )
        {
            this._logger.LogError( ex, "Mac application-managed print failed | Document={DocumentName} | PrintType={PrintType}", stagedFile.FileNameExtension, this.PrintType );
            throw;
        }
        finally
        {
            // OnEndJob can run even when the failure came before OnBeginJob, so overrides must
            // cope with state that was never set.
            try
            {
                this.OnEndJob();
                if ( File.Exists( tempPdf ) )
                {
                    File.Delete( tempPdf );
                }
            }
            catch
            {
                // best-effort cleanup must not mask the original error
            }
        }
    }

    /// <summary>
    /// Must return an empty Placements list once no sides remain; otherwise the loop in PrintPages
    /// never stops.
    /// </summary>
    protected abstract MacSheetRenderPlan GetSheetRenderPlan( StagedPDFFileModel stagedFile, MacPrintSettingsModel printSettings, int sideIndex, SKRect physicalSafeRect );

    protected virtual void OnBeginJob( StagedPDFFileModel stagedFile, MacPrintSettingsModel printSettings )
    {
        // base default
    }

    protected virtual void OnEndJob()
    {
        // base default
    }

    protected virtual void LogSheetDiagnostics( StagedPDFFileModel stagedFile, MacPrintSettingsModel printSettings, MacPageGeometryModel pageGeometry, SKRect pageBounds, SKRect printableRect, SKRect physicalSafeRect, MacSheetRenderPlan plan, int sideIndex )
    {
        this._logger.LogInformation( "Mac imposed side geometry | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | SideIndex={SideIndex} | ImpositionMode={ImpositionMode} | PrintableAreaMode={PrintableAreaMode} | PageBounds={PageBounds} | PrintableRect={PrintableRect} | PhysicalSafeRect={PhysicalSafeRect} | Placements={PlacementCount}",
            stagedFile.FileNameExtension,
            printSettings.Preset.PrinterName,
            this.PrintType,
            sideIndex,
            printSettings.ImpositionMode,
            printSettings.PrintableAreaMode,
            pageBounds,
            printableRect,
            physicalSafeRect,
            plan.Placements.Count );
    }

    /// <summary>
    /// Every imposed job prints on a landscape copy of the configured preset so that two portrait
    /// cells fit side by side. Other settings are kept through the record's with-expression.
    /// </summary>
    protected override async Task<MacPrintSettingsModel> GetMacPrintSettingsAsync( StagedPDFFileModel stagedFile, PrintTypeModel printTypeModelOverride )
    {
        MacPrintSettingsModel baseSettings = await base.GetMacPrintSettingsAsync( stagedFile, printTypeModelOverride );

        MacPrintPresetModel forcedLandscapePreset = await this._printInteropService.CreateJobPresetAsync( baseSettings.Preset, true );

        return baseSettings with
        {
            Preset = forcedLandscapePreset
        };
    }
}
