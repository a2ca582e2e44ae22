/*
 * Extends the progress report with the page number, copy number and file name being printed; the
 * file name starts as an empty string.
 */
namespace rallezo.Services.Progress.Models;

public class PrintingProgressReportModel : ProgressReportModel
{
    public int PageNumber { get; set; }
    public int CopyNumber { get; set; }
    public string FileName { get; set; } = "";
}
