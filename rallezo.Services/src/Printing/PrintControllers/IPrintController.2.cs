/*
 * Printing entry point: takes files and a progress sink; the print type override defaults to null,
 * so callers may omit it.
 */
using rallezo.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintControllers
{
    public interface IPrintController
    {
        Task Print(IEnumerable<FileModel> files, IProgress<PrintingProgressReportModel> progress, PrintTypeModel printTypeModelOverride = null);
    }
}
