/*
 * Builds and sends a diagnostics report. After getting an access token, it posts a multipart form
 * to the configured API. The form holds the sender's details, the existing log, print-diagnostics
 * and crash-log files, and a copy of the database. Whatever the outcome, it then closes every file
 * stream and deletes the copy. Outcomes come back as ServiceResult values carrying a message key,
 * not as thrown exceptions. GetLatestFiles separately picks the newest matching files in a
 * directory.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using rallezo.Services.Auth;
using rallezo.Services.Diagnostics.Models;
using rallezo.Services.Settings.Models;
using rallezo.Services.Results;

namespace rallezo.Services.Diagnostics;

public class DiagnosticsService : IDiagnosticsService
{
    private readonly IAuthService _authService;

    private readonly AppSettings _apiSettings;

    private readonly ILogger<DiagnosticsService> _logger;

    public DiagnosticsService(
        IAuthService authService,
        IOptions<AppSettings> apiSettings,
        ILogger<DiagnosticsService> logger)
    {
        _authService = authService;
        // Settings are read once here, so the base address used for every report is the one
        // present when the service was built.
        _apiSettings = apiSettings.Value;
        _logger = logger;
    }

    public async Task<ServiceResult<string>> SendDiagnosticsAsync(
        IEnumerable<string> logsFilePaths,
        IEnumerable<string> printDiagnosticsFilePaths,
        string crashLogFilePath,
        string databaseFilePath,
        DiagnosticInformationModel diagnosticInformationModel)
    {
        var accessTokenResult = await _authService.GetAccessTokenWithMicrosoftAsync();

        // Returns before any file is opened or copied, so a failed or blank token leaves nothing
        // to clean up.
        if (accessTokenResult.IsFailure || string.IsNullOrWhiteSpace(accessTokenResult.Data))
        {
            return ServiceResult<string>.Error("SendingDiagnosticFailed");
        }

        using var client = new HttpClient();
        using var formData = new MultipartFormDataContent();

        // The database is sent as a copy, which is deleted once the report is done.
        string? databaseTempPath = null;

        try
        {
            formData.Add(new StringContent(diagnosticInformationModel.FirstName), "fromFirstName");
            formData.Add(new StringContent(diagnosticInformationModel.LastName), "fromLastName");
            formData.Add(new StringContent(diagnosticInformationModel.Email), "fromEmail");
            formData.Add(new StringContent(diagnosticInformationModel.Phone), "fromPhone");
            formData.Add(new StringContent(diagnosticInformationModel.Description), "description");

            // Missing paths are skipped without error; each existing file becomes its own part
            // named "logs" and keeps its file name.
            foreach (var logFilePath in logsFilePaths.Where(File.Exists))
            {
                var fileName = Path.GetFileName(logFilePath);
                // These streams stay open after the loop and are closed in the finally block.
                var logFileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                formData.Add(new StreamContent(logFileStream), "logs", fileName);
            }

            foreach (var printDiagnosticsFilePath in printDiagnosticsFilePaths.Where(File.Exists))
            {
                var fileName = Path.GetFileName(printDiagnosticsFilePath);
                var printLogFileStream = new FileStream(printDiagnosticsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                formData.Add(new StreamContent(printLogFileStream), "print-diagnostics", fileName);
            }

            if (File.Exists(crashLogFilePath))
            {
                var crashLogFileStream = new FileStream(crashLogFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                // Always uploaded as crash-log.txt, whatever the file on disk is called.
                formData.Add(new StreamContent(crashLogFileStream), "crash-log", "crash-log.txt");
            }

            if (File.Exists(databaseFilePath))
            {
                // The copy sits beside the database as data-temp.db and overwrites any copy left
                // there earlier; it is uploaded under the name data.db.
                databaseTempPath = Path.Combine(Path.GetDirectoryName(databaseFilePath)!, "data-temp.db");

                File.Copy(databaseFilePath, databaseTempPath, overwrite: true);

                var databaseFileStream = new FileStream(databaseTempPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                formData.Add(new StreamContent(databaseFileStream), "data", "data.db");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiSettings.ApiBaseUrl}/api/send_diagnostics")
            {
                Content = formData
            };

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResult.Data);

            // A non-success status gives the same error key as a token failure, and the response
            // body is not read.
            var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return ServiceResult<string>.Error("SendingDiagnosticFailed");
            }

            return ServiceResult<string>.Ok("DiagnosticsSentSuccessfully");
        }
        catch (Exception exception)
        {
            // File and network errors are returned as DiagnosticsSendError with the exception
            // message; this includes a file vanishing between File.Exists and its opening.
            return ServiceResult<string>.Error("DiagnosticsSendError", exception.Message);
        }
        finally
        {
            // Disposing each StreamContent closes its file here, before the copy is deleted. The
            // using on formData only runs after this block, which is too late, because File.Delete
            // would meet a still-open copy.
            foreach (var content in formData)
            {
                if (content is StreamContent streamContent)
                {
                    streamContent.Dispose();
                }
            }

            if (databaseTempPath is not null)
            {
                try
                {
                    // A failed delete is only logged and leaves the result already chosen
                    // unchanged.
                    File.Delete(databaseTempPath);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Could not delete the diagnostics copy of the database {Path}.", databaseTempPath);
                }
            }
        }
    }

    #region Log retention

    /// <summary>
    /// The most recently written files in a directory whose name matches the
    /// pattern. An absent directory yields nothing.
    /// </summary>
    public static IReadOnlyList<string> GetLatestFiles(string directory, string searchPattern, int maxCount)
    {
        // An absent directory gives an empty list instead of an exception from GetFiles.
        if (!Directory.Exists(directory))
        {
            return [];
        }

        // Sorted newest first by last write time in UTC and cut to maxCount full paths. With five
        // matching logs and maxCount 3, the three most recently written are returned; a maxCount
        // of zero or less returns none.
        return new DirectoryInfo(directory)
            .GetFiles(searchPattern)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Take(maxCount)
            .Select(file => file.FullName)
            .ToList();
    }

    #endregion
}
