/*
 * A queue of staged files that are added one at a time and then printed. PrintQueue covers the
 * whole queue and PrintPages covers one file; both take the same progress sink, a shared report
 * object and an optional print type override.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;

namespace rallezo.Services.Printing.PrintQueues;
public interface IPrintQueue
{
    Queue<IStagedFile> Queue { get; set; }
    void               AddToQueue(IStagedFile file);
    Task               PrintQueue(IProgress<PrintingProgressReportModel> progress, PrintingProgressReportModel report, PrintTypeModel? printTypeModelOverride);
    Task               PrintPages(IStagedFile file, IProgress<PrintingProgressReportModel> progress, PrintingProgressReportModel report, PrintTypeModel? printTypeModelOverride);
}
