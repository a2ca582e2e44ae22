/*
 * Sends log files, print diagnostics, the crash log, the database file and the gathered diagnostic
 * details, and returns a ServiceResult string.
 */
using rallezo.Services.Diagnostics.Models;
using rallezo.Services.Results;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Diagnostics;

public interface IDiagnosticsService
{
    Task<ServiceResult<string>> SendDiagnosticsAsync(
        IEnumerable<string> logsFilePaths,
        IEnumerable<string> printDiagnosticsFilePaths,
        string crashLogFilePath,
        string databaseFilePath,
        DiagnosticInformationModel diagnosticInformationModel);
}
