/*
 * Queue of staged files: AddToQueue adds one, while PrintQueue and PrintPages both take the
 * progress sink, a report model and a print type override.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintQueues
{
    public interface IPrintQueue
    {
        /// <summary>
        /// The queue itself is settable, so it can be replaced whole.
        /// </summary>
        Queue<IStagedFile> Queue { get; set; }

        void AddToQueue(IStagedFile file);
        Task PrintQueue(IProgress<PrintingProgressReportModel> progress, PrintingProgressReportModel report, PrintTypeModel printTypeModelOverride);
        Task PrintPages(IStagedFile file, IProgress<PrintingProgressReportModel> progress, PrintingProgressReportModel report, PrintTypeModel printTypeModelOverride);
    }
}
