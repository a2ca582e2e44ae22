/*
 * Sends diagnostics made up of log, print-diagnostics, crash-log and database file paths plus a
 * diagnostic information model, returning a string result.
 */
using rallezo.Services.Diagnostics.Models;
using rallezo.Services.Results;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Diagnostics
{
    public interface IDiagnosticsService
    {
        Task<ServiceResult<string>> SendDiagnosticsAsync(IEnumerable<string> logsFilePaths,
            IEnumerable<string> printDiagnosticsFilePaths, string crashLogFilePath, string databaseFilePath,
            DiagnosticInformationModel diagnosticInformationModel);
    }
}
