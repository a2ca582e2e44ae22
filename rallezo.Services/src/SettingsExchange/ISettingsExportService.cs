/*
 * Writes a settings export to a stream the caller supplies, under the given options, and returns a
 * SettingsExportResult; it can be cancelled.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsExportService
{
    Task<SettingsExportResult> ExportAsync(
        Stream                       destination,
        SettingsExportOptions        options,
        CancellationToken            cancellationToken = default);
}
