/*
 * Uploads a diagnostics package as one multipart POST with a bearer token to the send_diagnostics
 * endpoint under the configured API base URL. The contact details and description go as form
 * fields, along with each log, print-diagnostics, crash-log and database file that exists. The
 * database is copied to a temporary file first, and that copy is deleted on the token-failure
 * return and in the finally block. GetLatestFiles is a static helper that picks the newest
 * matching files in a folder.
 */
using Microsoft.Extensions.Options;
using rallezo.Services.Auth;
using rallezo.Services.Diagnostics.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Results;
using rallezo.Services.Settings.Models;
using System.Net.Http.Headers;

namespace rallezo.Services.Diagnostics;

public class DiagnosticsService : IDiagnosticsService
{
    private readonly IAuthService _authService;
    private readonly AppSettings _apiSettings;
    public DiagnosticsService(IAuthService authService, IOptions<AppSettings> apiSettings)
    {
        _authService = authService;
        _apiSettings = apiSettings.Value;
    }

    public async Task<ServiceResult<string>> SendDiagnosticsAsync(
        IEnumerable<string> logsFilePaths,
        IEnumerable<string> printDiagnosticsFilePaths,
        string crashLogFilePath,
        string databaseFilePath,
        DiagnosticInformationModel diagnosticInformationModel)
    {
        using var client = new HttpClient();
        using var formData = new MultipartFormDataContent();

        // StringContent throws on null, and the model's properties default to empty strings.
        formData.Add(new StringContent(diagnosticInformationModel.FirstName), "fromFirstName");
        formData.Add(new StringContent(diagnosticInformationModel.LastName), "fromLastName");
        formData.Add(new StringContent(diagnosticInformationModel.Email), "fromEmail");
        formData.Add(new StringContent(diagnosticInformationModel.Phone), "fromPhone");
        formData.Add(new StringContent(diagnosticInformationModel.Description), "description");

        // Paths that do not exist are skipped; each existing file opens a stream that becomes part
        // of the form content.
        foreach (var logFilePath in logsFilePaths.Where(File.Exists))
        {
            var fileName = Path.GetFileName(logFilePath);
            var logFileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Every log shares the field name logs, so the files are sent as repeated parts under
            // one name.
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
            // The crash log is always sent as crash-log.txt, whatever its own file name.
            formData.Add(new StreamContent(crashLogFileStream), "crash-log", "crash-log.txt");
        }

        var databaseFileFolder = Path.GetDirectoryName(databaseFilePath)!;
        // The copy has a fixed name beside the database, and the overwrite flag replaces any copy
        // left from an earlier call.
        var databaseTempPath = Path.Combine(databaseFileFolder, "data-temp.db");
        if (File.Exists(databaseFilePath))
        {
            // The file is most likely locked, so I must make a copy of it to a temporary file
            File.Copy(databaseFilePath, databaseTempPath, true);
            var databaseFileStream = new FileStream(databaseTempPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            formData.Add(new StreamContent(databaseFileStream), "data", "data.db");
        }

        // The token is requested after the files are opened, so a failed token closes the streams
        // and removes the temporary copy before returning early.
        var accessTokenResult = await _authService.GetAccessTokenWithMicrosoftAsync();
        if (accessTokenResult.IsFailure)
        {
            // Disposing the form closes the file streams, so the temporary copy can then be
            // deleted.
            formData.Dispose();
            File.Delete(databaseTempPath);
            return ServiceResult<string>.Error("SendingDiagnosticFailed");
        }

        var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiSettings.ApiBaseUrl}/api/send_diagnostics")
        {
            Content = formData
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResult.Data);
        try
        {
            var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status gives the same error key without the status code or body.
                return ServiceResult<string>.Error("SendingDiagnosticFailed");
            }

            return ServiceResult<string>.Ok("DiagnosticsSentSuccessfully");
        }
        catch (Exception ex)
        {
            // Network and other exceptions become an error result that carries the exception
            // message.
            return ServiceResult<string>.Error("DiagnosticsSendError", ex.Message);
        }
        finally
        {
            // The file streams are closed before the temporary copy is deleted, because an open
            // stream on it can stop the delete.
            foreach (var content in formData)
            {
                if (content is StreamContent streamContent)
                {
                    streamContent.Dispose();
                }
            }

            File.Delete(databaseTempPath);
        }

    }

    /// <summary>
    /// Returns up to maxCount full paths that match searchPattern, newest first by UTC last write
    /// time, searching only the top folder; a missing folder gives an empty list. For example,
    /// maxCount 3 over five logs returns the three most recently written.
    /// </summary>
    public static IReadOnlyList<string> GetLatestFiles(string directory, string searchPattern, int maxCount)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        return Directory.GetFiles(directory, searchPattern)
            .Select(path => new FileInfo(path))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(maxCount)
            .Select(f => f.FullName)
            .ToList();
    }
}
