/*
 * Entry point for printing a set of files while reporting progress; an optional print type
 * override, null by default, is passed with them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;

namespace rallezo.Services.Printing.PrintControllers;

public interface IPrintController
{
    Task Print(IEnumerable<FileModel> files, IProgress<PrintingProgressReportModel> progress, PrintTypeModel? printTypeModelOverride = null);
}
