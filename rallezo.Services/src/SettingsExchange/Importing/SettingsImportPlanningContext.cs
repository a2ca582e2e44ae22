/*
 * Bundles the database context, the settings package being imported and the print-configuration
 * compatibility analyzer into one object, so import planning steps take a single argument. All
 * three are set once by the constructor.
 */
using rallezo.Domain;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class SettingsImportPlanningContext(
    ApplicationDbContext dbContext,
    SettingsPackage package,
    IImportedPrintConfigurationCompatibilityAnalyzer printConfigurationCompatibilityAnalyzer)
{
    public ApplicationDbContext DbContext { get; } = dbContext;
    public SettingsPackage Package { get; } = package;
    public IImportedPrintConfigurationCompatibilityAnalyzer PrintConfigurationCompatibilityAnalyzer { get; } =
        printConfigurationCompatibilityAnalyzer;
}
