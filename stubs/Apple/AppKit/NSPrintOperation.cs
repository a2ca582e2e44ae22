/*
 * Stands in for AppKit's NSPrintOperation for a PDF document. Running it spools the PDF unchanged
 * into the printer's spool folder, named after the job title; no panel is shown.
 */
using Foundation;

namespace AppKit;

public class NSPrintOperation : NSObject
{
    private readonly NSPrintInfo _printInfo;
    private readonly string _pdfPath;

    internal NSPrintOperation(NSPrintInfo printInfo, string pdfPath)
    {
        _printInfo = printInfo;
        _pdfPath = pdfPath;
    }

    public bool ShowsPrintPanel { get; set; } = true;

    public bool ShowsProgressPanel { get; set; } = true;

    public string? JobTitle { get; set; }

    /// <summary>
    /// Returns false when the job cannot be spooled. A job title already in the folder gets a
    /// numbered name, so no earlier job is overwritten.
    /// </summary>
    public bool RunOperation()
    {
        try
        {
            string folder = _printInfo.Printer.SpoolFolder;
            Directory.CreateDirectory(folder);

            string title = NSPrinter.SafeFileName(
                string.IsNullOrWhiteSpace(JobTitle) ? Path.GetFileNameWithoutExtension(_pdfPath) : JobTitle);
            string target = Path.Join(folder, title + ".pdf");

            for (int n = 2; File.Exists(target); n++)
            {
                target = Path.Join(folder, $"{title} ({n}).pdf");
            }

            File.Copy(_pdfPath, target);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
