using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Export
{
#nullable disable
    /// <summary>
    /// Exports processed part files to the user's export folder using export file naming (no component substitution).
    /// </summary>
    public interface IExportService
    {
        /// <summary>
        /// Exports <paramref name="files"/> to an ensemble-local folder.
        /// </summary>
        /// <param name="files">Files after rename/delete processing (<see cref="IFile.FullFileName"/> is the current path).</param>
        /// <param name="options">Which files to export, where to place them, and existing-file policy.</param>
        /// <param name="replace">Per-destination replace decision when a destination exists
        /// (<c>true</c> = replace, <c>false</c> = skip), before the file is processed.</param>
        /// <param name="progress">File-based progress (one step per file processed).</param>
        Task<ExportResult> ExportAsync(
            IReadOnlyList<IFile> files,
            ExportOptions options,
            Func<string, Task<bool>> replace,
            IProgress<ProgressReportModel> progress);
    }
}
