/*
 * Plans and then applies the printing part of a settings import. Both passes use the same matching
 * helpers, so each imported row is classified the same way in both. PlanAsync reads detached
 * copies of local data and only produces plan items, warnings and errors. ApplyAsync reloads
 * tracked entities and writes in a fixed order: behaviour settings, then papers, then section
 * print defaults with part overrides and the bumper horn, then print configurations. Papers come
 * first because every later step finds its target paper through the map that the paper loop
 * builds, and cases that planning lists as errors make ApplyAsync throw InvalidDataException.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.Printing;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Keeps no state between calls, so PlanAsync and ApplyAsync each load what they need from the
/// context they are given.
/// </summary>
public sealed class PrintingImportHandler : ISettingsImportHandler
{
    public SettingsPackageContentType Domain => SettingsPackageContentType.Printing;

    public int Order => 600;

    /// <summary>
    /// Builds one plan item for each imported paper, section default, part row and configuration,
    /// plus items for local ones left in place. Everything is read with AsNoTracking, so planning
    /// changes nothing in the context. Cases that would make ApplyAsync throw are collected here as
    /// errors instead of being thrown.
    /// </summary>
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        PrintingSettingsDto? imported = context.Package.Contents.Printing;
        if (imported == null)
        {
            // A package without printing content gives an empty plan with no warnings or errors.
            return new SettingsImportDomainPlan { Domain = Domain, Items = Array.Empty<SettingsImportPlanItem>() };
        }

        // Keyed by name so AddStoredSettingChange can look up each PrintSettings entry directly;
        // ToDictionaryAsync throws if two stored settings share a name.
        Dictionary<string, rallezo.Domain.Entities.Setting> localSettings = await context.DbContext.Settings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.Name, cancellationToken);
        PaperUse[] localPapers = await context.DbContext.Papers
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);
        // Part overrides are loaded too, because the part-row and bumper-horn checks inspect them.
        SectionPrintDefault[] localDefaults = await context.DbContext.SectionPrintDefaults
            .AsNoTracking()
            .Include(item => item.PartOverrides)
            .ToArrayAsync(cancellationToken);
        PrintConfiguration[] localConfigurations = await context.DbContext.PrintConfigurations
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var items = new List<SettingsImportPlanItem>();
        var warnings = new List<SettingsImportIssue>();
        var errors = new List<SettingsImportIssue>();

        AddBehaviourPlanItems(items, localSettings, imported.Behaviour);

        // ToDictionary throws on a duplicate imported paper id, as the Dictionary.Add in
        // ApplyAsync would for the same package.
        var importedPaperById = imported.Papers.ToDictionary(paper => paper.Id);
        var localPaperById = localPapers.ToDictionary(paper => paper.Id);
        // Maps each imported paper id to the id the paper will have locally. That is the matched
        // local paper's id, or the imported id itself for a custom paper that ApplyAsync will
        // create with that id. Defaults and configurations whose paper has no entry here are
        // reported as errors.
        var targetPaperIdByImportedId = new Dictionary<Guid, Guid>();
        // Local paper ids claimed by some imported paper, used below to find unclaimed custom
        // papers.
        var matchedLocalPaperIds = new HashSet<Guid>();
        // Custom papers planned as new, which later imported papers resolve to as they do in
        // ApplyAsync.
        var plannedPapers = new List<PaperUse>();
        foreach (PaperUseDto importedPaper in imported.Papers)
        {
            PaperUse? localPaper = ResolvePaper(localPapers.Concat(plannedPapers), importedPaper);
            if (localPaper == null)
            {
                // A built-in paper that matches nothing locally can't be created, so it becomes an
                // error and gets no target id; ApplyAsync throws for the same case.
                if (!importedPaper.IsCustom)
                {
                    errors.Add(new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportCouldNotResolveBuiltInPaper",
                        MessageParameters = [importedPaper.Name]
                    });
                    continue;
                }

                // A custom paper keeps its own id as target, which matches the new PaperUse that
                // ApplyAsync adds with Id = importedPaper.Id.
                targetPaperIdByImportedId[importedPaper.Id] = importedPaper.Id;
                var plannedPaper = new PaperUse { Id = importedPaper.Id, BuiltInKey = null, IsCustom = true };
                ApplyPaper(plannedPaper, importedPaper);
                plannedPapers.Add(plannedPaper);
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanPaperWillBeAdded", importedPaper.Name);
                continue;
            }

            targetPaperIdByImportedId[importedPaper.Id] = localPaper.Id;
            matchedLocalPaperIds.Add(localPaper.Id);
            // The field differences decide the action: any difference gives Update carrying those
            // changes, none gives Unchanged.
            IReadOnlyList<SettingsImportFieldChange> changes = GetPaperChanges(localPaper, importedPaper);
            AddPlanItem(items, changes.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                changes.Count > 0 ? "SettingsImportPlanPaperWillChange" : "SettingsImportPlanPaperUnchanged",
                [importedPaper.Name], changes);
        }

        // Local custom papers that no imported paper matched are listed as retained; the import
        // never deletes them. Unmatched built-in papers are not listed at all.
        foreach (PaperUse localPaper in localPapers.Where(paper => paper.IsCustom && !matchedLocalPaperIds.Contains(paper.Id)))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanLocalCustomPaperRetained", localPaper.Name);
        }

        // Resolved section id and name of every imported default that found its paper, used below
        // to pick the local defaults to list as retained.
        var importedDefaultKeys = new HashSet<(Guid SectionId, string Name)>();
        // Computed the same way as in ImportSectionPrintDefaultsAsync, so the plan sorts each row
        // exactly as the apply pass will.
        ImportedSectionIds sectionIds = await ImportedSectionIds.ForAsync(context.DbContext, context.Package, cancellationToken);
        // Resolved ids of the sections that the package's instrument library brings and that are
        // not yet stored locally.
        HashSet<Guid> addedSectionIds = await SectionsTheLibraryAddsAsync(context.DbContext, context.Package, sectionIds, cancellationToken);
        // Rows that each stand for one part of a multi-row section; they become part overrides on
        // the section's own default instead of defaults of their own.
        Dictionary<Guid, (SectionPrintDefaultDto Section, int PartNumber)> partRows = PartRowsOf(imported.SectionDefaults, sectionIds);
        foreach (SectionPrintDefaultDto importedDefault in imported.SectionDefaults)
        {
            // The paper of this default was a built-in that couldn't be resolved, or is absent
            // from the package, so the row can't be planned.
            if (!targetPaperIdByImportedId.TryGetValue(importedDefault.PaperId, out Guid targetPaperId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportSectionDefaultMissingPaper",
                    MessageParameters = [importedDefault.Name]
                });
                continue;
            }

            // Every section comparison below uses the id that sectionIds.Resolve returns, never
            // the raw package id.
            Guid sectionId = sectionIds.Resolve(importedDefault.SectionId);
            // Recorded before the part-row branch, so a part row also marks its section as
            // covered.
            importedDefaultKeys.Add((sectionId, importedDefault.Name));
            // A part row is planned by AddPartRowPlanItemAsync and skips the default matching
            // below.
            if (partRows.TryGetValue(importedDefault.Id, out (SectionPrintDefaultDto Section, int PartNumber) part))
            {
                await AddPartRowPlanItemAsync(context, items, importedDefault, part, sectionId, localDefaults,
                    targetPaperIdByImportedId, cancellationToken);
                continue;
            }

            // FindDefault prefers a name match and falls back to the section's only default.
            SectionPrintDefault? localDefault = FindDefault(localDefaults, sectionId, importedDefault.Name);
            // There is no local default, and the section is one the library adds. The row is shown
            // as added, with a warning that lapses when instruments and sections are also
            // selected. ApplyAsync skips rows of such sections in this handler.
            if (localDefault == null && addedSectionIds.Contains(sectionId))
            {
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanSectionPrintDefaultWillBeAdded", importedDefault.Name);
                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    MessageKey = "SettingsImportSectionPrintDefaultSectionMissing",
                    MessageParameters = [importedDefault.Name],
                    UnlessSelected = SettingsPackageContentType.InstrumentsAndSections
                });
                continue;
            }

            // Within a section that already exists, an unmatched default can't be created here, so
            // it is an error; ApplyAsync throws for the same row.
            if (localDefault == null)
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportCouldNotResolveSectionPrintDefault",
                    MessageParameters = [importedDefault.Name]
                });
                continue;
            }

            // The new-value paper name is the one the paper will carry after ApplyAsync has run.
            string targetPaperName = GetTargetPaperName(importedDefault.PaperId, importedPaperById, targetPaperId, localPaperById);
            IReadOnlyList<SettingsImportFieldChange> changes = GetSectionDefaultChanges(localDefault, importedDefault, targetPaperId, targetPaperName, localPaperById);
            AddPlanItem(items, changes.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                changes.Count > 0 ? "SettingsImportPlanSectionPrintDefaultWillChange" : "SettingsImportPlanSectionPrintDefaultUnchanged",
                [importedDefault.Name], changes);
        }

        // A local default is retained only when no imported default resolved to its section. Any
        // imported row in the section counts as covering it, whether or not the names matched.
        foreach (SectionPrintDefault localDefault in localDefaults.Where(item =>
                     !importedDefaultKeys.Contains((item.SectionId, item.Name)) &&
                     !importedDefaultKeys.Any(key => key.SectionId == item.SectionId)))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanSectionPrintDefaultRetained", localDefault.Name);
        }

        // Planned after the defaults loop as a separate item, because the horn flag comes from the
        // behaviour block rather than from a default row.
        AddBumperHornPlanItem(items, imported, localDefaults, sectionIds);

        // Keys use target paper ids, so the loop after this one can compare them directly with
        // local configurations.
        var importedConfigurationKeys = new HashSet<(Guid PaperId, PrintType PrintType)>();
        foreach (PrintConfigurationDto importedConfiguration in imported.Configurations)
        {
            // The configuration's paper got no target id above, so the configuration is reported
            // and not planned further.
            if (!targetPaperIdByImportedId.TryGetValue(importedConfiguration.PaperId, out Guid targetPaperId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportPrintConfigurationMissingPaper",
                    MessageParameters = [importedConfiguration.PrintType.ToString()]
                });
                continue;
            }

            importedConfigurationKeys.Add((targetPaperId, importedConfiguration.PrintType));
            // The indexer always finds the paper here, because targetPaperIdByImportedId only
            // holds ids taken from imported.Papers.
            string paperName = importedPaperById[importedConfiguration.PaperId].Name;
            // SingleOrDefault throws if two local configurations share a paper and print type;
            // ApplyAsync matches on the same key.
            PrintConfiguration? localConfiguration = localConfigurations.SingleOrDefault(configuration => configuration.PaperId == targetPaperId && configuration.PrintType == importedConfiguration.PrintType);
            if (localConfiguration == null)
            {
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanPrintConfigurationWillBeAdded", paperName, importedConfiguration.PrintType.ToString());
                continue;
            }

            // The driver payload is compared only when the manifest says the package carries
            // driver settings; otherwise payload differences never show up.
            IReadOnlyList<SettingsImportFieldChange> changes = GetConfigurationChanges(localConfiguration, importedConfiguration, context.Package.Manifest.ContainsPrinterDriverSettings);
            bool hasPortableChanges = changes.Any(change => !change.IsPrinterDriverPayload);
            // If the only change is the PrinterDriverSettings marker, hasPortableChanges is false
            // and the driver-only key is used. ApplyAsync writes the payload only when the import
            // options select driver settings.
            string descriptionKey = changes.Count == 0
                ? "SettingsImportPlanPrintConfigurationUnchanged"
                : hasPortableChanges
                    ? "SettingsImportPlanPrintConfigurationWillChange"
                    : "SettingsImportPlanPrintConfigurationDriverWillChangeIfSelected";
            AddPlanItem(items, changes.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                descriptionKey,
                [paperName, importedConfiguration.PrintType.ToString()], changes);
        }

        // Local configurations without an imported counterpart are kept unchanged and listed as
        // retained.
        foreach (PrintConfiguration localConfiguration in localConfigurations)
        {
            if (importedConfigurationKeys.Contains((localConfiguration.PaperId, localConfiguration.PrintType)))
            {
                continue;
            }

            // A configuration whose paper id isn't among the local papers is shown by the id text.
            string paperName = localPaperById.TryGetValue(localConfiguration.PaperId, out PaperUse? paper) ? paper.Name : localConfiguration.PaperId.ToString();
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanPrintConfigurationRetained", paperName, localConfiguration.PrintType.ToString());
        }

        // Both warning passes add issues only, never plan items.
        AddMissingEnabledConfigurationWarnings(imported, localConfigurations, targetPaperIdByImportedId, warnings);
        await AddPrinterCompatibilityWarningsAsync(imported, context.PrintConfigurationCompatibilityAnalyzer, warnings, cancellationToken);

        return new SettingsImportDomainPlan { Domain = Domain, Items = items, Warnings = warnings, Errors = errors };
    }

    /// <summary>
    /// Writes the package's printing content into the tracked context, in dependency order. Matched
    /// entities are updated in place and new ones are added. InvalidDataException is thrown for the
    /// same unresolved papers and defaults that PlanAsync lists as errors.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        PrintingSettingsDto? imported = context.Package.Contents.Printing;
        if (imported == null)
        {
            // Without printing content nothing is written, not even the behaviour settings.
            return;
        }

        await ImportPrintingBehaviourAsync(context, imported.Behaviour, cancellationToken);

        // Loaded tracked this time, because matched papers are changed in place.
        List<PaperUse> localPapers = await context.DbContext.Papers.ToListAsync(cancellationToken);
        var importedPaperToLocalPaper = new Dictionary<Guid, PaperUse>();
        foreach (PaperUseDto importedPaper in imported.Papers)
        {
            // Uses the same resolution order as planning, so the plan's matches hold here.
            PaperUse? localPaper = ResolvePaper(localPapers, importedPaper);
            if (localPaper == null)
            {
                if (!importedPaper.IsCustom)
                {
                    throw new InvalidDataException("The built-in paper '" + importedPaper.Name + "' could not be resolved.");
                }

                // Created with the imported id so the target ids computed in PlanAsync line up.
                // BuiltInKey is null because only custom papers are ever created.
                localPaper = new PaperUse { Id = importedPaper.Id, BuiltInKey = null, IsCustom = true };
                context.DbContext.Papers.Add(localPaper);
                // Added to the working list, so a later imported paper with the same id, or the
                // same normalized name and size, resolves to this entity instead of creating
                // another.
                localPapers.Add(localPaper);
            }

            // Matched and new papers both take the imported flags; ApplyPaper changes name and
            // size only for custom papers.
            ApplyPaper(localPaper, importedPaper);
            // Dictionary.Add throws on a duplicate imported paper id.
            importedPaperToLocalPaper.Add(importedPaper.Id, localPaper);
        }

        // Defaults and configurations run only after every paper is mapped, because both look up
        // their target paper in importedPaperToLocalPaper.
        await ImportSectionPrintDefaultsAsync(context, imported.SectionDefaults, importedPaperToLocalPaper, imported.Behaviour.PrintBumperHorn, cancellationToken);
        await ImportPrintConfigurationsAsync(context, imported.Configurations, importedPaperToLocalPaper, cancellationToken);
    }

    /// <summary>
    /// Compares seven stored PrintSettings values with the package's behaviour block and groups
    /// them into three plan items: default printer, print order and metadata. Each group is listed
    /// even when unchanged. The setting names must match those ImportPrintingBehaviourAsync writes,
    /// or the plan would compare values the apply pass never touches.
    /// </summary>
    private void AddBehaviourPlanItems(ICollection<SettingsImportPlanItem> items, IReadOnlyDictionary<string, rallezo.Domain.Entities.Setting> localSettings, PrintingBehaviourSettingsDto imported)
    {
        var defaultPrinterChanges = new List<SettingsImportFieldChange>();
        // The printer name is shown as stored and without translation, unlike the yes/no values
        // that follow.
        AddStoredSettingChange(defaultPrinterChanges, localSettings, "PrintSettings.SinglePrinterModePrinterName", "DefaultPrinter", imported.SinglePrinterModePrinterName, value => value);
        AddStoredSettingChange(defaultPrinterChanges, localSettings, "PrintSettings.SinglePrinterMode", "SinglePrinterMode", imported.SinglePrinterMode, value => value ? "Yes" : "No", translateValues: true);
        AddGroupPlanItem(items, "DefaultPrinter", defaultPrinterChanges);

        var printOrderChanges = new List<SettingsImportFieldChange>();
        AddStoredSettingChange(printOrderChanges, localSettings, "PrintSettings.SingleFirstPageAccordion", "AccordionPrintSinglePagesFirst", imported.SingleFirstPageAccordion, value => value ? "Yes" : "No", translateValues: true);
        AddStoredSettingChange(printOrderChanges, localSettings, "PrintSettings.PrintFilesInReverseOrder", "PrintFilesInReverseOrder", imported.PrintFilesInReverseOrder, value => value ? "Yes" : "No", translateValues: true);
        AddStoredSettingChange(printOrderChanges, localSettings, "PrintSettings.PrintCopiesInReverseOrder", "PrintCopiesInReverseOrder", imported.PrintCopiesInReverseOrder, value => value ? "Yes" : "No", translateValues: true);
        AddGroupPlanItem(items, "PrintOrder", printOrderChanges);

        var metadataChanges = new List<SettingsImportFieldChange>();
        AddStoredSettingChange(metadataChanges, localSettings, "PrintSettings.PreferMetadata", "PreferPrintSettingsFromMetadata", imported.PreferMetadata, value => value ? "Yes" : "No", translateValues: true);
        AddStoredSettingChange(metadataChanges, localSettings, "PrintSettings.SaveToMetadataOnPrint", "SavePrintSettingsToMetadata", imported.SaveToMetadataOnPrint, value => value ? "Yes" : "No", translateValues: true);
        AddGroupPlanItem(items, "Metadata", metadataChanges);
    }

    /// <summary>
    /// Adds at most one item. It is Create when the package wants a horn 1 override and the local
    /// horn default has none, and Delete when it wants none and one exists. Example:
    /// PrintBumperHorn true and no override on the horn default for which BumperHorn.IsHorn1 holds
    /// gives Create.
    /// </summary>
    private static void AddBumperHornPlanItem(ICollection<SettingsImportPlanItem> items, PrintingSettingsDto imported, IEnumerable<SectionPrintDefault> localDefaults, ImportedSectionIds sectionIds)
    {
        // Null when the package carries the horn section's overrides itself or has no bumper
        // preference; either way there is nothing to plan.
        bool? desired = BumperHornOf(imported.Behaviour.PrintBumperHorn, imported.SectionDefaults, sectionIds);
        if (!desired.HasValue)
        {
            return;
        }

        // Without a local horn-section default there is nothing to add to or remove from, and
        // ApplyAsync does nothing in that case either.
        SectionPrintDefault? horns = HornsOf(localDefaults);
        if (horns == null)
        {
            return;
        }

        // The horn counts as on when any existing override passes BumperHorn.IsHorn1.
        bool current = horns.PartOverrides.Any(BumperHorn.IsHorn1);
        if (desired.Value == current)
        {
            return;
        }

        // Names the item after the imported default of the horn section, falling back to the local
        // default's name when the package has none.
        string paperName = imported.SectionDefaults.FirstOrDefault(item => sectionIds.Resolve(item.SectionId) == horns.SectionId)?.Name ?? horns.Name;
        AddPlanItem(items, desired.Value ? SettingsImportAction.Create : SettingsImportAction.Delete,
            desired.Value ? "SettingsImportPlanBumperWillBeAdded" : "SettingsImportPlanBumperWillBeRemoved", paperName);
    }

    /// <summary>
    /// Plans one part row as an override on its section's own default. The wanted override is built
    /// exactly as ImportSectionPrintDefaultsAsync builds it, then compared with local overrides for
    /// the same part and instrument.
    /// </summary>
    private static async Task AddPartRowPlanItemAsync(SettingsImportPlanningContext context, ICollection<SettingsImportPlanItem> items,
        SectionPrintDefaultDto row, (SectionPrintDefaultDto Section, int PartNumber) part, Guid sectionId,
        IEnumerable<SectionPrintDefault> localDefaults, IReadOnlyDictionary<Guid, Guid> targetPaperIdByImportedId, CancellationToken cancellationToken)
    {
        SectionPrintDefault? local = FindDefault(localDefaults, sectionId, part.Section.Name);
        if (local == null || !targetPaperIdByImportedId.TryGetValue(part.Section.PaperId, out Guid sectionPaperId))
        {
            // A missing parent is reported by the section loop above.
            return;
        }

        // The section's instrument id scopes the match; overrides carrying another instrument id
        // are ignored.
        Guid? instrumentId = await SectionOwnInstrument.FindAsync(context.DbContext, sectionId, cancellationToken);
        // The indexer finds row.PaperId because the section loop skips rows whose paper has no
        // target before calling this.
        PartPrintOverride wanted = PartOverrideOf(row, part.Section, targetPaperIdByImportedId[row.PaperId], sectionPaperId);
        // Only a single matching override can count as unchanged. With two or more, ApplyAsync
        // keeps the lowest DisplayIndex and deletes the rest, so the plan shows an update.
        PartPrintOverride? only = local.PartOverrides
            .Where(o => IsPartOverride(o, part.PartNumber, instrumentId))
            .ToList() is { Count: 1 } existing ? existing[0] : null;
        bool unchanged = only != null && SameSettings(only, wanted);
        // The update text carries the part number formatted for the current culture.
        AddPlanItem(items, unchanged ? SettingsImportAction.Unchanged : SettingsImportAction.Update,
            unchanged ? "SettingsImportPlanSectionPrintDefaultUnchanged" : "SettingsImportPlanRowWillBePartOverride",
            unchanged ? [row.Name] : [row.Name, part.PartNumber.ToString(CultureInfo.CurrentCulture)]);
    }

    /// <summary>
    /// The horn section is found by Sections.HornSectionId, and the first default in it is taken.
    /// </summary>
    private static SectionPrintDefault? HornsOf(IEnumerable<SectionPrintDefault> defaults) =>
        defaults.FirstOrDefault(item => item.SectionId == Sections.HornSectionId);

    // `null` when the package carries the horns' part overrides itself: those are imported as they stand.
    private static bool? BumperHornOf(bool? bumperHorn, IEnumerable<SectionPrintDefaultDto> importedDefaults, ImportedSectionIds sectionIds) =>
        !importedDefaults.Any(item => sectionIds.Resolve(item.SectionId) == Sections.HornSectionId && item.PartOverrides != null)
            ? bumperHorn
            : null;

    // Keyed by the id of each part row; the lowest-numbered row of a section stands for the section itself.
    private static Dictionary<Guid, (SectionPrintDefaultDto Section, int PartNumber)> PartRowsOf(
        IEnumerable<SectionPrintDefaultDto> importedDefaults, ImportedSectionIds sectionIds)
    {
        // Only sections with more than one imported row, where no row carries part overrides, are
        // split into part rows. Rows of any other section are imported as plain defaults.
        var partRows = new Dictionary<Guid, (SectionPrintDefaultDto Section, int PartNumber)>();
        foreach (IGrouping<Guid, SectionPrintDefaultDto> rows in importedDefaults
                     .GroupBy(item => sectionIds.Resolve(item.SectionId))
                     .Where(group => group.Count() > 1 && group.All(item => item.PartOverrides == null)))
        {
            // Rows are sorted by the number that NumberIn finds, and a row without one sorts as 0,
            // so it becomes the section row. Example: numbers 1, 2 and 3 make the row numbered 1
            // the section row. The other two map to (that row, 2) and (that row, 3).
            List<(SectionPrintDefaultDto Row, int? PartNumber)> numbered = rows
                .Select(row => (Row: row, PartNumber: PrintDefaultsPerPartSeed.NumberIn(row.DisplayNames, row.Name)))
                .OrderBy(item => item.PartNumber.GetValueOrDefault())
                .ToList();
            // A later row without a number is left out of the map and is handled as an ordinary
            // default.
            foreach ((SectionPrintDefaultDto Row, int? PartNumber) item in numbered.Skip(1))
            {
                if (item.PartNumber is int partNumber)
                {
                    partRows[item.Row.Id] = (numbered[0].Row, partNumber);
                }
            }
        }

        return partRows;
    }

    /// <summary>
    /// Each field is null when the row equals the section row, so the override holds only what
    /// differs. Example: section row 1 copy on paper P, row 2 copies on P gives PaperId null and
    /// NumCopies 2. A null row prefix against a set section prefix becomes an empty string, so the
    /// difference is kept as a non-null value.
    /// </summary>
    private static PartPrintOverride PartOverrideOf(SectionPrintDefaultDto row, SectionPrintDefaultDto section, Guid rowPaperId,
        Guid sectionPaperId) => new()
    {
        PaperId = rowPaperId == sectionPaperId ? null : rowPaperId,
        NumCopies = row.DefaultNumCopies == section.DefaultNumCopies ? null : row.DefaultNumCopies,
        PrintType = row.DefaultPrintType == section.DefaultPrintType ? null : row.DefaultPrintType,
        PrintPartNumbers = row.DefaultPrintPartNumbers == section.DefaultPrintPartNumbers ? null : row.DefaultPrintPartNumbers,
        DeskNumberPrefix = row.DeskNumberPrefix == section.DeskNumberPrefix ? null : row.DeskNumberPrefix ?? string.Empty
    };

    /// <summary>
    /// Matches plain part overrides only: no Designation, the given part number and the same
    /// instrument id, where two nulls count as equal.
    /// </summary>
    private static bool IsPartOverride(PartPrintOverride partOverride, int partNumber, Guid? instrumentId) =>
        partOverride is { PartNumber: var number, Designation: null } && number == partNumber && partOverride.InstrumentId == instrumentId;

    /// <summary>
    /// An existing override that has CopyNumbering set never counts as the same, because applying a
    /// part row clears CopyNumbering.
    /// </summary>
    private static bool SameSettings(PartPrintOverride existing, PartPrintOverride wanted) =>
        existing.PaperId == wanted.PaperId && existing.NumCopies == wanted.NumCopies && existing.PrintType == wanted.PrintType &&
        existing.PrintPartNumbers == wanted.PrintPartNumbers && existing.DeskNumberPrefix == wanted.DeskNumberPrefix && existing.CopyNumbering == null;

    /// <summary>
    /// A group with no differences is still listed, as Unchanged with an empty change list.
    /// </summary>
    private void AddGroupPlanItem(ICollection<SettingsImportPlanItem> items, string groupNameKey, IReadOnlyList<SettingsImportFieldChange> changes)
    {
        bool hasChanges = changes.Count > 0;
        AddPlanItem(items, hasChanges ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
            hasChanges ? "SettingsImportPrintGroupWillChange" : "SettingsImportPrintGroupUnchanged",
            [groupNameKey], changes);
    }

    /// <summary>
    /// A setting missing locally, or stored under another type, always counts as a change with
    /// OldValue null. Otherwise equal values add nothing, and a difference records both values
    /// formatted.
    /// </summary>
    private static void AddStoredSettingChange<T>(ICollection<SettingsImportFieldChange> changes, IReadOnlyDictionary<string, rallezo.Domain.Entities.Setting> localSettings, string settingName, string labelKey, T importedValue, Func<T, string> formatValue, bool translateValues = false)
    {
        bool hasLocalValue = TryReadSetting(localSettings, settingName, out T? localValue);
        if (hasLocalValue && EqualityComparer<T>.Default.Equals(localValue!, importedValue))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange { LabelKey = labelKey, OldValue = hasLocalValue ? formatValue(localValue!) : null, NewValue = formatValue(importedValue), TranslateValues = translateValues });
    }

    /// <summary>
    /// Reads only settings whose Type is exactly the full name of T, such as System.Boolean for
    /// bool. Strings come back raw, and bools must pass bool.TryParse, which ignores case. Any
    /// other T, or data that doesn't parse, reads as absent.
    /// </summary>
    private static bool TryReadSetting<T>(IReadOnlyDictionary<string, rallezo.Domain.Entities.Setting> localSettings, string settingName, out T? value)
    {
        value = default;
        if (!localSettings.TryGetValue(settingName, out rallezo.Domain.Entities.Setting? setting) ||
            !string.Equals(setting.Type, typeof(T).FullName, StringComparison.Ordinal))
        {
            return false;
        }

        if (typeof(T) == typeof(string))
        {
            value = (T?)(object?)setting.Data;
            return true;
        }

        if (typeof(T) == typeof(bool) && bool.TryParse(setting.Data, out bool boolValue))
        {
            value = (T?)(object?)boolValue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Usage flags and paper type are compared for every paper. Name, size and kind are compared
    /// only for local custom papers, since ApplyPaper changes those only for custom papers.
    /// Imported sizes pass through LengthPrecision.Round before comparison.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetPaperChanges(PaperUse local, PaperUseDto imported)
    {
        var changes = new List<SettingsImportFieldChange>();
        AddChange(changes, "Single", local.Single, imported.Single, FormatBoolean, translateValues: true);
        AddChange(changes, "TwoSidedLongEdge", local.DoubleLong, imported.DoubleLong, FormatBoolean, translateValues: true);
        AddChange(changes, "TwoSidedShortEdge", local.DoubleShort, imported.DoubleShort, FormatBoolean, translateValues: true);
        AddChange(changes, "TwoUp", local.TwoUp, imported.TwoUp, FormatBoolean, translateValues: true);
        AddChange(changes, "Booklet", local.Booklet, imported.Booklet, FormatBoolean, translateValues: true);
        AddChange(changes, "PaperType", local.PaperType, imported.PaperType, value => value.ToString(), translateValues: true);
        if (local.IsCustom)
        {
            AddChange(changes, "Name", local.Name, imported.Name, value => value);
            AddChange(changes, "Width", local.WidthMm, LengthPrecision.Round(imported.WidthMillimeters), FormatMillimeters, isPreformatted: true);
            AddChange(changes, "Height", local.HeightMm, LengthPrecision.Round(imported.HeightMillimeters), FormatMillimeters, isPreformatted: true);
            AddChange(changes, "PaperKind", local.PaperKind, imported.PaperKind, value => value.ToString());
        }

        return changes;
    }

    /// <summary>
    /// A paper change is reported by name rather than id, with the old name falling back to the id
    /// text when the local paper isn't loaded.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetSectionDefaultChanges(SectionPrintDefault local, SectionPrintDefaultDto imported, Guid targetPaperId, string targetPaperName, IReadOnlyDictionary<Guid, PaperUse> localPaperById)
    {
        var changes = new List<SettingsImportFieldChange>();
        if (local.PaperId != targetPaperId)
        {
            string localPaperName = localPaperById.TryGetValue(local.PaperId, out PaperUse? paper) ? paper.Name : local.PaperId.ToString();
            changes.Add(new SettingsImportFieldChange { LabelKey = "PageSize", OldValue = localPaperName, NewValue = targetPaperName });
        }

        AddChange(changes, "Copies", local.DefaultNumCopies, imported.DefaultNumCopies, FormatInteger, isPreformatted: true);
        AddChange(changes, "PrintingType", local.DefaultPrintType, imported.DefaultPrintType, value => value.ToString(), translateValues: true);
        AddChange(changes, "AddDeskNumber", local.DefaultPrintPartNumbers, imported.DefaultPrintPartNumbers, FormatBoolean, translateValues: true);
        AddChange(changes, "DeskNumberPrefix", local.DeskNumberPrefix, imported.DeskNumberPrefix, value => value);
        // Compared only when the package carries copy numbering, because
        // ImportSectionPrintDefaultsAsync otherwise leaves the local value untouched. A local null
        // is compared as a fresh CopyNumberingSettings, and only the Style is shown.
        if (imported.CopyNumbering is { } copyNumbering)
        {
            AddChange(changes, "CopyNumbers", local.CopyNumbering ?? new CopyNumberingSettings(), copyNumbering, value => value.Style.ToString(), translateValues: true);
        }

        return changes;
    }

    /// <summary>
    /// Portable fields are always compared. A driver payload difference adds one marker change
    /// without old or new values, which PlanAsync uses to pick the driver-only description.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetConfigurationChanges(PrintConfiguration local, PrintConfigurationDto imported, bool packageContainsDriverSettings)
    {
        var changes = new List<SettingsImportFieldChange>();
        AddChange(changes, "Printer", local.MultiPrinterModePrinterName, imported.MultiPrinterModePrinterName, value => value);
        AddChange(changes, "PrintScaleMode", local.ScaleMode, imported.ScaleMode, value => value.ToString(), translateValues: true);
        AddChange(changes, "PrintAlignment", local.Alignment, imported.Alignment, value => value.ToString(), translateValues: true);
        AddChange(changes, "EnableTwoUpShrinkCompensation", local.EnableTwoUpShrinkCompensation, imported.EnableTwoUpShrinkCompensation, FormatBoolean, translateValues: true);
        AddChange(changes, "ImpositionMode", local.ImpositionMode, imported.ImpositionMode, value => value.ToString(), translateValues: true);
        AddChange(changes, "PrintableAreaCompensationMode", local.PrintableAreaCompensationMode, imported.PrintableAreaCompensationMode, value => value.ToString(), translateValues: true);
        AddChange(changes, "PrintableAreaMode", local.PrintableAreaMode, imported.PrintableAreaMode, value => value.ToString(), translateValues: true);
        if (packageContainsDriverSettings && HasPrinterDriverPayloadChanges(local, imported))
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "PrinterDriverSettings", IsPrinterDriverPayload = true });
        }

        return changes;
    }

    /// <summary>
    /// Values equal under the default comparer add nothing. A null side is recorded as null instead
    /// of being passed to formatValue.
    /// </summary>
    private static void AddChange<T>(ICollection<SettingsImportFieldChange> changes, string labelKey, T oldValue, T newValue, Func<T, string> formatValue, bool translateValues = false, bool isPreformatted = false)
    {
        if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = oldValue == null ? null : formatValue(oldValue),
            NewValue = newValue == null ? null : formatValue(newValue),
            TranslateValues = translateValues,
            IsPreformatted = isPreformatted
        });
    }

    private static string FormatBoolean(bool value) => value ? "Yes" : "No";
    private static string FormatInteger(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to three decimals in invariant culture: 210.5 gives "210.5 mm", 297 gives "297 mm" and
    /// 12.34567 gives "12.346 mm".
    /// </summary>
    private static string FormatMillimeters(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// A local payload counts only when complete. Windows needs a non-empty DevModeArray, a printer
    /// name and a driver version. macOS needs non-empty archived print info and a printer name. An
    /// absent imported payload is a change only if the local one exists. Example: a package with
    /// Windows settings against a local Mac-only payload makes windowsChanged true.
    /// </summary>
    private static bool HasPrinterDriverPayloadChanges(PrintConfiguration local, PrintConfigurationDto imported)
    {
        bool hasLocalWindowsDriver = local.DevModeArray is { Length: > 0 } && !string.IsNullOrWhiteSpace(local.SinglePrinterModePrinterName) && !string.IsNullOrWhiteSpace(local.SinglePrinterModeDriverVersion);
        bool hasLocalMacDriver = local.MacArchivedPrintInfo is { Length: > 0 } && !string.IsNullOrWhiteSpace(local.SinglePrinterModePrinterName);
        // The comparison reaches the null-forgiving array read only when hasLocalWindowsDriver is
        // true, so DevModeArray is non-null there; the Mac check below works the same way.
        bool windowsChanged = imported.WindowsDriverSettings is { } windows
            ? !hasLocalWindowsDriver ||
              !string.Equals(local.SinglePrinterModePrinterName, windows.PrinterName, StringComparison.Ordinal) ||
              !string.Equals(local.SinglePrinterModeDriverVersion, windows.DriverVersion, StringComparison.Ordinal) ||
              !local.DevModeArray!.AsSpan().SequenceEqual(windows.DevModeArray)
            : hasLocalWindowsDriver;
        bool macChanged = imported.MacDriverSettings is { } mac
            ? !hasLocalMacDriver ||
              !string.Equals(local.SinglePrinterModePrinterName, mac.PrinterName, StringComparison.Ordinal) ||
              !local.MacArchivedPrintInfo!.AsSpan().SequenceEqual(mac.ArchivedPrintInfo)
            : hasLocalMacDriver;
        return windowsChanged || macChanged;
    }

    /// <summary>
    /// Shorthand for an item with no field changes, whose params array becomes the description
    /// parameters.
    /// </summary>
    private static void AddPlanItem(ICollection<SettingsImportPlanItem> items, SettingsImportAction action, string descriptionKey, params string[] descriptionParameters)
    {
        AddPlanItem(items, action, descriptionKey, descriptionParameters, Array.Empty<SettingsImportFieldChange>());
    }

    /// <summary>
    /// Every item from this handler is tagged with the Printing domain, whichever helper built it.
    /// </summary>
    private static void AddPlanItem(ICollection<SettingsImportPlanItem> items, SettingsImportAction action, string descriptionKey, IReadOnlyList<string> descriptionParameters, IReadOnlyList<SettingsImportFieldChange> fieldChanges)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = SettingsPackageContentType.Printing,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = descriptionParameters,
            FieldChanges = fieldChanges
        });
    }

    /// <summary>
    /// A custom paper ends up with the imported name, since ApplyPaper renames custom papers. A
    /// built-in keeps its local name, which ApplyPaper never changes, with the imported name as
    /// fallback.
    /// </summary>
    private static string GetTargetPaperName(Guid importedPaperId, IReadOnlyDictionary<Guid, PaperUseDto> importedPaperById, Guid targetPaperId, IReadOnlyDictionary<Guid, PaperUse> localPaperById)
    {
        PaperUseDto importedPaper = importedPaperById[importedPaperId];
        if (importedPaper.IsCustom)
        {
            return importedPaper.Name;
        }

        return localPaperById.TryGetValue(targetPaperId, out PaperUse? localPaper) ? localPaper.Name : importedPaper.Name;
    }

    /// <summary>
    /// Warns for each print type enabled on an imported paper that has no configuration in the
    /// package or on the local target paper. Example: a paper with Single and Booklet enabled, a
    /// package configuration only for Simple and no local Booklet one gives one Booklet warning.
    /// </summary>
    private static void AddMissingEnabledConfigurationWarnings(PrintingSettingsDto imported, IReadOnlyList<PrintConfiguration> localConfigurations, IReadOnlyDictionary<Guid, Guid> targetPaperIdByImportedId, ICollection<SettingsImportIssue> warnings)
    {
        // Package configurations are keyed by imported paper id, local ones by target paper id,
        // matching how each is looked up below.
        var explicitlyImported = imported.Configurations
            .Select(configuration => (configuration.PaperId, configuration.PrintType))
            .ToHashSet();
        var localKeys = localConfigurations
            .Select(configuration => (configuration.PaperId, configuration.PrintType))
            .ToHashSet();

        foreach (PaperUseDto paper in imported.Papers)
        {
            foreach (PrintType printType in GetEnabledPrintTypes(paper))
            {
                if (explicitlyImported.Contains((paper.Id, printType)) ||
                    (targetPaperIdByImportedId.TryGetValue(paper.Id, out Guid targetPaperId) && localKeys.Contains((targetPaperId, printType))))
                {
                    continue;
                }

                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    Category = SettingsImportIssueCategory.PrinterCompatibility,
                    MessageKey = "SettingsImportEnabledPrintConfigurationMissing",
                    MessageParameters = [paper.Name, printType.ToString()]
                });
            }
        }
    }

    /// <summary>
    /// Yields print types in a fixed order from the paper's flags. Accordion is never
    /// yielded, so it never gets a missing-configuration warning.
    /// </summary>
    private static IEnumerable<PrintType> GetEnabledPrintTypes(PaperUseDto paper)
    {
        if (paper.Single) yield return PrintType.SingleSided;
        if (paper.DoubleLong) yield return PrintType.DoubleSidedLongEdge;
        if (paper.DoubleShort) yield return PrintType.DoubleSidedShortEdge;
        if (paper.Booklet) yield return PrintType.Booklet;
        if (paper.TwoUp) yield return PrintType.TwoUp;
    }

    /// <summary>
    /// Passes only configurations in use to the analyzer and turns the listed problem statuses into
    /// warnings; any other status adds nothing.
    /// </summary>
    private static async Task AddPrinterCompatibilityWarningsAsync(PrintingSettingsDto imported, IImportedPrintConfigurationCompatibilityAnalyzer analyzer, ICollection<SettingsImportIssue> warnings, CancellationToken cancellationToken)
    {
        var paperById = imported.Papers.ToDictionary(paper => paper.Id);
        PrintConfigurationDto[] activeConfigurations = imported.Configurations
            .Where(configuration => IsPrintConfigurationInUse(configuration, paperById))
            .ToArray();
        // With no active configuration the analyzer is not called at all.
        if (activeConfigurations.Length == 0)
        {
            return;
        }

        IReadOnlyList<ImportedPrintConfigurationAssessment> assessments = await analyzer.AssessAsync(activeConfigurations, cancellationToken);
        foreach (ImportedPrintConfigurationAssessment assessment in assessments)
        {
            if (assessment.Status is not (ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing or
                                           ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly or
                                           ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled or
                                           ImportedPrintConfigurationCompatibilityStatus.DriverVersionMismatch or
                                           ImportedPrintConfigurationCompatibilityStatus.PayloadInvalid))
            {
                continue;
            }

            string paperName = paperById.TryGetValue(assessment.ImportedPaperId, out PaperUseDto? paper) ? paper.Name : assessment.ImportedPaperId.ToString();
            // An unknown printer name becomes an empty string, so every message gets three
            // parameters.
            string printerName = assessment.PrinterName ?? string.Empty;
            // Platform-specific statuses pick a message for the assessment's target platform; any
            // case not named here falls through to the invalid-payload message.
            string messageKey = assessment.Status switch
            {
                ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing when assessment.TargetPlatform == PrintConfigurationPlatform.Windows => "SettingsImportWindowsPrinterSettingsMissing",
                ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing when assessment.TargetPlatform == PrintConfigurationPlatform.MacOS => "SettingsImportMacPrinterSettingsMissing",
                ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly when assessment.TargetPlatform == PrintConfigurationPlatform.Windows => "SettingsImportMacPrintSettingsOnWindows",
                ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly when assessment.TargetPlatform == PrintConfigurationPlatform.MacOS => "SettingsImportWindowsPrintSettingsOnMac",
                ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled => "SettingsImportPrinterNotInstalled",
                ImportedPrintConfigurationCompatibilityStatus.DriverVersionMismatch => "SettingsImportWindowsDriverVersionMismatch",
                _ => "SettingsImportPrinterPayloadInvalid"
            };
            warnings.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Warning,
                Category = SettingsImportIssueCategory.PrinterCompatibility,
                MessageKey = messageKey,
                MessageParameters = [paperName, assessment.PrintType.ToString(), printerName]
            });
        }
    }

    /// <summary>
    /// A configuration is in use when its paper is in the package and the flag for its print type
    /// is set. Accordion follows the TwoUp flag, and unknown print types are never in use.
    /// </summary>
    private static bool IsPrintConfigurationInUse(PrintConfigurationDto configuration, IReadOnlyDictionary<Guid, PaperUseDto> paperById)
    {
        if (!paperById.TryGetValue(configuration.PaperId, out PaperUseDto? paper))
        {
            return false;
        }

        return configuration.PrintType switch
        {
            PrintType.SingleSided => paper.Single,
            PrintType.DoubleSidedLongEdge => paper.DoubleLong,
            PrintType.DoubleSidedShortEdge => paper.DoubleShort,
            PrintType.Booklet => paper.Booklet,
            PrintType.TwoUp => paper.TwoUp,
            PrintType.Accordion => paper.TwoUp,
            _ => false
        };
    }

    /// <summary>
    /// Writes every behaviour value under the names AddBehaviourPlanItems reads, whether or not it
    /// differs from the stored one.
    /// </summary>
    private static async Task ImportPrintingBehaviourAsync(SettingsImportContext context, PrintingBehaviourSettingsDto imported, CancellationToken cancellationToken)
    {
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SinglePrinterMode", imported.SinglePrinterMode, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SinglePrinterModePrinterName", imported.SinglePrinterModePrinterName, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SingleFirstPageAccordion", imported.SingleFirstPageAccordion, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PreferMetadata", imported.PreferMetadata, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SaveToMetadataOnPrint", imported.SaveToMetadataOnPrint, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PrintFilesInReverseOrder", imported.PrintFilesInReverseOrder, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PrintCopiesInReverseOrder", imported.PrintCopiesInReverseOrder, cancellationToken);
    }

    /// <summary>
    /// Applies section defaults in three ordered passes over tracked defaults with their overrides:
    /// plain defaults, then part rows as overrides, then the bumper horn. The horn pass runs last
    /// so it sees the horn section's overrides as the earlier passes left them.
    /// </summary>
    private static async Task ImportSectionPrintDefaultsAsync(SettingsImportContext context, IEnumerable<SectionPrintDefaultDto> importedDefaults, IReadOnlyDictionary<Guid, PaperUse> paperMap, bool? bumperHorn, CancellationToken cancellationToken)
    {
        List<SectionPrintDefault> localDefaults = await context.DbContext.SectionPrintDefaults
            .Include(item => item.PartOverrides)
            .ToListAsync(cancellationToken);
        // Computed as in PlanAsync, so this pass skips and splits exactly the rows the plan did.
        ImportedSectionIds sectionIds = await ImportedSectionIds.ForAsync(context.DbContext, context.Package, cancellationToken);
        // Local instrument ids, used by ImportPartOverrides to drop overrides for instruments that
        // are not stored here.
        HashSet<Guid> instrumentIds = (await context.DbContext.Instruments.Select(instrument => instrument.Id).ToListAsync(cancellationToken)).ToHashSet();
        HashSet<Guid> addedSectionIds = await SectionsTheLibraryAddsAsync(context.DbContext, context.Package, sectionIds, cancellationToken);
        Dictionary<Guid, (SectionPrintDefaultDto Section, int PartNumber)> partRows = PartRowsOf(importedDefaults, sectionIds);
        foreach (SectionPrintDefaultDto importedDefault in importedDefaults)
        {
            // Every row's paper is checked before any row is skipped, so the paperMap indexers in
            // the part-row pass always find their paper.
            if (!paperMap.TryGetValue(importedDefault.PaperId, out PaperUse? targetPaper))
            {
                throw new InvalidDataException("The section print default '" + importedDefault.Name + "' references an unresolved paper.");
            }

            Guid sectionId = sectionIds.Resolve(importedDefault.SectionId);
            // Rows of sections the library adds are not written by this handler, and part rows are
            // handled in the next loop.
            if (addedSectionIds.Contains(sectionId) || partRows.ContainsKey(importedDefault.Id))
            {
                continue;
            }

            SectionPrintDefault? local = FindDefault(localDefaults, sectionId, importedDefault.Name);
            if (local == null)
            {
                // Throws where the plan reported SettingsImportCouldNotResolveSectionPrintDefault,
                // after earlier rows may already have been changed in the context.
                throw new InvalidDataException("The fixed section print default '" + importedDefault.Name + "' could not be resolved.");
            }

            // A null list leaves local overrides alone, while a non-null list, even an empty one,
            // replaces all of them.
            IReadOnlyList<PartPrintOverrideDto>? importedOverrides = importedDefault.PartOverrides;
            if (importedOverrides != null)
            {
                ImportPartOverrides(context, local, importedOverrides, paperMap, instrumentIds);
            }
            local.PaperId = targetPaper.Id;
            local.DefaultNumCopies = importedDefault.DefaultNumCopies;
            local.DefaultPrintType = importedDefault.DefaultPrintType;
            local.DefaultPrintPartNumbers = importedDefault.DefaultPrintPartNumbers;
            local.DeskNumberPrefix = importedDefault.DeskNumberPrefix;
            if (importedDefault.CopyNumbering is { } wanted)
            {
                // Copy numbering equal to a fresh CopyNumberingSettings is stored as null; when
                // the package has none, the local value stays.
                local.CopyNumbering = wanted == new CopyNumberingSettings() ? null : wanted;
            }
        }

        // Second pass: each part row creates or updates one override on its section's own default,
        // which is found by the section row's name.
        foreach (SectionPrintDefaultDto row in importedDefaults)
        {
            Guid sectionId = sectionIds.Resolve(row.SectionId);
            if (!partRows.TryGetValue(row.Id, out (SectionPrintDefaultDto Section, int PartNumber) part) || addedSectionIds.Contains(sectionId))
            {
                continue;
            }

            SectionPrintDefault? local = FindDefault(localDefaults, sectionId, part.Section.Name);
            if (local == null)
            {
                // Without a parent default the row is dropped without error, as planning does.
                continue;
            }

            Guid? instrumentId = await SectionOwnInstrument.FindAsync(context.DbContext, sectionId, cancellationToken);
            // Built exactly as in AddPartRowPlanItemAsync, comparing the local paper ids of the
            // row and of the section row.
            PartPrintOverride wanted = PartOverrideOf(row, part.Section, paperMap[row.PaperId].Id, paperMap[part.Section.PaperId].Id);
            List<PartPrintOverride> matching = local.PartOverrides
                .Where(o => IsPartOverride(o, part.PartNumber, instrumentId))
                .OrderBy(o => o.DisplayIndex)
                .ToList();
            PartPrintOverride? existing = matching.FirstOrDefault();
            if (existing == null)
            {
                wanted.Id = Guid.NewGuid();
                wanted.SectionPrintDefaultId = local.Id;
                // Appended after the highest index, so indices 0 and 3 give 4; an empty list
                // starts at 0.
                wanted.DisplayIndex = local.PartOverrides.Count == 0 ? 0 : local.PartOverrides.Max(o => o.DisplayIndex) + 1;
                wanted.PartNumber = part.PartNumber;
                wanted.InstrumentId = instrumentId;
                context.DbContext.PartPrintOverrides.Add(wanted);
                // Also added to the navigation, so a later part row or the horn pass sees it
                // without a reload.
                local.PartOverrides.Add(wanted);
                continue;
            }

            // Matches beyond the lowest DisplayIndex are deleted, leaving one override per part
            // and instrument.
            foreach (PartPrintOverride surplus in matching.Skip(1))
            {
                context.DbContext.PartPrintOverrides.Remove(surplus);
                local.PartOverrides.Remove(surplus);
            }
            existing!.PaperId = wanted.PaperId;
            existing.NumCopies = wanted.NumCopies;
            existing.PrintType = wanted.PrintType;
            existing.PrintPartNumbers = wanted.PrintPartNumbers;
            existing.DeskNumberPrefix = wanted.DeskNumberPrefix;
            // Cleared so the result satisfies SameSettings the next time the import is planned.
            existing.CopyNumbering = null;
        }

        await ImportBumperHornAsync(context, BumperHornOf(bumperHorn, importedDefaults, sectionIds), localDefaults, cancellationToken);
    }

    /// <summary>
    /// Does nothing when the bumper preference resolves to null or there is no horn default. When
    /// off, every horn 1 override is removed. When on, BumperHorn.NewAsync adds one only if none
    /// exists yet.
    /// </summary>
    private static async Task ImportBumperHornAsync(SettingsImportContext context, bool? bumperHorn, IEnumerable<SectionPrintDefault> localDefaults, CancellationToken cancellationToken)
    {
        if (bumperHorn is not { } on || HornsOf(localDefaults) is not { } horns)
        {
            return;
        }

        // Copied to a list first, because the loop below removes from horns.PartOverrides.
        List<PartPrintOverride> horn1 = horns.PartOverrides.Where(BumperHorn.IsHorn1).ToList();
        if (!on)
        {
            foreach (PartPrintOverride partOverride in horn1)
            {
                context.DbContext.PartPrintOverrides.Remove(partOverride);
                horns.PartOverrides.Remove(partOverride);
            }

            return;
        }

        if (horn1.Count > 0)
        {
            return;
        }

        PartPrintOverride added = await BumperHorn.NewAsync(context.DbContext, horns, cancellationToken);
        context.DbContext.PartPrintOverrides.Add(added);
        horns.PartOverrides.Add(added);
    }

    /// <summary>
    /// Returns the resolved ids of the library's sections that are absent from the local Sections
    /// table. With no library or no sections, the set comes back empty without a query.
    /// </summary>
    private static async Task<HashSet<Guid>> SectionsTheLibraryAddsAsync(ApplicationDbContext dbContext, SettingsPackage package, ImportedSectionIds sectionIds, CancellationToken cancellationToken)
    {
        HashSet<Guid> packageSectionIds = package.Contents.InstrumentLibrary?.Sections
            .Select(section => sectionIds.Resolve(section.Id))
            .ToHashSet() ?? new HashSet<Guid>();
        if (packageSectionIds.Count == 0)
        {
            return packageSectionIds;
        }

        List<Guid> existingSectionIds = await dbContext.Sections
            .Where(section => packageSectionIds.Contains(section.Id))
            .Select(section => section.Id)
            .ToListAsync(cancellationToken);
        // Example: library sections A, B and C, with A and C stored locally, leave {B}.
        packageSectionIds.ExceptWith(existingSectionIds);
        return packageSectionIds;
    }

    /// <summary>
    /// A name match wins. Otherwise a section with exactly one default yields that default, and
    /// zero or several yield null. Example: defaults X and Y with name Z gives null.
    /// </summary>
    private static SectionPrintDefault? FindDefault(IEnumerable<SectionPrintDefault> defaults, Guid sectionId, string name)
    {
        List<SectionPrintDefault> inSection = defaults.Where(item => item.SectionId == sectionId).ToList();
        return inSection.FirstOrDefault(item => item.Name == name) ?? (inSection.Count == 1 ? inSection[0] : null);
    }

    /// <summary>
    /// Replaces every existing override of the default with the package's list, in DisplayIndex
    /// order and keeping each DisplayIndex as imported.
    /// </summary>
    private static void ImportPartOverrides(SettingsImportContext context, SectionPrintDefault local, IReadOnlyList<PartPrintOverrideDto> imported, IReadOnlyDictionary<Guid, PaperUse> paperMap, IReadOnlySet<Guid> instrumentIds)
    {
        // ToList copies the collection first because the loop removes from it.
        foreach (PartPrintOverride existing in local.PartOverrides.ToList())
        {
            context.DbContext.PartPrintOverrides.Remove(existing);
            local.PartOverrides.Remove(existing);
        }

        foreach (PartPrintOverrideDto importedOverride in imported.OrderBy(o => o.DisplayIndex))
        {
            // Overrides for an instrument missing from the local Instruments table are dropped;
            // overrides without an instrument are always kept.
            if (importedOverride.InstrumentId is { } instrumentId && !instrumentIds.Contains(instrumentId))
            {
                continue;
            }

            // A paper id missing from paperMap leaves PaperId null on the new override, rather
            // than failing.
            var partOverride = new PartPrintOverride
            {
                Id = Guid.NewGuid(),
                SectionPrintDefaultId = local.Id,
                DisplayIndex = importedOverride.DisplayIndex,
                PartNumber = importedOverride.PartNumber,
                Designation = importedOverride.Designation,
                InstrumentId = importedOverride.InstrumentId,
                PaperId = importedOverride.PaperId is { } paperId && paperMap.TryGetValue(paperId, out PaperUse? paper) ? paper.Id : null,
                NumCopies = importedOverride.NumCopies,
                PrintType = importedOverride.PrintType,
                PrintPartNumbers = importedOverride.PrintPartNumbers,
                DeskNumberPrefix = importedOverride.DeskNumberPrefix,
                CopyNumbering = importedOverride.CopyNumbering
            };
            context.DbContext.PartPrintOverrides.Add(partOverride);
            local.PartOverrides.Add(partOverride);
        }
    }

    /// <summary>
    /// Creates or updates one configuration for each paper and print type in the package; local
    /// configurations absent from it are left alone.
    /// </summary>
    private static async Task ImportPrintConfigurationsAsync(SettingsImportContext context, IEnumerable<PrintConfigurationDto> importedConfigurations, IReadOnlyDictionary<Guid, PaperUse> paperMap, CancellationToken cancellationToken)
    {
        List<PrintConfiguration> localConfigurations = await context.DbContext.PrintConfigurations.ToListAsync(cancellationToken);
        foreach (PrintConfigurationDto imported in importedConfigurations)
        {
            if (!paperMap.TryGetValue(imported.PaperId, out PaperUse? targetPaper))
            {
                throw new InvalidDataException($"The imported print configuration for '{imported.PrintType}' references an unresolved paper.");
            }

            // Same key as planning, target paper id plus print type, and SingleOrDefault throws on
            // duplicates here too.
            PrintConfiguration? local = localConfigurations.SingleOrDefault(configuration => configuration.PaperId == targetPaper.Id && configuration.PrintType == imported.PrintType);
            if (local == null)
            {
                local = new PrintConfiguration { Id = Guid.NewGuid(), PaperId = targetPaper.Id, PrintType = imported.PrintType };
                context.DbContext.PrintConfigurations.Add(local);
                // Kept in the list, so a second imported configuration with the same key updates
                // this one instead of adding another.
                localConfigurations.Add(local);
            }

            // Portable fields are always overwritten, even when their values are unchanged.
            local.ScaleMode = imported.ScaleMode;
            local.Alignment = imported.Alignment;
            local.EnableTwoUpShrinkCompensation = imported.EnableTwoUpShrinkCompensation;
            local.ImpositionMode = imported.ImpositionMode;
            local.PrintableAreaCompensationMode = imported.PrintableAreaCompensationMode;
            local.PrintableAreaMode = imported.PrintableAreaMode;
            local.MultiPrinterModePrinterName = imported.MultiPrinterModePrinterName;
            // Driver fields change only when the options select driver settings, the manifest says
            // they were exported and the payload differs.
            if (context.Options.ImportPrinterDriverSettings && context.Package.Manifest.ContainsPrinterDriverSettings && HasPrinterDriverPayloadChanges(local, imported))
            {
                // The Windows printer name wins when both payloads exist, and the driver version
                // comes only from Windows. A payload the package lacks is set to null.
                local.SinglePrinterModePrinterName = imported.WindowsDriverSettings?.PrinterName ?? imported.MacDriverSettings?.PrinterName;
                local.SinglePrinterModeDriverVersion = imported.WindowsDriverSettings?.DriverVersion;
                local.DevModeArray = imported.WindowsDriverSettings?.DevModeArray?.ToArray();
                local.MacArchivedPrintInfo = imported.MacDriverSettings?.ArchivedPrintInfo?.ToArray();
            }
        }
    }

    /// <summary>
    /// Tries four checks in order: same built-in key, then same id. A built-in paper then matches a
    /// local built-in of the same kind and size; a custom paper matches a local custom one with the
    /// same normalized name and size. Example: custom "My Paper" 210 x 297 matches local custom "MY
    /// PAPER" 210.005 x 297.
    /// </summary>
    private static PaperUse? ResolvePaper(IEnumerable<PaperUse> localPapers, PaperUseDto imported)
    {
        // A built-in key without a local match falls through to the remaining checks.
        if (!string.IsNullOrWhiteSpace(imported.BuiltInKey))
        {
            PaperUse? builtInByKey = localPapers.FirstOrDefault(paper => string.Equals(paper.BuiltInKey, imported.BuiltInKey, StringComparison.Ordinal));
            if (builtInByKey != null)
            {
                return builtInByKey;
            }
        }

        PaperUse? exactId = localPapers.FirstOrDefault(paper => paper.Id == imported.Id);
        if (exactId != null)
        {
            return exactId;
        }

        if (!imported.IsCustom)
        {
            return localPapers.FirstOrDefault(paper => !paper.IsCustom && paper.PaperKind == imported.PaperKind && DimensionsMatch(paper.WidthMm, paper.HeightMm, imported.WidthMillimeters, imported.HeightMillimeters));
        }

        return localPapers.FirstOrDefault(paper => paper.IsCustom && string.Equals(NormalizeName(paper.Name), NormalizeName(imported.Name), StringComparison.Ordinal) && DimensionsMatch(paper.WidthMm, paper.HeightMm, imported.WidthMillimeters, imported.HeightMillimeters));
    }

    /// <summary>
    /// Built-in papers take only the usage flags and paper type; their name, size and kind stay as
    /// stored locally.
    /// </summary>
    private static void ApplyPaper(PaperUse local, PaperUseDto imported)
    {
        local.Single = imported.Single;
        local.DoubleLong = imported.DoubleLong;
        local.DoubleShort = imported.DoubleShort;
        local.TwoUp = imported.TwoUp;
        local.Booklet = imported.Booklet;
        local.PaperType = imported.PaperType;
        if (!local.IsCustom)
        {
            return;
        }

        // A custom paper never keeps a built-in key, so it can't later match by key.
        local.BuiltInKey = null;
        local.Name = imported.Name;
        local.WidthMm = LengthPrecision.Round(imported.WidthMillimeters);
        local.HeightMm = LengthPrecision.Round(imported.HeightMillimeters);
        local.PaperKind = imported.PaperKind;
    }

    /// <summary>
    /// Sizes match within 0.01 mm on each side: 210 and 210.005 match, 210 and 210.02 don't.
    /// </summary>
    private static bool DimensionsMatch(double widthA, double heightA, double widthB, double heightB) =>
        Math.Abs(widthA - widthB) <= 0.01 && Math.Abs(heightA - heightB) <= 0.01;

    /// <summary>
    /// Trims, upper-cases in the invariant culture and drops every whitespace character, so " A4
    /// custom " becomes "A4CUSTOM".
    /// </summary>
    private static string NormalizeName(string value) =>
        string.Join(string.Empty, value.Trim().ToUpperInvariant().Where(character => !char.IsWhiteSpace(character)));
}
