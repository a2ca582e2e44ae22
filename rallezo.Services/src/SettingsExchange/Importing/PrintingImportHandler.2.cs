/*
 * Builds a preview of, and then applies, the printing part of a settings package. The package's
 * printing part covers eight stored behaviour settings, paper definitions, fixed per-section print
 * defaults and per-paper, per-print-type configurations. PlanAsync reads untracked local rows and
 * returns plan items, errors and warnings without modifying anything. ApplyAsync loads tracked
 * rows and overwrites or adds entities on the same DbContext. Both match each package paper to a
 * local one through ResolvePaper, in package order. They then translate every section default's
 * and configuration's PaperId through that imported-id-to-local mapping, so papers must be
 * resolved before defaults and configurations. Where planning records an error, applying throws
 * InvalidDataException instead.
 */
using System.Globalization;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class PrintingImportHandler : ISettingsImportHandler
{
    /// <summary>
    /// Ties this handler, and every plan item and issue it produces, to the Printing part of the
    /// package, which is the only part PlanAsync and ApplyAsync read.
    /// </summary>
    public SettingsPackageContentType Domain => SettingsPackageContentType.Printing;
    public int Order => 600;

    /// <summary>
    /// Compares the package's printing part with the current database and describes what ApplyAsync
    /// would do, without writing. Papers are planned first because they fill
    /// targetPaperIdByImportedId. Section defaults and configurations then look up their paper
    /// there, and the mapped ids are also used to decide which local rows are reported as retained.
    /// </summary>
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.Printing;

        // A package without a printing part yields an empty plan and skips every database read.
        if (imported is null)
            return new SettingsImportDomainPlan { Domain = Domain, Items = [] };

        // AsNoTracking keeps the planning reads out of the change tracker, so the later ApplyAsync
        // on the same context is unaffected by them. ToDictionaryAsync throws if two settings
        // share a Name.
        var localSettings = await context.DbContext.Settings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.Name, cancellationToken);

        var localPapers = await context.DbContext.Papers
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var localDefaults = await context.DbContext.SectionPrintDefaults
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var localConfigurations = await context.DbContext.PrintConfigurations
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var items = new List<SettingsImportPlanItem>();
        var warnings = new List<SettingsImportIssue>();
        var errors = new List<SettingsImportIssue>();

        // Adds exactly four group items (printer, order, metadata, defaults), each Update or
        // SkipUnchanged.
        AddBehaviourPlanItems(items, localSettings, imported.Behaviour);

        // ToDictionary throws on duplicate paper ids in the package, so such a package fails
        // planning outright.
        var importedPaperById = imported.Papers.ToDictionary(paper => paper.Id);
        var localPaperById = localPapers.ToDictionary(paper => paper.Id);
        var targetPaperIdByImportedId = new Dictionary<Guid, Guid>();
        var matchedLocalPaperIds = new HashSet<Guid>();
        var plannedPapers = new List<PaperUse>();

        foreach (var importedPaper in imported.Papers)
        {
            // Planned papers are searched along with local ones, mirroring ApplyAsync, where newly
            // added papers join localPapers. A second imported custom paper with the same
            // normalized name and dimensions therefore resolves to the first one's planned row
            // instead of planning a duplicate.
            var localPaper = ResolvePaper(localPapers.Concat(plannedPapers), importedPaper);

            if (localPaper is null)
            {
                // Only custom papers may be created. A built-in paper that matches nothing locally
                // is an error, and it gets no mapping, so defaults and configurations that point
                // at it fail below.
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

                // A new custom paper keeps its imported id, which is the same id ApplyAsync gives
                // the entity it creates.
                targetPaperIdByImportedId[importedPaper.Id] = importedPaper.Id;
                var plannedPaper = new PaperUse { Id = importedPaper.Id, BuiltInKey = null, IsCustom = true };
                // The planned copy receives the imported values so that later imported papers
                // resolved against it are compared with what will exist.
                ApplyPaper(plannedPaper, importedPaper);
                plannedPapers.Add(plannedPaper);
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanPaperWillBeAdded", importedPaper.Name);
                continue;
            }

            // Records the local id that the imported id maps to. This may differ from the imported
            // id when the match was by built-in key, kind and size, or name and size.
            targetPaperIdByImportedId[importedPaper.Id] = localPaper.Id;
            matchedLocalPaperIds.Add(localPaper.Id);

            // No changes gives SkipUnchanged. One or more gives Update, and the field changes are
            // carried on the item.
            var changes = GetPaperChanges(localPaper, importedPaper);
            AddPlanItem(
                items,
                changes.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.SkipUnchanged,
                changes.Count > 0 ? "SettingsImportPlanPaperWillChange" : "SettingsImportPlanPaperUnchanged",
                [importedPaper.Name],
                changes);
        }

        // Unmatched local custom papers are only reported as retained, because nothing in
        // ApplyAsync removes papers. Unmatched built-in papers are not listed at all.
        foreach (var localPaper in localPapers.Where(paper => paper.IsCustom && !matchedLocalPaperIds.Contains(paper.Id)))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanLocalCustomPaperRetained", localPaper.Name);
        }

        // Key of every package default that had a mapped paper. It is used to list local defaults
        // that the package does not cover.
        var importedDefaultKeys = new HashSet<(Guid SectionId, string Name)>();

        foreach (var importedDefault in imported.SectionDefaults)
        {
            // The paper is unmapped when the package paper was an unresolved built-in one, or when
            // PaperId names no paper in the package.
            if (!targetPaperIdByImportedId.TryGetValue(importedDefault.PaperId, out var targetPaperId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportSectionDefaultMissingPaper",
                    MessageParameters = [importedDefault.Name]
                });
                continue;
            }

            importedDefaultKeys.Add((importedDefault.SectionId, importedDefault.Name));

            // Section defaults are matched by SectionId plus Name and are never created.
            // SingleOrDefault throws InvalidOperationException if two local rows share that key.
            var localDefault = localDefaults.SingleOrDefault(item => item.SectionId == importedDefault.SectionId && item.Name == importedDefault.Name);
            if (localDefault is null)
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportCouldNotResolveSectionPrintDefault",
                    MessageParameters = [importedDefault.Name]
                });
                continue;
            }

            // The new paper's display name comes before the change list, so a PageSize change
            // shows a readable name on both sides.
            var targetPaperName = GetTargetPaperName(importedDefault.PaperId, importedPaperById, targetPaperId, localPaperById);
            var changes = GetSectionDefaultChanges(localDefault, importedDefault, targetPaperId, targetPaperName, localPaperById);
            AddPlanItem(
                items,
                changes.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.SkipUnchanged,
                changes.Count > 0 ? "SettingsImportPlanSectionPrintDefaultWillChange" : "SettingsImportPlanSectionPrintDefaultUnchanged",
                [importedDefault.Name],
                changes);
        }

        // Local defaults whose key was not seen above are left untouched and listed as retained.
        // That includes ones whose package entry failed on a missing paper, because those keys
        // were never added.
        foreach (var localDefault in localDefaults.Where(item => !importedDefaultKeys.Contains((item.SectionId, item.Name))))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanSectionPrintDefaultRetained", localDefault.Name);
        }

        // Stored with the mapped local paper id, not the imported one, so it can be compared
        // directly against local rows in the retention loop below.
        var importedConfigurationKeys = new HashSet<(Guid PaperId, PrintType PrintType)>();

        foreach (var importedConfiguration in imported.Configurations)
        {
            if (!targetPaperIdByImportedId.TryGetValue(importedConfiguration.PaperId, out var targetPaperId))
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
            // Cannot miss, because targetPaperIdByImportedId only holds ids taken from
            // imported.Papers.
            var paperName = importedPaperById[importedConfiguration.PaperId].Name;
            // A configuration is identified by mapped paper id plus print type. SingleOrDefault
            // throws if two local rows share that pair.
            var localConfiguration = localConfigurations.SingleOrDefault(configuration =>
                configuration.PaperId == targetPaperId &&
                configuration.PrintType == importedConfiguration.PrintType);

            // No local row for that pair means ApplyAsync will create one with a fresh id.
            if (localConfiguration is null)
            {
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanPrintConfigurationWillBeAdded", paperName, importedConfiguration.PrintType.ToString());
                continue;
            }

            // Driver payload differences are only considered when the manifest says the package
            // carries driver settings. Whether they are applied depends on an option that only
            // ApplyAsync sees.
            var changes = GetConfigurationChanges(localConfiguration, importedConfiguration, context.Package.Manifest.ContainsPrinterDriverSettings);
            // When every difference is the driver payload, the item is worded as a change that
            // happens only if driver settings are selected. For example, differing DevModeArray
            // bytes alone give "DriverWillChangeIfSelected".
            var hasPortableChanges = changes.Any(change => !change.IsPrinterDriverPayload);
            var descriptionKey = changes.Count == 0
                ? "SettingsImportPlanPrintConfigurationUnchanged"
                : hasPortableChanges
                    ? "SettingsImportPlanPrintConfigurationWillChange"
                    : "SettingsImportPlanPrintConfigurationDriverWillChangeIfSelected";

            AddPlanItem(
                items,
                changes.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.SkipUnchanged,
                descriptionKey,
                [paperName, importedConfiguration.PrintType.ToString()],
                changes);
        }

        // Local configurations not targeted by the package are kept as they are. ApplyAsync only
        // adds or updates configurations.
        foreach (var localConfiguration in localConfigurations)
        {
            var key = (localConfiguration.PaperId, localConfiguration.PrintType);
            if (importedConfigurationKeys.Contains(key))
                continue;

            // A configuration whose paper row no longer exists is shown by its paper id string.
            var paperName = localPaperById.TryGetValue(localConfiguration.PaperId, out var paper)
                ? paper.Name
                : localConfiguration.PaperId.ToString();

            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanPrintConfigurationRetained", paperName, localConfiguration.PrintType.ToString());
        }

        // The warnings are computed from the package as a whole, after the items, and do not
        // affect the items or errors.
        AddMissingEnabledConfigurationWarnings(imported, localConfigurations, targetPaperIdByImportedId, warnings);
        await AddPrinterCompatibilityWarningsAsync(imported, context.PrintConfigurationCompatibilityAnalyzer, warnings, cancellationToken);

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <summary>
    /// Groups the eight stored behaviour settings into four display groups. Each boolean is shown
    /// as a translatable "Yes"/"No". The printer name is shown untranslated, exactly as stored.
    /// </summary>
    private void AddBehaviourPlanItems(ICollection<SettingsImportPlanItem> items, IReadOnlyDictionary<string, Setting> localSettings, PrintingBehaviourSettingsDto imported)
    {
        var printerChanges = new List<SettingsImportFieldChange>();
        AddStoredSettingChange(printerChanges, localSettings, "PrintSettings.SinglePrinterModePrinterName", "DefaultPrinter", imported.SinglePrinterModePrinterName, value => value);
        AddStoredSettingChange(printerChanges, localSettings, "PrintSettings.SinglePrinterMode", "SinglePrinterMode", imported.SinglePrinterMode, value => value ? "Yes" : "No", true);
        AddGroupPlanItem(items, "DefaultPrinter", printerChanges);

        var orderChanges = new List<SettingsImportFieldChange>();
        AddStoredSettingChange(orderChanges, localSettings, "PrintSettings.SingleFirstPageAccordion", "AccordionPrintSinglePagesFirst", imported.SingleFirstPageAccordion, value => value ? "Yes" : "No", true);
        AddStoredSettingChange(orderChanges, localSettings, "PrintSettings.PrintFilesInReverseOrder", "PrintFilesInReverseOrder", imported.PrintFilesInReverseOrder, value => value ? "Yes" : "No", true);
        AddStoredSettingChange(orderChanges, localSettings, "PrintSettings.PrintCopiesInReverseOrder", "PrintCopiesInReverseOrder", imported.PrintCopiesInReverseOrder, value => value ? "Yes" : "No", true);
        AddGroupPlanItem(items, "PrintOrder", orderChanges);

        var metadataChanges = new List<SettingsImportFieldChange>();
        AddStoredSettingChange(metadataChanges, localSettings, "PrintSettings.PreferMetadata", "PreferPrintSettingsFromMetadata", imported.PreferMetadata, value => value ? "Yes" : "No", true);
        AddStoredSettingChange(metadataChanges, localSettings, "PrintSettings.SaveToMetadataOnPrint", "SavePrintSettingsToMetadata", imported.SaveToMetadataOnPrint, value => value ? "Yes" : "No", true);
        AddGroupPlanItem(items, "Metadata", metadataChanges);

        var defaultChanges = new List<SettingsImportFieldChange>();
        AddStoredSettingChange(defaultChanges, localSettings, "PrintSettings.PrintBumperHorn", "PrintBumperHorn", imported.PrintBumperHorn, value => value ? "Yes" : "No", true);
        AddGroupPlanItem(items, "PrintDefaultSettings", defaultChanges);
    }

    /// <summary>
    /// A group with at least one differing setting becomes a single Update item carrying all its
    /// field changes. Otherwise it becomes SkipUnchanged with an empty list.
    /// </summary>
    private void AddGroupPlanItem(ICollection<SettingsImportPlanItem> items, string groupNameKey, IReadOnlyList<SettingsImportFieldChange> changes)
    {
        var hasChanges = changes.Count > 0;
        AddPlanItem(
            items,
            hasChanges ? SettingsImportAction.Update : SettingsImportAction.SkipUnchanged,
            hasChanges ? "SettingsImportPrintGroupWillChange" : "SettingsImportPrintGroupUnchanged",
            [groupNameKey],
            changes);
    }

    /// <summary>
    /// Reports a change unless the stored value exists, has the expected type and equals the
    /// imported one. A missing or unreadable stored value is shown with OldValue null and always
    /// counts as a change, even if the imported value matches whatever the application would
    /// default to.
    /// </summary>
    private static void AddStoredSettingChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        T importedValue,
        Func<T, string> formatValue,
        bool translateValues = false)
    {
        var localValueExists = TryReadSetting<T>(localSettings, settingName, out var localValue);

        // EqualityComparer handles null strings, so a stored null printer name equals an imported
        // null one.
        if (localValueExists && EqualityComparer<T>.Default.Equals(localValue, importedValue))
            return;

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = localValueExists ? formatValue(localValue!) : null,
            NewValue = formatValue(importedValue),
            TranslateValues = translateValues
        });
    }

    /// <summary>
    /// A setting is readable only when its Type text is exactly typeof(T).FullName, for example
    /// "System.Boolean" for bool. Its Data must then parse as T. Anything else reports false with
    /// value left at default.
    /// </summary>
    private static bool TryReadSetting<T>(IReadOnlyDictionary<string, Setting> localSettings, string settingName, out T? value)
    {
        value = default;
        if (!localSettings.TryGetValue(settingName, out var setting) || !string.Equals(setting.Type, typeof(T).FullName, StringComparison.Ordinal))
            return false;

        // The string case returns Data as is, which may be null, and still reports success.
        if (typeof(T) == typeof(string))
        {
            value = (T?)(object?)setting.Data;
            return true;
        }

        // bool.TryParse accepts "True" or "false" in any casing and surrounding whitespace. Data
        // such as "1" or "yes" fails and is treated as absent.
        if (typeof(T) == typeof(bool) && bool.TryParse(setting.Data, out var boolValue))
        {
            value = (T?)(object?)boolValue;
            return true;
        }

        // Types other than string and bool are never readable, so any other T would always report
        // a change.
        return false;
    }

    /// <summary>
    /// Built-in papers are compared only on their usage flags and PaperType. Name, size and kind
    /// are compared only when the local paper is custom. This matches ApplyPaper, which overwrites
    /// those fields for custom papers only.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetPaperChanges(PaperUse local, PaperUseDto imported)
    {
        var changes = new List<SettingsImportFieldChange>();
        AddChange(changes, "Single", local.Single, imported.Single, FormatBoolean, true);
        AddChange(changes, "TwoSidedLongEdge", local.DoubleLong, imported.DoubleLong, FormatBoolean, true);
        AddChange(changes, "TwoSidedShortEdge", local.DoubleShort, imported.DoubleShort, FormatBoolean, true);
        AddChange(changes, "TwoUp", local.TwoUp, imported.TwoUp, FormatBoolean, true);
        AddChange(changes, "Booklet", local.Booklet, imported.Booklet, FormatBoolean, true);
        AddChange(changes, "PaperType", local.PaperType, imported.PaperType, value => value.ToString(), true);

        if (local.IsCustom)
        {
            AddChange(changes, "Name", local.Name, imported.Name, value => value);
            // Millimetre values are compared exactly here, not with the 0.01 tolerance used for
            // matching. A 0.005 mm difference is reported, showing for example "210 mm" on both
            // sides when both round to 210 at three decimals.
            AddChange(changes, "Width", local.WidthMm, imported.WidthMillimeters, FormatMillimetres, isPreformatted: true);
            AddChange(changes, "Height", local.HeightMm, imported.HeightMillimeters, FormatMillimetres, isPreformatted: true);
            AddChange(changes, "PaperKind", local.PaperKind, imported.PaperKind, value => value.ToString());
        }

        return changes;
    }

    /// <summary>
    /// Compares one fixed section default against its package entry. The paper is compared by
    /// mapped local id rather than by the package's id.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetSectionDefaultChanges(
        SectionPrintDefault local,
        SectionPrintDefaultDto imported,
        Guid targetPaperId,
        string targetPaperName,
        IReadOnlyDictionary<Guid, PaperUse> localPaperById)
    {
        var changes = new List<SettingsImportFieldChange>();

        // A different paper id appears as a PageSize change. The old side uses the local paper's
        // name, or its id string when that paper row is gone.
        if (local.PaperId != targetPaperId)
        {
            var oldPaperName = localPaperById.TryGetValue(local.PaperId, out var oldPaper)
                ? oldPaper.Name
                : local.PaperId.ToString();

            changes.Add(new SettingsImportFieldChange { LabelKey = "PageSize", OldValue = oldPaperName, NewValue = targetPaperName });
        }

        AddChange(changes, "Copies", local.DefaultNumCopies, imported.DefaultNumCopies, FormatInteger, isPreformatted: true);
        AddChange(changes, "PrintingType", local.DefaultPrintType, imported.DefaultPrintType, value => value.ToString(), true);
        AddChange(changes, "AddDeskNumber", local.DefaultPrintPartNumbers, imported.DefaultPrintPartNumbers, FormatBoolean, true);
        AddChange(changes, "DeskNumberPrefix", local.DeskNumberPrefix, imported.DeskNumberPrefix, value => value);
        return changes;
    }

    /// <summary>
    /// Lists differences in the portable configuration fields, which ApplyAsync always writes. The
    /// driver-specific fields are summarised as at most one flag-only change with no old or new
    /// values.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetConfigurationChanges(PrintConfiguration local, PrintConfigurationDto imported, bool packageContainsDriverSettings)
    {
        var changes = new List<SettingsImportFieldChange>();
        AddChange(changes, "Printer", local.MultiPrinterModePrinterName, imported.MultiPrinterModePrinterName, value => value);
        AddChange(changes, "PrintScaleMode", local.ScaleMode, imported.ScaleMode, value => value.ToString(), true);
        AddChange(changes, "PrintAlignment", local.Alignment, imported.Alignment, value => value.ToString(), true);
        AddChange(changes, "EnableTwoUpShrinkCompensation", local.EnableTwoUpShrinkCompensation, imported.EnableTwoUpShrinkCompensation, FormatBoolean, true);
        AddChange(changes, "ImpositionMode", local.ImpositionMode, imported.ImpositionMode, value => value.ToString(), true);
        AddChange(changes, "PrintableAreaCompensationMode", local.PrintableAreaCompensationMode, imported.PrintableAreaCompensationMode, value => value.ToString(), true);
        AddChange(changes, "PrintableAreaMode", local.PrintableAreaMode, imported.PrintableAreaMode, value => value.ToString(), true);

        if (packageContainsDriverSettings && HasPrinterDriverPayloadChanges(local, imported))
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "PrinterDriverSettings",
                IsPrinterDriverPayload = true
            });
        }

        return changes;
    }

    /// <summary>
    /// Records a change only when the two values differ by the default equality comparer. A null
    /// side is left null rather than formatted, so formatters never receive null.
    /// </summary>
    private static void AddChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        T oldValue,
        T newValue,
        Func<T, string> formatValue,
        bool translateValues = false,
        bool isPreformatted = false)
    {
        if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
            return;

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = oldValue is null ? null : formatValue(oldValue),
            NewValue = newValue is null ? null : formatValue(newValue),
            TranslateValues = translateValues,
            IsPreformatted = isPreformatted
        });
    }

    private static string FormatBoolean(bool value) => value ? "Yes" : "No";
    private static string FormatInteger(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats with up to three decimals using the invariant culture. For example 210.0 gives "210
    /// mm", 215.9 gives "215.9 mm" and 0.12345 gives "0.123 mm".
    /// </summary>
    private static string FormatMillimetres(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// Compares the four fields that ApplyAsync writes only when driver import is enabled. The
    /// expected printer name is the Windows one if present, otherwise the Mac one. The driver
    /// version and DEVMODE bytes come only from the Windows payload, and the archived print info
    /// only from the Mac payload.
    /// </summary>
    private static bool HasPrinterDriverPayloadChanges(PrintConfiguration local, PrintConfigurationDto imported)
    {
        var importedPrinterName = imported.WindowsDriverSettings?.PrinterName ?? imported.MacDriverSettings?.PrinterName;

        return !string.Equals(local.SinglePrinterModePrinterName, importedPrinterName, StringComparison.Ordinal) ||
            !string.Equals(local.SinglePrinterModeDriverVersion, imported.WindowsDriverSettings?.DriverVersion, StringComparison.Ordinal) ||
            !ByteArraysEqual(local.DevModeArray, imported.WindowsDriverSettings?.DevModeArray) ||
            !ByteArraysEqual(local.MacArchivedPrintInfo, imported.MacDriverSettings?.ArchivedPrintInfo);
    }

    /// <summary>
    /// Two nulls, or the same array, are equal. One null side is unequal. Otherwise the bytes are
    /// compared in order and length. For example, an empty array and null are unequal.
    /// </summary>
    private static bool ByteArraysEqual(byte[]? left, byte[]? right)
    {
        if (ReferenceEquals(left, right))
            return true;

        return left is not null && right is not null && left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Shortcut for plan items that carry only description parameters and no field changes.
    /// </summary>
    private static void AddPlanItem(ICollection<SettingsImportPlanItem> items, SettingsImportAction action, string descriptionKey, params string[] descriptionParameters)
    {
        AddPlanItem(items, action, descriptionKey, descriptionParameters, []);
    }

    private static void AddPlanItem(
        ICollection<SettingsImportPlanItem> items,
        SettingsImportAction action,
        string descriptionKey,
        IReadOnlyList<string> descriptionParameters,
        IReadOnlyList<SettingsImportFieldChange> fieldChanges)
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
    /// A custom paper is shown by its imported name, because ApplyPaper will give the local row
    /// that name. A built-in paper keeps its local name when the mapped row exists.
    /// </summary>
    private static string GetTargetPaperName(Guid importedPaperId, IReadOnlyDictionary<Guid, PaperUseDto> importedPaperById, Guid targetPaperId, IReadOnlyDictionary<Guid, PaperUse> localPaperById)
    {
        var importedPaper = importedPaperById[importedPaperId];

        if (importedPaper.IsCustom)
            return importedPaper.Name;

        return localPaperById.TryGetValue(targetPaperId, out var localPaper) ? localPaper.Name : importedPaper.Name;
    }

    /// <summary>
    /// Warns when an imported paper enables a print type that neither the package nor an existing
    /// local configuration on the mapped paper covers. For example, a paper with Single and Booklet
    /// enabled, a package holding only a Normal configuration and a local Booklet row on the mapped
    /// paper produces no warning. Without that local row, it produces one Booklet warning.
    /// </summary>
    private static void AddMissingEnabledConfigurationWarnings(
        PrintingSettingsDto imported,
        IReadOnlyList<PrintConfiguration> localConfigurations,
        IReadOnlyDictionary<Guid, Guid> targetPaperIdByImportedId,
        ICollection<SettingsImportIssue> warnings)
    {
        // Keyed by imported paper ids, because the lookup below checks package coverage before
        // mapping.
        var importedConfigurationKeys = imported.Configurations
            .Select(configuration => (configuration.PaperId, configuration.PrintType))
            .ToHashSet();

        var localConfigurationKeys = localConfigurations
            .Select(configuration => (configuration.PaperId, configuration.PrintType))
            .ToHashSet();

        foreach (var importedPaper in imported.Papers)
        {
            foreach (var printType in GetEnabledPrintTypes(importedPaper))
            {
                if (importedConfigurationKeys.Contains((importedPaper.Id, printType)))
                    continue;

                // A paper that failed to resolve has no mapping and cannot be covered locally, so
                // each of its enabled types still warns.
                var isCoveredByLocalConfiguration = targetPaperIdByImportedId.TryGetValue(importedPaper.Id, out var targetPaperId) &&
                    localConfigurationKeys.Contains((targetPaperId, printType));

                if (isCoveredByLocalConfiguration)
                    continue;

                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    Category = SettingsImportIssueCategory.PrinterCompatibility,
                    MessageKey = "SettingsImportEnabledPrintConfigurationMissing",
                    MessageParameters = [importedPaper.Name, printType.ToString()]
                });
            }
        }
    }

    /// <summary>
    /// Yields the print types a paper's flags enable, in a fixed order. QuadUp is not yielded, so a
    /// missing QuadUp configuration never triggers the warning above.
    /// </summary>
    private static IEnumerable<PrintType> GetEnabledPrintTypes(PaperUseDto paper)
    {
        if (paper.Single) yield return PrintType.Normal;
        if (paper.DoubleLong) yield return PrintType.DoubleLong;
        if (paper.DoubleShort) yield return PrintType.DoubleShort;
        if (paper.Booklet) yield return PrintType.Booklet;
        if (paper.TwoUp) yield return PrintType.TwoUp;
    }

    /// <summary>
    /// Passes only the package configurations whose paper enables their print type to the analyzer.
    /// Each assessment with one of the five listed problem statuses becomes a printer-compatibility
    /// warning, and other statuses are ignored.
    /// </summary>
    private static async Task AddPrinterCompatibilityWarningsAsync(
        PrintingSettingsDto imported,
        IImportedPrintConfigurationCompatibilityAnalyzer analyzer,
        ICollection<SettingsImportIssue> warnings,
        CancellationToken cancellationToken)
    {
        var paperById = imported.Papers.ToDictionary(paper => paper.Id);
        var activeConfigurations = imported.Configurations
            .Where(configuration => IsPrintConfigurationInUse(configuration, paperById))
            .ToArray();

        // The analyzer is not called when nothing is active.
        if (activeConfigurations.Length == 0)
            return;

        var assessments = await analyzer.AssessAsync(activeConfigurations, cancellationToken);

        foreach (var assessment in assessments)
        {
            if (assessment.Status is not (ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing or ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled or ImportedPrintConfigurationCompatibilityStatus.DriverVersionMismatch or ImportedPrintConfigurationCompatibilityStatus.PayloadInvalid or ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly))
                continue;

            var paperName = paperById.TryGetValue(assessment.ImportedPaperId, out var paper)
                ? paper.Name
                : assessment.ImportedPaperId.ToString();

            // A missing printer name is passed as an empty message parameter.
            var printerName = assessment.PrinterName ?? string.Empty;

            // Arms are tried in order. The two payload statuses are platform-specific, and
            // anything not matched earlier, including a payload status with another target
            // platform, falls through to the invalid-payload message.
            var messageKey = (assessment.Status, assessment.TargetPlatform) switch
            {
                (ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing, PrintConfigurationPlatform.Windows) => "SettingsImportWindowsPrinterSettingsMissing",
                (ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing, PrintConfigurationPlatform.MacOS) => "SettingsImportMacPrinterSettingsMissing",
                (ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly, PrintConfigurationPlatform.Windows) => "SettingsImportMacPrintSettingsOnWindows",
                (ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly, PrintConfigurationPlatform.MacOS) => "SettingsImportWindowsPrintSettingsOnMac",
                (ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled, _) => "SettingsImportPrinterNotInstalled",
                (ImportedPrintConfigurationCompatibilityStatus.DriverVersionMismatch, _) => "SettingsImportWindowsDriverVersionMismatch",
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
    /// A configuration counts only if its paper is in the package and the matching usage flag is
    /// set. QuadUp piggybacks on TwoUp, so a QuadUp configuration is checked whenever TwoUp is
    /// enabled. Unknown print types never count.
    /// </summary>
    private static bool IsPrintConfigurationInUse(PrintConfigurationDto configuration, IReadOnlyDictionary<Guid, PaperUseDto> paperById)
    {
        if (!paperById.TryGetValue(configuration.PaperId, out var paper))
            return false;

        return configuration.PrintType switch
        {
            PrintType.Normal => paper.Single,
            PrintType.DoubleLong => paper.DoubleLong,
            PrintType.DoubleShort => paper.DoubleShort,
            PrintType.Booklet => paper.Booklet,
            PrintType.TwoUp => paper.TwoUp,
            PrintType.QuadUp => paper.TwoUp,
            _ => false
        };
    }

    /// <summary>
    /// Writes the printing part into the tracked DbContext in a fixed order: behaviour settings,
    /// papers, section defaults, then configurations. Defaults and configurations depend on the
    /// paper map built here. Any resolution failure throws InvalidDataException, and changes made
    /// before the throw remain on the context.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.Printing;

        if (imported is null)
            return;

        await ImportPrintingBehaviourAsync(context, imported.Behaviour, cancellationToken);

        // Loaded tracked, so ApplyPaper's assignments modify the stored rows.
        var localPapers = await context.DbContext.Papers
            .ToListAsync(cancellationToken);

        var importedPaperToLocalPaper = new Dictionary<Guid, PaperUse>();

        foreach (var imp in imported.Papers)
        {
            var targetPaper = ResolvePaper(localPapers, imp);

            if (targetPaper is null)
            {
                // Same rule as planning: only custom papers are created. An unresolved built-in
                // paper aborts the import.
                if (!imp.IsCustom)
                    throw new InvalidDataException($"The built-in paper '{imp.Name}' could not be resolved.");

                // The new custom paper reuses the imported id. Adding it to localPapers lets later
                // imported papers in the same package resolve to it instead of adding a duplicate.
                targetPaper = new PaperUse { Id = imp.Id, BuiltInKey = null, IsCustom = true };
                context.DbContext.Papers.Add(targetPaper);
                localPapers.Add(targetPaper);
            }

            ApplyPaper(targetPaper, imp);
            // Dictionary.Add throws ArgumentException if two package papers share an id.
            importedPaperToLocalPaper.Add(imp.Id, targetPaper);
        }

        await ImportSectionPrintDefaultsAsync(context, imported.SectionDefaults, importedPaperToLocalPaper, cancellationToken);
        await ImportPrintConfigurationsAsync(context, imported.Configurations, importedPaperToLocalPaper, cancellationToken);
    }

    /// <summary>
    /// Writes the same eight setting names that AddBehaviourPlanItems compares, each with the
    /// imported value.
    /// </summary>
    private static async Task ImportPrintingBehaviourAsync(SettingsImportContext context, PrintingBehaviourSettingsDto imported, CancellationToken cancellationToken)
    {
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SinglePrinterMode", imported.SinglePrinterMode, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SinglePrinterModePrinterName", imported.SinglePrinterModePrinterName, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PrintBumperHorn", imported.PrintBumperHorn, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SingleFirstPageAccordion", imported.SingleFirstPageAccordion, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PreferMetadata", imported.PreferMetadata, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.SaveToMetadataOnPrint", imported.SaveToMetadataOnPrint, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PrintFilesInReverseOrder", imported.PrintFilesInReverseOrder, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PrintSettings.PrintCopiesInReverseOrder", imported.PrintCopiesInReverseOrder, cancellationToken);
    }

    /// <summary>
    /// Overwrites each fixed section default named in the package. Rows are matched by SectionId
    /// plus Name, exactly as in planning. They are never created, and local rows not named in the
    /// package are left as they are.
    /// </summary>
    private static async Task ImportSectionPrintDefaultsAsync(
        SettingsImportContext context,
        IEnumerable<SectionPrintDefaultDto> importedDefaults,
        IReadOnlyDictionary<Guid, PaperUse> paperMap,
        CancellationToken cancellationToken)
    {
        var localDefaults = await context.DbContext.SectionPrintDefaults
            .ToListAsync(cancellationToken);

        foreach (var imported in importedDefaults)
        {
            if (!paperMap.TryGetValue(imported.PaperId, out var targetPaper))
                throw new InvalidDataException($"The section print default '{imported.Name}' references an unresolved paper.");

            // SingleOrDefault throws InvalidOperationException if two local rows share the
            // SectionId and Name.
            var local = localDefaults.SingleOrDefault(item => item.SectionId == imported.SectionId && item.Name == imported.Name);

            if (local is null)
                throw new InvalidDataException($"The fixed section print default '{imported.Name}' could not be resolved.");

            // PaperId is set to the mapped local paper's id, which may differ from the package's
            // PaperId.
            local.PaperId = targetPaper.Id;
            local.DefaultNumCopies = imported.DefaultNumCopies;
            local.DefaultPrintType = imported.DefaultPrintType;
            local.DefaultPrintPartNumbers = imported.DefaultPrintPartNumbers;
            local.DeskNumberPrefix = imported.DeskNumberPrefix;
        }
    }

    /// <summary>
    /// Updates or creates one configuration per package entry, keyed by mapped paper id plus print
    /// type. Portable fields are always overwritten. The driver-specific fields are touched only
    /// when both the option and the manifest allow it.
    /// </summary>
    private static async Task ImportPrintConfigurationsAsync(
        SettingsImportContext context,
        IEnumerable<PrintConfigurationDto> importedConfigurations,
        IReadOnlyDictionary<Guid, PaperUse> paperMap,
        CancellationToken cancellationToken)
    {
        var localConfigurations = await context.DbContext.PrintConfigurations.ToListAsync(cancellationToken);

        foreach (var imported in importedConfigurations)
        {
            if (!paperMap.TryGetValue(imported.PaperId, out var targetPaper))
                throw new InvalidDataException($"The imported print configuration for '{imported.PrintType}' references an unresolved paper.");

            var local = localConfigurations.SingleOrDefault(configuration => configuration.PaperId == targetPaper.Id && configuration.PrintType == imported.PrintType);

            if (local is null)
            {
                local = new PrintConfiguration
                {
                    Id = Guid.NewGuid(),
                    PaperId = targetPaper.Id,
                    PrintType = imported.PrintType
                };

                context.DbContext.PrintConfigurations.Add(local);
                // Adding the new row to the local list means a second package entry for the same
                // paper and print type updates this row instead of creating another.
                localConfigurations.Add(local);
            }

            local.ScaleMode = imported.ScaleMode;
            local.Alignment = imported.Alignment;
            local.EnableTwoUpShrinkCompensation = imported.EnableTwoUpShrinkCompensation;
            local.ImpositionMode = imported.ImpositionMode;
            local.PrintableAreaCompensationMode = imported.PrintableAreaCompensationMode;
            local.PrintableAreaMode = imported.PrintableAreaMode;
            local.MultiPrinterModePrinterName = imported.MultiPrinterModePrinterName;

            // When either flag is off, the existing local driver fields are kept unchanged,
            // including on newly created rows, where they stay at their defaults.
            if (!context.Options.ImportPrinterDriverSettings || !context.Package.Manifest.ContainsPrinterDriverSettings)
                continue;

            // Overwrites all four driver fields together. A platform payload absent from the
            // package clears the matching local fields to null. The byte arrays are copied with
            // ToArray.
            local.SinglePrinterModePrinterName = imported.WindowsDriverSettings?.PrinterName ?? imported.MacDriverSettings?.PrinterName;
            local.SinglePrinterModeDriverVersion = imported.WindowsDriverSettings?.DriverVersion;
            local.DevModeArray = imported.WindowsDriverSettings?.DevModeArray?.ToArray();
            local.MacArchivedPrintInfo = imported.MacDriverSettings?.ArchivedPrintInfo?.ToArray();
        }
    }

    /// <summary>
    /// Tries matches from most to least specific and returns the first hit in enumeration order.
    /// The steps are built-in key by ordinal comparison, then id, then a size-based fallback.
    /// Built-in papers fall back to a non-custom paper with the same PaperKind and dimensions
    /// within 0.01 mm. Custom papers fall back to a custom paper with the same normalized name and
    /// dimensions. The key step does not check IsCustom.
    /// </summary>
    private static PaperUse? ResolvePaper(IEnumerable<PaperUse> localPapers, PaperUseDto imported)
    {
        if (!string.IsNullOrWhiteSpace(imported.BuiltInKey))
        {
            var byKey = localPapers.FirstOrDefault(paper => string.Equals(paper.BuiltInKey, imported.BuiltInKey, StringComparison.Ordinal));
            if (byKey is not null)
                return byKey;
        }

        var byId = localPapers.FirstOrDefault(paper => paper.Id == imported.Id);
        if (byId is not null)
            return byId;

        if (!imported.IsCustom)
            return localPapers.FirstOrDefault(paper => !paper.IsCustom && paper.PaperKind == imported.PaperKind && DimensionsMatch(paper.WidthMm, paper.HeightMm, imported.WidthMillimeters, imported.HeightMillimeters));

        return localPapers.FirstOrDefault(paper => paper.IsCustom && string.Equals(NormalizeName(paper.Name), NormalizeName(imported.Name), StringComparison.Ordinal) && DimensionsMatch(paper.WidthMm, paper.HeightMm, imported.WidthMillimeters, imported.HeightMillimeters));
    }

    /// <summary>
    /// Usage flags and PaperType are always copied. Identity and size fields are copied only into
    /// custom papers, where BuiltInKey is also cleared so later key matching cannot hit them.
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
            return;

        local.BuiltInKey = null;
        local.Name = imported.Name;
        local.WidthMm = imported.WidthMillimeters;
        local.HeightMm = imported.HeightMillimeters;
        local.PaperKind = imported.PaperKind;
    }

    /// <summary>
    /// Each dimension may differ by at most 0.01 mm, so 210.005 matches 210 but 210.02 does not.
    /// </summary>
    private static bool DimensionsMatch(double widthA, double heightA, double widthB, double heightB) => Math.Abs(widthA - widthB) <= 0.01 && Math.Abs(heightA - heightB) <= 0.01;
    /// <summary>
    /// Trims the name, upper-cases it with invariant rules and drops every whitespace character.
    /// For example, " Letter  Plus " and "letterplus" both become "LETTERPLUS".
    /// </summary>
    private static string NormalizeName(string value) => string.Join(string.Empty, value.Trim().ToUpperInvariant().Where(character => !char.IsWhiteSpace(character)));
}
