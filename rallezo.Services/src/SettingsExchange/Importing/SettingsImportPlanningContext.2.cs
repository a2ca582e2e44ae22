/*
 * Groups what import planning needs: a database context, the settings package being imported, and
 * an analyzer that judges the compatibility of imported print configurations. Unlike
 * SettingsImportContext, it holds no import options. Its three values are set once at construction
 * and are read-only.
 */
using rallezo.Domain;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class SettingsImportPlanningContext
{
    public SettingsImportPlanningContext(
        ApplicationDbContext dbContext,
        SettingsPackage package,
        IImportedPrintConfigurationCompatibilityAnalyzer printConfigurationCompatibilityAnalyzer)
    {
        DbContext = dbContext;
        Package = package;
        PrintConfigurationCompatibilityAnalyzer = printConfigurationCompatibilityAnalyzer;
    }

    public ApplicationDbContext DbContext { get; }

    public SettingsPackage Package { get; }

    public IImportedPrintConfigurationCompatibilityAnalyzer PrintConfigurationCompatibilityAnalyzer { get; }
}
