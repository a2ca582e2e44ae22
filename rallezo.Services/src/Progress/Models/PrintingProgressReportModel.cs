/*
 * Extends the general progress report with the current page, copy and file, plus a fixed list of
 * jobs that ended with a problem.
 */
using System.Collections.Generic;

namespace rallezo.Services.Progress.Models;

public class PrintingProgressReportModel : ProgressReportModel
{
    public int PageNumber { get; set; }
    public int CopyNumber { get; set; }
    public string FileName { get; set; } = "";
    public List<string> JobsEndedWithProblem { get; } = new();
}
