/*
 * Writes a settings export to the caller's stream per the given options, returning a
 * SettingsExportResult.
 */
using rallezo.Services.SettingsExchange.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsExportService
{
    Task<SettingsExportResult> ExportAsync(
        Stream destination,
        SettingsExportOptions options,
        CancellationToken cancellationToken = default);
}
