/*
 * Prints a staged PDF through System.Drawing.Printing by drawing rendered pages onto each physical
 * sheet side itself, while a subclass decides which pages go into which cell of that side.
 * PrintPages opens the PDF in the BeginPrint handler and calls PrintPhysicalSide once per
 * PrintPage event, passing a side index that the handlers share. It disposes the document in
 * EndPrint. PrintPhysicalSide asks GetSheetRenderPlan for the placements on the current side and
 * draws each one through DrawPlacement, and the plan decides whether another side follows.
 * OnBeginJob and OnEndJob are hooks that run at the start and end of each print run.
 */
using rallezo.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.Windows;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.Services.Windows.Extensions;
using rallezo.Services.Windows.Helpers;
using rallezo.Services.Windows.Printing.Models;
using rallezo.Services.Windows.Printing;
using rallezo.Domain.Entities;
using Microsoft.Extensions.Logging;
using PdfiumLight;
using SkiaSharp;
using System.Drawing;
using System.Drawing.Printing;

namespace rallezo.Services.Windows.Printing.PrintQueues {
	public abstract class ApplicationManagedSheetPrintQueueBase : BasePrintQueue {
		protected ApplicationManagedSheetPrintQueueBase(
			ISettingsService settingsService,
			IWindowsPrintService printService,
			IPdfDrawingService pdfService,
			PrintType printType,
			ILoggerFactory loggerFactory)
			: base(settingsService, printService, pdfService, printType, loggerFactory) {
		}

		public override async Task PrintPages(
			IStagedFile file,
			IProgress<PrintingProgressReportModel> progress,
			PrintingProgressReportModel report,
			PrintTypeModel? printTypeModelOverride) {
			// Any other staged file type throws here, before a PrintDocument is created or any
			// printer settings are read.
			if (file is not StagedPDFFileModel stagedFile) {
				throw new InvalidOperationException("Can only print PDFs");
			}

			using PrintDocument pd = new();

			// Text overlay objects and printer settings are fetched once, before printing starts,
			// and the handlers below reuse these same instances for every side they draw.
			var pageTextCanvasObjects = await _pdfService
				.GetPageTextCanvasObjectsForPrinting(stagedFile);

			var printSettings = await GetPrinterSettings(
				pd.PrinterSettings,
				file.PrintedPageSize,
				PrintType,
				printTypeModelOverride);

			// All three event handlers capture these locals: BeginPrint fills them, PrintPage
			// reads them and advances sideIndex, and EndPrint releases them.
			PdfDocument? document = null;
			FileStream? stream = null;
			int sideIndex = 0;

			pd.BeginPrint += (_, __) => {
				try {
					// The file is opened read-only with shared read access. The stream is kept
					// until EndPrint, together with the PdfiumLight document built on it.
					stream = File.Open(
						file.FullFileName,
						FileMode.Open,
						FileAccess.Read,
						FileShare.Read);
					document = new PdfiumLight.PdfDocument(stream);
					// Resetting here ties side 0 to the start of the print run rather than to the
					// moment the handler was attached.
					sideIndex = 0;

					OnBeginJob(stagedFile, printSettings);
				} catch {
					// If opening, loading or OnBeginJob fails, whatever was already created is
					// disposed and nulled so no half-open document stays in the shared locals, and
					// then the error propagates.
					document?.Dispose();
					stream?.Dispose();
					document = null;
					stream = null;
					throw;
				}
			};

			pd.PrintPage += (_, e) => {
				// Without a loaded document the job ends at this event instead of drawing.
				if (document is null) {
					e.HasMorePages = false;
					return;
				}

				PrintPhysicalSide(
					e,
					document,
					stagedFile,
					pageTextCanvasObjects,
					printSettings,
					progress,
					report,
					sideIndex);

				// The index advances only after the side is handled, so the first PrintPage event
				// passes 0, the second passes 1, and so on.
				sideIndex++;
			};

			pd.EndPrint += (_, __) => {
				try {
					// The finally block disposes the PDF and its stream even if the OnEndJob hook
					// throws.
					OnEndJob();
				} finally {
					document?.Dispose();
					stream?.Dispose();
				}
			};

			pd.DocumentName = file.FileNameExtension;
			pd.PrinterSettings = printSettings.PrinterSettings;

			// Application managed sheet imposition expects the Windows driver to expose the
			// physical sheet/tray paper size.
			pd.DefaultPageSettings.PaperSize = file.PrintedPageSize.GetPaperSize();
			// Every side is printed in landscape orientation, whatever the orientation of the
			// file's pages.
			pd.DefaultPageSettings.Landscape = true;

			// Print raises the BeginPrint, PrintPage and EndPrint handlers above during this call.
			pd.Print();
		}

		/// <summary>
		/// Hook called from BeginPrint after the PDF is loaded; if it throws, the document and
		/// stream are disposed and the error propagates.
		/// </summary>
		protected virtual void OnBeginJob(
			StagedPDFFileModel stagedFile,
			PrintSettingsModel printSettings) {
		}

		/// <summary>
		/// Hook called from EndPrint before the document and stream are disposed.
		/// </summary>
		protected virtual void OnEndJob() {
		}

		protected virtual void PrintPhysicalSide(
			PrintPageEventArgs e,
			PdfDocument document,
			StagedPDFFileModel stagedFile,
			IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects,
			PrintSettingsModel printSettings,
			IProgress<PrintingProgressReportModel> progress,
			PrintingProgressReportModel report,
			int sideIndex) {
			// A null Graphics ends the job without asking the subclass for a plan.
			Graphics? graphics = e.Graphics;
			if (graphics is null) {
				e.HasMorePages = false;
				return;
			}

			try {
				// Normalize app-managed rendering before anything else draws.
				graphics.InterpolationMode =
					System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				graphics.PixelOffsetMode =
					System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
				graphics.CompositingQuality =
					System.Drawing.Drawing2D.CompositingQuality.HighQuality;

				// The safe rectangle depends on the printable-area mode in the settings, and it is
				// the area the subclass divides into cells.
				RectangleF physicalSafeRect = WindowsPrintGeometryHelper.GetCenteredSafeRect(
					e,
					printSettings.PrintableAreaMode,
					stagedFile);

				SheetRenderPlan plan = GetSheetRenderPlan(
					e,
					stagedFile,
					printSettings,
					sideIndex,
					physicalSafeRect);

				// An empty plan ends the job at this event without drawing anything.
				if (plan.Placements.Count == 0) {
					e.HasMorePages = false;
					return;
				}

				LogSheetDiagnostics(e, stagedFile, plan.Placements, sideIndex, physicalSafeRect);

				foreach (SheetPagePlacement placement in plan.Placements) {
					DrawPlacement(
						graphics,
						e,
						document,
						stagedFile,
						placement,
						pageTextCanvasObjects,
						printSettings,
						progress,
						report);
				}

				// The plan, not this method, decides whether another PrintPage event follows.
				e.HasMorePages = plan.HasMoreSheetsAfterThis;
			} catch (Exception ex) {
				// The error is logged with document, printer, print type and side index, then
				// rethrown to the printing pipeline.
				logger.LogError(
					ex,
					"Error while printing imposed side | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | SideIndex={SideIndex}",
					stagedFile.FileNameExtension,
					e.PageSettings.PrinterSettings.PrinterName,
					PrintType,
					sideIndex);
				throw;
			}
		}

		protected virtual void DrawPlacement(
			Graphics graphics,
			PrintPageEventArgs e,
			PdfDocument document,
			StagedPDFFileModel stagedFile,
			SheetPagePlacement placement,
			IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects,
			PrintSettingsModel printSettings,
			IProgress<PrintingProgressReportModel> progress,
			PrintingProgressReportModel report) {
			// Blank slots are logged but draw nothing and leave ProgressIncrement unchanged.
			if (placement.IsBlank) {
				logger.LogInformation(
					"Imposed blank slot | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | Slot={Slot} | CellRect={CellRect}",
					stagedFile.FileNameExtension,
					e.PageSettings.PrinterSettings.PrinterName,
					PrintType.ToString(),
					placement.SlotName,
					RectangleFormattingHelper.RectToString(placement.CellRect));
				return;
			}

			var currentPage = placement.Page;

			// Progress is reported twice: once before rendering, with the page and copy being
			// drawn, and once after drawing, with ProgressIncrement raised by one.
			report.CurrentStage = string.Empty;
			report.FileName = stagedFile.FileNameExtension;
			report.PageNumber = currentPage.PageNumber;
			report.CopyNumber = currentPage.CopyNumber;
			progress.Report(report);

			// Placement page numbers are 1-based while GetPage takes a 0-based index, so page 3 is
			// read at index 2. The page is opened here to measure its size for layout.
			using var page = document.GetPage(currentPage.PageNumber - 1);
			var pageSize = GetPdfPageSizeInHundredthsInch(page);

			using var renderedBitmap = _pdfService.GetRenderedPageForPrinting(
				document,
				currentPage.PageNumber,
				pageTextCanvasObjects);

			// Graphics.DrawImage needs a System.Drawing image, so the Skia bitmap is converted to
			// a GDI+ bitmap first.
			using var gdiBitmap = BitmapHelpers.SkBitmapToGdiBitmap(renderedBitmap);

			// Margins are zero because the cell already lies inside the safe rectangle. Scale mode
			// and alignment still come from the print settings.
			var layoutOptions = new PrintLayoutOptions(
				printSettings.ScaleMode,
				new PrintMarginsModel(0, 0, 0, 0),
				printSettings.Alignment);

			RectangleF destRect =
				ApplicationManagedImpositionHelper.CalculateDestinationRectInCell(
					pageSize,
					placement.CellRect,
					layoutOptions);

			logger.LogInformation(
				"Imposed logical page geometry | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | PageNumber={PageNumber} | CopyNumber={CopyNumber} | Slot={Slot} | SourcePageHi={SourcePageHi} | CellRect={CellRect} | DestRect={DestRect} | PageBounds={PageBounds} | PrintableArea={PrintableArea}",
				stagedFile.FileNameExtension,
				e.PageSettings.PrinterSettings.PrinterName,
				PrintType.ToString(),
				currentPage.PageNumber,
				currentPage.CopyNumber,
				placement.SlotName,
				RectangleFormattingHelper.SizeToString(pageSize),
				RectangleFormattingHelper.RectToString(placement.CellRect),
				RectangleFormattingHelper.RectToString(destRect),
				RectangleFormattingHelper.RectToString(e.PageBounds),
				RectangleFormattingHelper.RectToString(e.PageSettings.PrintableArea));

			graphics.DrawImage(gdiBitmap, destRect);
			// Clearing the clip on the shared Graphics keeps any leftover clip region from
			// affecting the next placement on the same side.
			graphics.ResetClip();

			report.ProgressIncrement++;
			progress.Report(report);
		}

		protected virtual void LogSheetDiagnostics(
			PrintPageEventArgs e,
			StagedPDFFileModel stagedFile,
			IReadOnlyList<SheetPagePlacement> placements,
			int sideIndex,
			RectangleF physicalSafeRect) {
			// Logs the driver's page, margin and printable geometry next to the computed safe
			// rectangle once per drawn side, so the sheet layout can be checked against what the
			// driver reports.
			var printableRect = WindowsPrintGeometryHelper.GetPrintableRect(e);

			logger.LogInformation(
				"Imposed side geometry | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | SideIndex={SideIndex} | PageBounds={PageBounds} | MarginBounds={MarginBounds} | PrintableArea={PrintableArea} | HardMarginX={HardMarginX} | HardMarginY={HardMarginY} | PrintableRect={PrintableRect} | PhysicalSafeRect={PhysicalSafeRect} | Placements={PlacementCount}",
				stagedFile.FileNameExtension,
				e.PageSettings.PrinterSettings.PrinterName,
				PrintType.ToString(),
				sideIndex,
				RectangleFormattingHelper.RectToString(e.PageBounds),
				RectangleFormattingHelper.RectToString(e.MarginBounds),
				RectangleFormattingHelper.RectToString(e.PageSettings.PrintableArea),
				e.PageSettings.HardMarginX,
				e.PageSettings.HardMarginY,
				RectangleFormattingHelper.RectToString(printableRect),
				RectangleFormattingHelper.RectToString(physicalSafeRect),
				placements.Count);
		}

		/// <summary>
		/// Returns the per-page placement rectangles for this sheet side
		/// and whether more physical sheets remain.
		/// </summary>
		protected abstract SheetRenderPlan GetSheetRenderPlan(
			PrintPageEventArgs e,
			StagedPDFFileModel stagedFile,
			PrintSettingsModel printSettings,
			int sideIndex,
			RectangleF logicalSheetSafeRect);
	}
}
