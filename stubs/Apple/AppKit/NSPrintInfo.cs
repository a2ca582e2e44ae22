/*
 * Stands in for AppKit's NSPrintInfo and NSPrintingOrientation. The paper is A4 with AppKit's
 * default margins; the spooling printer prints to the paper's edges, so the imageable bounds are
 * the whole sheet. As in AppKit, the paper size follows the orientation. The printer, orientation
 * and scaling factor are kept through keyed archiving.
 */
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit;

public enum NSPrintingOrientation : ulong
{
    Portrait = 0,
    Landscape = 1,
}

public class NSPrintInfo : NSObject, INSCoding
{
    private static readonly CGSize A4PortraitPoints = new(595, 842);

    public NSPrintInfo()
    {
        Printer = DefaultPrinter;
    }

    internal NSPrintInfo(NSCoder coder)
    {
        string printerName = coder.DecodeString("printer") ?? string.Empty;

        // A printer that is no longer installed is kept by name, as AppKit does.
        Printer = NSPrinter.PrinterWithName(printerName) ?? new NSPrinter(printerName);
        Orientation = (NSPrintingOrientation)coder.DecodeLong("orientation");
        ScalingFactor = (NFloat)coder.DecodeDouble("scalingFactor");
    }

    public static NSPrinter DefaultPrinter => new(NSPrinter.PrinterNames[0]);

    public NSPrinter Printer { get; set; }

    public NSPrintingOrientation Orientation { get; set; }

    public NFloat ScalingFactor { get; set; } = 1;

    public CGSize PaperSize => Orientation == NSPrintingOrientation.Landscape
        ? new CGSize(A4PortraitPoints.Height, A4PortraitPoints.Width)
        : A4PortraitPoints;

    public CGRect ImageablePageBounds => new(0, 0, PaperSize.Width, PaperSize.Height);

    public NFloat LeftMargin => 72;

    public NFloat RightMargin => 72;

    public NFloat TopMargin => 90;

    public NFloat BottomMargin => 90;

    void INSCoding.EncodeTo(NSCoder encoder)
    {
        encoder.Encode(Printer.Name, "printer");
        encoder.Encode((long)Orientation, "orientation");
        encoder.Encode(ScalingFactor, "scalingFactor");
    }
}
