/*
 * Fills each landscape sheet side with up to two PDF pages taken in order from the staged file's
 * page queue, the first into the left cell and the next into the right. Because pages are dequeued
 * as each side is planned, the queue itself carries progress between PrintPage events. The plan
 * reports more sheets only while pages remain. For example, five queued pages give sides of two,
 * two and one, and the last side has only a left placement.
 */
using rallezo.Services.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.Windows;
using rallezo.Services.Settings;
using rallezo.Services.Windows.Printing;
using rallezo.Services.Windows.Printing.Models;
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.Drawing.Printing;
using DomainPrintType = rallezo.Domain.Entities.PrintType;

namespace rallezo.Services.Windows.Printing.PrintQueues;

/// <summary>
/// Application-managed 2-up printing.
/// Receives the active logical sheet-side rectangle and splits it into two cells.
/// </summary>
public class ApplicationManagedTwoUpPrintQueue : ApplicationManagedSheetPrintQueueBase, IApplicationManagedTwoUpPrintQueue {
	private const float GutterHi = 0;

	public ApplicationManagedTwoUpPrintQueue(
		ISettingsService settingsService,
		IWindowsPrintService printService,
		IPdfDrawingService pdfService,
		ILoggerFactory loggerFactory)
		: base(settingsService, printService, pdfService, DomainPrintType.TwoUp, loggerFactory) {
	}

	protected override SheetRenderPlan GetSheetRenderPlan(
		PrintPageEventArgs e,
		StagedPDFFileModel stagedFile,
		PrintSettingsModel printSettings,
		int sideIndex,
		RectangleF logicalSheetSafeRect) {
		// An empty queue yields no placements, which makes the base class end the job without
		// drawing.
		if (stagedFile.PagesToRender.Count == 0) {
			return new SheetRenderPlan(Array.Empty<SheetPagePlacement>(), false);
		}

		// Twice the printable area's top offset is passed as the bottom gap when the safe
		// rectangle is split, so a top of 12 gives a gap of 24 in page-settings units.
		float printableAreaBottomGap = e.PageSettings.PrintableArea.Top * 2;
		var (leftCell, rightCell) = ApplicationManagedImpositionHelper.GetTwoUpCells(logicalSheetSafeRect, printableAreaBottomGap);

		var placements = new List<SheetPagePlacement>(2);

		if (stagedFile.PagesToRender.Count > 0) {
			var leftPage = stagedFile.PagesToRender.Dequeue();
			placements.Add(new SheetPagePlacement(leftPage, leftCell, "Left"));
		}

		if (stagedFile.PagesToRender.Count > 0) {
			var rightPage = stagedFile.PagesToRender.Dequeue();
			placements.Add(new SheetPagePlacement(rightPage, rightCell, "Right"));
		}

		// With three pages queued, the first side takes two, leaves one and reports true, and the
		// next side takes the last page and reports false.
		return new SheetRenderPlan(placements, stagedFile.PagesToRender.Count > 0);
	}
}
