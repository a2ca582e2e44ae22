/*
 * Carries the database context, the package being imported and the chosen import options together
 * for the steps that apply an import, each fixed at construction.
 */
using rallezo.Domain;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class SettingsImportContext(
    ApplicationDbContext dbContext,
    SettingsPackage package,
    SettingsImportOptions options)
{
    public ApplicationDbContext DbContext { get; } = dbContext;
    public SettingsPackage Package { get; } = package;
    public SettingsImportOptions Options { get; } = options;
}
