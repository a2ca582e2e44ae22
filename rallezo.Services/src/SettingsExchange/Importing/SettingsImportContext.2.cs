/*
 * Bundles the database context, the settings package and the import options that travel together
 * through a settings import. All three are set once in the constructor and cannot be replaced
 * afterwards.
 */
using rallezo.Domain;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class SettingsImportContext
{
    public SettingsImportContext(
        ApplicationDbContext dbContext,
        SettingsPackage package,
        SettingsImportOptions options)
    {
        DbContext = dbContext;
        Package = package;
        Options = options;
    }

    public ApplicationDbContext DbContext { get; }

    public SettingsPackage Package { get; }

    public SettingsImportOptions Options { get; }
}
