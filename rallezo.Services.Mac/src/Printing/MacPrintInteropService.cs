/*
 * Wraps the AppKit and PdfKit printing calls the app needs. These let a user pick print settings,
 * store them as an archived NSPrintInfo preset, check saved presets and printers, read page
 * geometry, derive a landscape job preset, and print a PDF without showing a panel. Every AppKit
 * call is marshalled onto the Avalonia UI thread at Send priority. Presets move between methods as
 * a printer name plus keyed-archive bytes, which are unarchived again on each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using Avalonia.Threading;
using Foundation;
using rallezo.Models;
using rallezo.Services.Mac.Printing.Models;
using ObjCRuntime;

namespace rallezo.Services.Mac.Printing;

public sealed class MacPrintInteropService : IMacPrintInteropService
{
    public async Task<bool> OpenPrintSettingsAsync(PrintTypeModel model)
    {
        // Everything runs inside the UI-thread delegate. A missing printer throws there and
        // surfaces as a faulted task.
        return await RunOnAvaloniaUiThreadAsync(() =>
        {
            NSPrinter printer = NSPrinter.PrinterWithName(model.SelectedPrinter)
                                ?? throw new InvalidOperationException("Printer not found: " + model.SelectedPrinter);

            NSPrintInfo printInfo;

            // A saved preset is reused only when it has bytes and belongs to the currently
            // selected printer, compared ordinally. Otherwise the panel starts from a fresh
            // NSPrintInfo for that printer.
            if (model.MacPrintPreset?.ArchivedPrintInfo is { Length: > 0 }
                && string.Equals(model.MacPrintPreset.PrinterName, model.SelectedPrinter, StringComparison.Ordinal))
            {
                printInfo = UnarchivePrintInfo(model.MacPrintPreset.ArchivedPrintInfo);
                // The printer is reassigned after unarchiving so the panel targets the live
                // printer object rather than the one stored in the archive.
                printInfo.Printer = printer;
            }
            else
            {
                printInfo = new NSPrintInfo
                {
                    Printer = printer
                };
            }

            NSPrintPanel panel = NSPrintPanel.PrintPanel;

            panel.DefaultButtonTitle = "Ok";

            panel.Options = NSPrintPanelOptions.ShowsPaperSize |
                            NSPrintPanelOptions.ShowsOrientation |
                            NSPrintPanelOptions.ShowsPageSetupAccessory;

            nint result = panel.RunModalWithPrintInfo(printInfo);

            // Cancelling returns false and leaves the model untouched.
            if (result != (nint)NSPanelButtonType.Ok)
            {
                return false;
            }

            byte[] archivedInfo = ArchivePrintInfo(printInfo);

            // The preset and SelectedPrinter are taken from printInfo after the panel closes, so
            // they follow whichever printer the panel ended with.
            model.MacPrintPreset = new MacPrintPresetModel(
                    printerName: printInfo.Printer.Name,
                    archivedPrintInfo: archivedInfo
            );

            model.SelectedPrinter = printInfo.Printer.Name;

            return true;
        });
    }

    private static byte[] ArchivePrintInfo(NSPrintInfo printInfo)
    {
        ArgumentNullException.ThrowIfNull(printInfo);

        // The second argument is false, so the archive is made without requiring secure coding. A
        // null result is turned into an exception that carries the native error text.
        NSData? archived = NSKeyedArchiver.GetArchivedData(printInfo, false, out NSError? error);

        if (archived is null)
        {
            throw new InvalidOperationException(
                "Failed to archive NSPrintInfo. " + (error?.LocalizedDescription ?? "Unknown error"));
        }

        return archived.ToArray();
    }
    private static NSPrintInfo UnarchivePrintInfo(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (bytes.Length == 0)
        {
            throw new ArgumentException("Archived NSPrintInfo byte array is empty.", nameof(bytes));
        }

        // The NSData wrapper is disposed once unarchiving returns. The returned NSPrintInfo does
        // not depend on it.
        using var data = NSData.FromArray(bytes);

        NSObject? unarchived = NSKeyedUnarchiver.GetUnarchivedObject(
            new Class(typeof(NSPrintInfo)),
            data,
            out NSError? error);

        // A null result, or an object of another type, is reported as a failure instead of being
        // returned.
        if (unarchived is not NSPrintInfo printInfo)
        {
            throw new InvalidOperationException(
                "Failed to unarchive NSPrintInfo. " +
                (error?.LocalizedDescription ?? "Unknown error"));
        }

        return printInfo;
    }
    public async Task PrintPdfJobAsync(MacPrintPresetModel preset, string pdfPath, string jobName)
    {
        // The delegate returns true only so that the generic overload is chosen. The caller sees
        // completion, or the exception thrown inside.
        await RunOnAvaloniaUiThreadAsync(() =>
        {
            var printer = NSPrinter.PrinterWithName(preset.PrinterName)
                          ?? throw new InvalidOperationException("Printer not found: " + preset.PrinterName);

            var printInfo = UnarchivePrintInfo(preset.ArchivedPrintInfo);

            printInfo.Printer = printer;
            // The scaling factor is reset to 1 and PdfKit scaling is None, so pages print at the
            // size already laid out in the PDF whatever scaling the preset held.
            printInfo.ScalingFactor = 1f;

            using var url = NSUrl.FromFilename(pdfPath);
            using var doc = new PdfKit.PdfDocument(url)
                            ?? throw new InvalidOperationException("Could not open PDF: " + pdfPath);

            var op = doc.GetPrintOperation(
                printInfo,
                PdfKit.PdfPrintScalingMode.None,
                false);

            if (op is null)
            {
                throw new InvalidOperationException("Failed to get print operation");
            }

            // Both panels are hidden, so RunOperation prints straight to the printer and blocks
            // the UI thread until it returns. A false result is raised as an exception.
            op.ShowsPrintPanel = false;
            op.ShowsProgressPanel = false;
            op.JobTitle = jobName;

            bool success = op.RunOperation();

            if (!success)
            {
                throw new InvalidOperationException("Silent print operation failed.");
            }

            return true;
        });
    }

    private static T RunOnAvaloniaUiThread<T>(Func<T> action)
    {
        // This is the synchronous form. The caller blocks until the delegate finishes on the UI
        // thread, and exceptions propagate to the caller.
        return Dispatcher.UIThread.Invoke(action, DispatcherPriority.Send);
    }

    private static async Task<T> RunOnAvaloniaUiThreadAsync<T>(Func<T> action)
    {
        return await Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Send);
    }

    private static async Task RunOnAvaloniaUiThreadAsync(Action action)
    {
        await Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Send);
    }

    public bool IsPresetValid(MacPrintPresetModel? preset, string printerName)
    {
        // Cheap checks come first. A null preset, empty archive, blank name, or a name that
        // differs ordinally from printerName fails without touching AppKit.
        if (preset is null ||
            preset.ArchivedPrintInfo is not { Length: > 0 } ||
            string.IsNullOrWhiteSpace(preset.PrinterName) ||
            !string.Equals(preset.PrinterName, printerName, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            return RunOnAvaloniaUiThread(() =>
            {
                NSPrinter? printer = NSPrinter.PrinterWithName(printerName);

                if (printer is null)
                {
                    return false;
                }

                // The unarchived object is thrown away. Only the fact that unarchiving succeeded
                // counts, and its exception is caught below as false.
                _ = UnarchivePrintInfo(preset.ArchivedPrintInfo);
                return true;
            });
        }
        catch
        {
            return false;
        }
    }

    public bool PrinterExists(string printerName)
    {
        // A blank name short-circuits to false without dispatching to the UI thread. Any lookup
        // exception also reads as false.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return false;
        }

        try
        {
            NSPrinter? printer = RunOnAvaloniaUiThread(() =>
                NSPrinter.PrinterWithName(printerName));

            return printer is not null;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IEnumerable<string>> GetInstalledPrinters()
    {
        // Blank names are dropped and the rest sorted case-insensitively in the current culture.
        // ToArray materialises the list while still on the UI thread.
        return await RunOnAvaloniaUiThreadAsync(() =>
            NSPrinter.PrinterNames
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)
                .ToArray());
    }

    public async Task<string> GetDefaultPrinter()
    {
        // Returns an empty string, not null, when AppKit reports no default printer.
        return await RunOnAvaloniaUiThreadAsync(() =>
            NSPrintInfo.DefaultPrinter?.Name ?? string.Empty);
    }

    public async Task<MacPageGeometryModel> GetPageGeometry(MacPrintPresetModel preset)
    {
        return await RunOnAvaloniaUiThreadAsync(() =>
        {
            var printInfo = UnarchivePrintInfo(preset.ArchivedPrintInfo);

            // If the preset's printer is no longer installed, the printer stored in the archive is
            // kept. Geometry is then read without throwing.
            var printer = NSPrinter.PrinterWithName(preset.PrinterName);
            if (printer is not null)
            {
                printInfo.Printer = printer;
            }

            CoreGraphics.CGSize paperSize = printInfo.PaperSize;
            CoreGraphics.CGRect imageableBounds = printInfo.ImageablePageBounds;

            // Every value is read from the unarchived NSPrintInfo in points. Orientation is
            // reported separately and is not applied to the sizes.
            bool isLandscape = printInfo.Orientation == NSPrintingOrientation.Landscape;

            return new MacPageGeometryModel(
                PaperWidthPoints: paperSize.Width,
                PaperHeightPoints: paperSize.Height,
                PrintableLeftPoints: imageableBounds.Left,
                PrintableRightPoints: imageableBounds.Right,
                PrintableTopPoints: imageableBounds.Top,
                PrintableBottomPoints: imageableBounds.Bottom,
                PrintableWidthPoints: imageableBounds.Width,
                PrintableHeightPoints: imageableBounds.Height,
                LeftMarginPoints: printInfo.LeftMargin,
                RightMarginPoints: printInfo.RightMargin,
                TopMarginPoints: printInfo.TopMargin,
                BottomMarginPoints: printInfo.BottomMargin,
                IsLandscape: isLandscape
            );
        });
    }
    public async Task<MacPrintPresetModel> CreateJobPresetAsync(MacPrintPresetModel preset, bool forceLandscape)
    {
        return await RunOnAvaloniaUiThreadAsync(() =>
        {
            var printer = NSPrinter.PrinterWithName(preset.PrinterName)
                          ?? throw new InvalidOperationException("Printer not found: " + preset.PrinterName);

            var printInfo = UnarchivePrintInfo(preset.ArchivedPrintInfo);

            printInfo.Printer = printer;

            // Orientation is only ever switched to landscape. With forceLandscape false, the
            // preset's own orientation is kept. The input preset is not modified, and a new
            // archive is returned.
            if (forceLandscape && printInfo.Orientation != NSPrintingOrientation.Landscape)
            {
                printInfo.Orientation = NSPrintingOrientation.Landscape;
            }

            byte[] archived = ArchivePrintInfo(printInfo);

            return new MacPrintPresetModel(
                printInfo.Printer.Name,
                archived);
        });
    }
}
