/*
 * Registers every DataMigration that DatabaseStartupService receives as a sequence, and names the
 * ids they are recorded under. Microsoft.Extensions.DependencyInjection returns an enumerable of a
 * service in registration order, so the order of the calls below is the order in which pending
 * migrations run. Seed steps wrap a call into SeedService or another service in a SeedStep under
 * its own id, while the other entries are DataMigration subclasses that carry their own ids. Every
 * registration is transient, so each resolution builds fresh instances.
 */
using Microsoft.Extensions.DependencyInjection;

namespace rallezo.Services.Settings;

/// <summary>
/// Registers everything <see cref="DatabaseStartupService"/> runs, together with the ids of the
/// seed steps.
/// </summary>
public static class DataMigrations
{
    /// <summary>
    /// The ids of the seed steps taken from <see cref="SeedService"/>, in the order they run.
    /// </summary>
    public static readonly IReadOnlyList<string> SeedSteps =
    [
        DataMigrations.InstrumentLibrary,
        SectionNamingGroups,
        PapersAndPrintDefaults,
        DefaultSettings,
        DataMigrations.QuickInstrumentations,
        PrintConfigurations,
        FileNaming,
        CanvasDefaults,
    ];

    // The same work that SeedService.Seed* already does.
    public const string InstrumentLibrary = "seed-instrument-library-v1";
    public const string SectionNamingGroups = "seed-section-naming-groups-v1";
    public const string PapersAndPrintDefaults = "seed-papers-and-print-defaults-v1";
    public const string DefaultSettings = "seed-default-settings-v1";
    public const string QuickInstrumentations = "seed-quick-instrumentations-v1";
    public const string PrintConfigurations = "seed-print-configurations-v1";
    public const string FileNaming = "seed-file-naming-v1";
    public const string CanvasDefaults = "seed-canvas-defaults-v1";

    /// <summary>
    /// These strings, like the seed ids above, are the stored migration records, so a renamed id
    /// counts as a new migration that has never run.
    /// </summary>
    public const string ParsingSchemes = "seed-built-in-parsing-schemes-v1";
    public const string ParseQuickInstrumentations = "parse-quick-instrumentations-v1";
    public const string BuiltInShorthands = "built-in-shorthands-from-catalogue-v1";

    public static IServiceCollection AddDataMigrations(this IServiceCollection services)
    {
        // These two conversions come before any seed step, so within one run they go first.
        services.AddTransient<DataMigration, BuiltInPaperMigrationService>();
        services.AddTransient<DataMigration, NumberingSuffixMigrationService>();

        // The same work SeedService does. Each step is recorded once under its own id.
        AddSeedStep(services, DataMigrations.InstrumentLibrary, null, (seed, context) => seed.SeedInstrumentLibraryAsync(context));
        // Steps pass either a delegate with no context, as here, or, as for InstrumentLibrary and
        // PapersAndPrintDefaults, a delegate that takes the context the step hands it.
        AddSeedStep(services, SectionNamingGroups, seed => seed.SeedSectionNamingGroupsAsync());
        AddSeedStep(services, DataMigrations.PapersAndPrintDefaults, null, (seed, context) => seed.SeedPapersAndPrintDefaultsAsync(context));
        AddSeedStep(services, DefaultSettings, seed => seed.SeedDefaultSettingsAsync());
        AddSeedStep(services, DataMigrations.QuickInstrumentations, seed => seed.SeedQuickInstrumentationsAsync());
        AddSeedStep(services, DataMigrations.PrintConfigurations, seed => seed.SeedPrintConfigurationsAsync());
        AddSeedStep(services, DataMigrations.FileNaming, seed => seed.SeedFileNamingAsync());
        AddSeedStep(services, DataMigrations.CanvasDefaults, seed => seed.SeedCanvasDefaultsAsync());

        services.AddTransient<DataMigration, Ensembles.BuiltIn.BrassBandSeed>();
        services.AddTransient<DataMigration, Ensembles.BuiltIn.ExtraSectionSeed>();
        services.AddTransient<DataMigration, QuickInstrumentations.BuiltIn.BuiltInQuickInstrumentationStructureSeed>();
        services.AddTransient<DataMigration, Printing.PrintDefaultsPerPartSeed>();
        services.AddTransient<DataMigration, FileNaming.Templates.FileNameTemplateSeed>();
        services.AddTransient<DataMigration, Ensembles.BuiltIn.ChineseOrchestraSeed>();

        // The service is looked up inside the delegate, so it is resolved only when the step does
        // its work, not when the migration list is built; the call gets default instead of the
        // run's token.
        services.AddTransient<DataMigration>(provider => new SeedStep(
            provider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<rallezo.Domain.ApplicationDbContext>>(),
            DataMigrations.ParsingSchemes,
            () => provider.GetRequiredService<InstrumentationParsing.Persistence.IInstrumentationParsingSchemeService>()
                .EnsureBuiltInSchemesAsync(default),
            null));
        services.AddTransient<DataMigration>(provider => new SeedStep(
            provider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<rallezo.Domain.ApplicationDbContext>>(),
            DataMigrations.ParseQuickInstrumentations,
            () => provider.GetRequiredService<QuickInstrumentations.IQuickInstrumentationService>()
                .ReadTextFromBefore3Async(default),
            null));

        // After ParseQuickInstrumentations.
        services.AddTransient<DataMigration, Ensembles.BuiltIn.RoleSectionsMigration>();
        services.AddTransient<DataMigration, FileNaming.Templates.WorkDetailsLabelsMigration>();
        services.AddTransient<DataMigration, StoredLengthsMigration>();

        // This step makes the same EnsureBuiltInSchemesAsync call as ParsingSchemes under a
        // different id, so it runs once more on a database that has recorded only the earlier
        // step.
        services.AddTransient<DataMigration>(provider => new SeedStep(
            provider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<rallezo.Domain.ApplicationDbContext>>(),
            DataMigrations.BuiltInShorthands,
            () => provider.GetRequiredService<InstrumentationParsing.Persistence.IInstrumentationParsingSchemeService>()
                .EnsureBuiltInSchemesAsync(default),
            null));

        services.AddTransient<DataMigration, Ensembles.BuiltIn.WindBandSeed>();
        // It is registered last, so it runs after every step above.
        services.AddTransient<DataMigration, ReservedUnderscoreSeparatorMigration>();

        return services;
    }

    /// <summary>
    /// Wraps one SeedService call in a transient SeedStep under id; callers pass apply,
    /// applyInTransaction, or both.
    /// </summary>
    private static void AddSeedStep(
        IServiceCollection services,
        string id,
        Func<SeedService, Task>? apply = null,
        Func<SeedService, rallezo.Domain.ApplicationDbContext, Task>? applyInTransaction = null) =>
        services.AddTransient<DataMigration>(provider =>
        {
            // Unlike the explicit SeedStep registrations, SeedService is resolved here as soon as
            // the migration itself is resolved.
            var seed = provider.GetRequiredService<SeedService>();
            // A missing delegate stays null rather than becoming an empty one, and each supplied
            // delegate captures the seed instance resolved above.
            return new SeedStep(
                provider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<rallezo.Domain.ApplicationDbContext>>(),
                id,
                apply is null ? null : () => apply(seed),
                applyInTransaction is null ? null : context => applyInTransaction(seed, context));
        });
}
