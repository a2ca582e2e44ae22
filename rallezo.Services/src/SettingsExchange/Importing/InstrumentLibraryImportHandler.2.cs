/*
 * Previews and applies the import of an instrument library, meaning families, sections and
 * instruments with their localized names and abbreviations, against the database. PlanAsync reads
 * the local rows without tracking and matches each imported entity by Id. It returns Create,
 * Update, Unchanged or Retain items, plus errors for duplicate instrument Ids and for family or
 * section references that resolve nowhere. ApplyAsync repeats those checks as exceptions and
 * writes through the tracked DbContext in dependency order: families, then sections, then
 * instruments, and last the merged instrument DisplayIndex order. No family, section or instrument
 * row is ever deleted; only an instrument's own names and abbreviations that are missing from the
 * package are removed. Both paths share BuildMergedInstrumentOrder and GetLegacyName, so the
 * preview and the write agree on order and labels.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Holds no state of its own. Each PlanAsync or ApplyAsync call works only from the context it is
/// given, so one instance can serve repeated imports.
/// </summary>
public sealed class InstrumentLibraryImportHandler : ISettingsImportHandler
{
    /// <summary>
    /// This value is stamped on the plan and on every plan item the handler builds, both through
    /// AddPlanItem and through the items built inline in PlanAsync.
    /// </summary>
    public SettingsPackageContentType Domain => SettingsPackageContentType.InstrumentsAndSections;

    public int Order => 500;

    /// <summary>
    /// Builds a preview and writes nothing. Each imported family, section and instrument that
    /// passes the reference checks gets one item. Each local entity missing from the package gets a
    /// Retain item. At most one extra item reports an instrument reorder.
    /// </summary>
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default)
    {
        // A package without an instrument library yields an empty plan with no errors, so the
        // domain is passed over without complaint.
        var imported = context.Package.Contents.InstrumentLibrary;
        if (imported == null)
            return new SettingsImportDomainPlan { Domain = Domain, Items = Array.Empty<SettingsImportPlanItem>() };

        var importedInstrumentIds = imported.Instruments.Select(instrument => instrument.Id).ToArray();
        // Duplicate instrument Ids stop planning before any database read. For example, Ids [a, b,
        // a] give a Distinct count of 2 against a length of 3, so the plan returns this single
        // error and no items. Without the check, BuildMergedInstrumentOrder would list the
        // repeated Id twice.
        if (importedInstrumentIds.Distinct().Count() != importedInstrumentIds.Length)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = Array.Empty<SettingsImportPlanItem>(),
                Errors =
                [
                    new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportDuplicateInstrumentIds"
                    }
                ]
            };
        }

        // Families, sections and instruments are loaded whole, with their child collections, and
        // without tracking because planning only compares. AsSplitQuery sends one query per
        // included collection rather than one joined result that multiplies the names by the
        // abbreviations.
        var localFamilies = await context.DbContext.Families
            .AsNoTracking()
            .Include(family => family.Names)
            .ToArrayAsync(cancellationToken);
        var localSections = await context.DbContext.Sections
            .AsNoTracking()
            .Include(section => section.Names)
            .Include(section => section.Abbreviations)
            .AsSplitQuery()
            .ToArrayAsync(cancellationToken);
        var localInstruments = await context.DbContext.Instruments
            .AsNoTracking()
            .Include(instrument => instrument.Names)
            .Include(instrument => instrument.Abbreviations)
            .AsSplitQuery()
            .ToArrayAsync(cancellationToken);

        // items collects preview rows in this order: families, sections, instruments, then the
        // optional order row. errors collects blocking issues; adding one skips that entity but
        // never stops the loop.
        var items = new List<SettingsImportPlanItem>();
        var errors = new List<SettingsImportIssue>();
        var importedFamilyIds = imported.Families.Select(family => family.Id).ToHashSet();
        // This is the union of local and imported family Ids. A section or instrument may
        // therefore point at a family that only arrives with this same package and still pass the
        // check.
        var knownFamilyIds = localFamilies.Select(family => family.Id).Concat(importedFamilyIds).ToHashSet();
        foreach (var importedFamily in imported.Families)
        {
            // Identity is decided by Id alone. A family whose names all changed but whose Id
            // matches shows as an update, not as a removal plus an addition.
            var localFamily = localFamilies.FirstOrDefault(family => family.Id == importedFamily.Id);
            // The label comes from the imported names through GetLegacyName, which prefers
            // English. It is an empty string when the imported family has no names at all.
            var displayName = GetLegacyName(importedFamily.Names);
            if (localFamily == null)
            {
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanFamilyWillBeAdded", displayName);
            }
            else if (HasFamilyChanges(localFamily, importedFamily))
            {
                AddPlanItem(items, SettingsImportAction.Update, "SettingsImportPlanFamilyWillChange", displayName);
            }
            else
            {
                AddPlanItem(items, SettingsImportAction.Unchanged, "SettingsImportPlanFamilyUnchanged", displayName);
            }
        }

        // Local families that the package does not mention are kept. Each gets a Retain row
        // labelled by its local name, or by its Id when it has no names.
        foreach (var localFamily in localFamilies.Where(family => !importedFamilyIds.Contains(family.Id)))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanFamilyRetained",
                GetLocalFamilyDisplayName(localFamily));
        }

        var importedSectionIds = imported.Sections.Select(section => section.Id).ToHashSet();
        // This is the union of local and imported section Ids, for the instrument checks below,
        // built the same way as knownFamilyIds.
        var knownSectionIds = localSections.Select(section => section.Id).Concat(importedSectionIds).ToHashSet();
        foreach (var importedSection in imported.Sections)
        {
            var displayName = GetLegacyName(importedSection.Names);
            // A section whose family is neither local nor imported becomes an error and gets no
            // plan item. The continue also keeps it out of the field comparison.
            if (!knownFamilyIds.Contains(importedSection.FamilyId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportSectionReferencesMissingFamily",
                    MessageParameters = [displayName]
                });
                continue;
            }

            var localSection = localSections.FirstOrDefault(section => section.Id == importedSection.Id);
            if (localSection == null)
            {
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanSectionWillBeAdded", displayName);
                continue;
            }

            // Any returned row makes the section an Update, and an empty list makes it Unchanged.
            // Family labels are resolved against both local and imported families, so a move to a
            // package-only family still shows a readable new name.
            var fieldChanges = GetSectionFieldChanges(
                localSection,
                importedSection,
                localFamilies,
                imported.Families);
            // Unlike the Create branch, the description uses the current local name. A renamed
            // section is therefore listed under its old name, and the new one appears in the field
            // rows.
            items.Add(new SettingsImportPlanItem
            {
                Domain = Domain,
                Action = fieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                DescriptionKey = fieldChanges.Count > 0
                    ? "SettingsImportPlanSectionWillChange"
                    : "SettingsImportPlanSectionUnchanged",
                DescriptionParameters = [GetLocalSectionDisplayName(localSection)],
                FieldChanges = fieldChanges
            });
        }

        // Local sections absent from the package are kept and reported as Retain. Their
        // instruments are not examined here.
        foreach (var localSection in localSections.Where(section => !importedSectionIds.Contains(section.Id)))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanSectionRetained",
                GetLocalSectionDisplayName(localSection));
        }

        // This set is built from the array already checked for duplicates, so it holds exactly one
        // entry per imported instrument. The Retain pass below uses it for constant-time lookups.
        var importedInstrumentIdSet = importedInstrumentIds.ToHashSet();
        foreach (var importedInstrument in imported.Instruments)
        {
            var importedDisplayName = GetLegacyName(importedInstrument.Names);
            // The family is checked before the section. An instrument with both references
            // unresolved reports only the missing family, and neither check adds a plan item.
            if (!knownFamilyIds.Contains(importedInstrument.FamilyId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportInstrumentReferencesMissingFamily",
                    MessageParameters = [importedDisplayName]
                });
                continue;
            }

            if (!knownSectionIds.Contains(importedInstrument.SectionId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportInstrumentReferencesMissingSection",
                    MessageParameters = [importedDisplayName]
                });
                continue;
            }

            // Instruments are also matched by Id alone. A match goes to the full field comparison,
            // and a miss becomes a Create row labelled with the imported name.
            var localInstrument = localInstruments.FirstOrDefault(instrument => instrument.Id == importedInstrument.Id);
            if (localInstrument == null)
            {
                AddPlanItem(items, SettingsImportAction.Create,
                    "SettingsImportPlanInstrumentWillBeAdded", importedDisplayName);
                continue;
            }

            // Instrument comparison adds UIC and a per-culture comparison of default names and
            // abbreviations to the family and section checks. Family and section labels use the
            // same local-or-imported lookup as the section rows above.
            var fieldChanges = GetInstrumentFieldChanges(
                localInstrument,
                importedInstrument,
                localFamilies,
                imported.Families,
                localSections,
                imported.Sections);
            // As with sections, the description names the instrument by its current local name,
            // and the imported values appear only in FieldChanges.
            items.Add(new SettingsImportPlanItem
            {
                Domain = Domain,
                Action = fieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                DescriptionKey = fieldChanges.Count > 0
                    ? "SettingsImportPlanInstrumentWillChange"
                    : "SettingsImportPlanInstrumentUnchanged",
                DescriptionParameters = [GetLocalInstrumentDisplayName(localInstrument)],
                FieldChanges = fieldChanges
            });
        }

        // Local instruments not in the package are kept. BuildMergedInstrumentOrder also keeps
        // their positions, so a Retain row never means the instrument moves.
        foreach (var localInstrument in localInstruments.Where(
                     instrument => !importedInstrumentIdSet.Contains(instrument.Id)))
        {
            AddPlanItem(items, SettingsImportAction.Retain,
                "SettingsImportPlanInstrumentRetained", GetLocalInstrumentDisplayName(localInstrument));
        }

        // Only instruments that already exist locally are compared. For example, with local A(0),
        // B(1), C(2) and a package listing C then A, the merged order is C, B, A. A moves from 0
        // to 2, so one order row is added. New instruments that only extend the end never trigger
        // it.
        var mergedOrder = BuildMergedInstrumentOrder(localInstruments, imported.Instruments);
        var localInstrumentById = localInstruments.ToDictionary(instrument => instrument.Id);
        var existingInstrumentIndexesWillChange = mergedOrder
            .Select((id, index) => (id, index))
            .Any(position => localInstrumentById.TryGetValue(position.id, out var instrument) &&
                             instrument.DisplayIndex != position.index);
        if (existingInstrumentIndexesWillChange)
        {
            // The params array is empty here, so this row carries no description parameters.
            AddPlanItem(items, SettingsImportAction.Update, "SettingsImportPlanInstrumentOrderWillChange");
        }

        // Items are returned even when errors exist, so the preview still lists what would happen
        // to the entities that passed the checks.
        return new SettingsImportDomainPlan { Domain = Domain, Items = items, Errors = errors };
    }

    /// <summary>
    /// Applies the package by changing the tracked entities of context.DbContext and never calls
    /// SaveChanges itself. It uses the same checks as PlanAsync, but a failure throws
    /// InvalidDataException instead. Changes already made to tracked entities before the throw stay
    /// in the change tracker.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.InstrumentLibrary;
        // Without a library there is nothing to apply, and the method returns before any database
        // query.
        if (imported == null) return;

        var importedInstrumentIds = imported.Instruments.Select(instrument => instrument.Id).ToArray();
        // The duplicate check runs before anything is loaded or changed. A rejected package
        // therefore leaves the context untouched.
        if (importedInstrumentIds.Distinct().Count() != importedInstrumentIds.Length)
            throw new InvalidDataException("The imported instrument library contains duplicate instrument IDs.");

        // Families are loaded tracked and into a List so that new ones can be appended. The
        // section and instrument checks below search this list rather than the database, so they
        // see families created in this call before any save.
        var localFamilies = await context.DbContext.Families
            .Include(family => family.Names)
            .ToListAsync(cancellationToken);
        foreach (var importedFamily in imported.Families)
        {
            var localFamily = localFamilies.FirstOrDefault(family => family.Id == importedFamily.Id);
            if (localFamily == null)
            {
                // The new family is added to the DbSet, so it will be inserted, and to
                // localFamilies, so later checks in this call find it. Its Name is set here and
                // then overwritten right after with the same value.
                localFamily = new Family { Id = importedFamily.Id, Name = GetLegacyName(importedFamily.Names) };
                context.DbContext.Families.Add(localFamily);
                localFamilies.Add(localFamily);
            }

            // New and existing families alike take the imported DisplayIndex and legacy Name.
            // Names are upserted by Id, and local names missing from the package are left in
            // place.
            localFamily.DisplayIndex = importedFamily.DisplayIndex;
            localFamily.Name = GetLegacyName(importedFamily.Names);
            UpsertFamilyNames(context.DbContext, localFamily, importedFamily.Names);
        }

        var localSections = await context.DbContext.Sections
            .Include(section => section.Names)
            .Include(section => section.Abbreviations)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
        foreach (var importedSection in imported.Sections)
        {
            // This search runs over localFamilies, which now includes families from the package. A
            // section that passed planning therefore passes here as well.
            if (localFamilies.All(family => family.Id != importedSection.FamilyId))
            {
                throw new InvalidDataException(
                    $"The imported section '{importedSection.Id}' references family '{importedSection.FamilyId}', which could not be resolved.");
            }

            var localSection = localSections.FirstOrDefault(section => section.Id == importedSection.Id);
            if (localSection == null)
            {
                // The new section goes both to the DbSet and to localSections. The instrument
                // section check below depends on the latter to resolve sections created in this
                // call.
                localSection = new Section { Id = importedSection.Id, LegacyName = GetLegacyName(importedSection.Names) };
                context.DbContext.Sections.Add(localSection);
                localSections.Add(localSection);
            }

            // Every scalar field is copied from the package even when it already matches. Names
            // and abbreviations are then upserted by Id, and local-only entries are left in place.
            localSection.FamilyId = importedSection.FamilyId;
            localSection.SectionWithinOrchestraIndex = importedSection.SectionWithinOrchestraIndex;
            localSection.SectionDisplayIndex = importedSection.SectionDisplayIndex;
            localSection.LegacyName = GetLegacyName(importedSection.Names);
            UpsertSectionNames(context.DbContext, localSection, importedSection.Names);
            UpsertSectionAbbreviations(context.DbContext, localSection, importedSection.Abbreviations);
        }

        // At this point localInstruments holds only database rows. New instruments are appended in
        // the loop below.
        var localInstruments = await context.DbContext.Instruments
            .Include(instrument => instrument.Names)
            .Include(instrument => instrument.Abbreviations)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
        // The merge runs before the loop adds new instruments to localInstruments. The current
        // side then holds only existing rows, and new Ids enter the order only from the imported
        // side, at the end or in slots that imported instruments vacate.
        var mergedOrder = BuildMergedInstrumentOrder(localInstruments, imported.Instruments);
        foreach (var importedInstrument in imported.Instruments)
        {
            if (localFamilies.All(family => family.Id != importedInstrument.FamilyId))
            {
                throw new InvalidDataException(
                    $"The imported instrument '{importedInstrument.Id}' references family '{importedInstrument.FamilyId}', which could not be resolved.");
            }
            // localSections includes sections created above, so an instrument may reference a
            // section that is new in this package.
            if (localSections.All(section => section.Id != importedInstrument.SectionId))
            {
                throw new InvalidDataException(
                    $"The imported instrument '{importedInstrument.Id}' references section '{importedInstrument.SectionId}', which could not be resolved.");
            }

            var localInstrument = localInstruments.FirstOrDefault(instrument => instrument.Id == importedInstrument.Id);
            if (localInstrument == null)
            {
                // A new instrument starts with only its Id. Its DisplayIndex is assigned after the
                // loop from the merged order.
                localInstrument = new Instrument { Id = importedInstrument.Id };
                context.DbContext.Instruments.Add(localInstrument);
                localInstruments.Add(localInstrument);
            }

            // UIC, FamilyId and SectionId are overwritten. Absent children are removed before the
            // upserts, so the upserts only look up names and abbreviations that are kept.
            localInstrument.UIC = importedInstrument.Uic;
            localInstrument.FamilyId = importedInstrument.FamilyId;
            localInstrument.SectionId = importedInstrument.SectionId;
            RemoveInstrumentChildrenAbsentFromPackage(context.DbContext, localInstrument, importedInstrument);
            UpsertInstrumentNames(context.DbContext, localInstrument, importedInstrument.Names);
            UpsertInstrumentAbbreviations(context.DbContext, localInstrument, importedInstrument.Abbreviations);
        }

        // Apply the merged instrument order after every affected row exists.
        var instrumentById = localInstruments.ToDictionary(instrument => instrument.Id);
        // Every Id in mergedOrder is a database instrument or one added in the loop, so the
        // indexer lookup finds it. The indexes are dense from 0: a merged order of C, B, D, A
        // gives C=0, B=1, D=2, A=3, including local-only instruments.
        for (var index = 0; index < mergedOrder.Count; index++)
            instrumentById[mergedOrder[index]].DisplayIndex = index;
    }

    /// <summary>
    /// Imported instruments take over, in imported order, the slots currently held by local
    /// instruments that are also in the package. Local-only instruments keep their slots, and any
    /// imported Ids left over are appended.
    /// </summary>
    private static IReadOnlyList<Guid> BuildMergedInstrumentOrder(
        IEnumerable<Instrument> localInstruments,
        IEnumerable<InstrumentDto> importedInstruments)
    {
        // Both sides sort by DisplayIndex with ties broken by Id, so equal indexes still give a
        // fixed order.
        var current = localInstruments
            .OrderBy(instrument => instrument.DisplayIndex)
            .ThenBy(instrument => instrument.Id)
            .Select(instrument => instrument.Id)
            .ToArray();
        var imported = importedInstruments
            .OrderBy(instrument => instrument.DisplayIndex)
            .ThenBy(instrument => instrument.Id)
            .Select(instrument => instrument.Id)
            .ToArray();
        var importedIds = imported.ToHashSet();
        // The queue holds the imported Ids in imported order. Each current slot that belongs to an
        // imported instrument dequeues the next one. Example: current A, B, C with A and C
        // imported, and imported order C, D, A. A's slot gets C, B stays, C's slot gets D, and A
        // is appended, giving C, B, D, A.
        var queue = new Queue<Guid>(imported);
        var merged = new List<Guid>(current.Length + imported.Length);
        foreach (var id in current)
        {
            // The queue cannot run dry here. Each current Id matched is distinct and also
            // imported, so there are never more matches than queued Ids.
            if (importedIds.Contains(id)) merged.Add(queue.Dequeue());
            else merged.Add(id);
        }
        while (queue.Count > 0) merged.Add(queue.Dequeue());
        // The length equals the local count plus the number of imported Ids that were not found
        // locally.
        return merged;
    }

    /// <summary>
    /// Returns one row per difference, and an empty list means Unchanged. For family and section,
    /// the old value prefers the local name and the new value prefers the imported name, each
    /// falling back to the other and then to the raw Id.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetInstrumentFieldChanges(
        Instrument localInstrument,
        InstrumentDto importedInstrument,
        IEnumerable<Family> localFamilies,
        IEnumerable<FamilyDto> importedFamilies,
        IEnumerable<Section> localSections,
        IEnumerable<SectionDto> importedSections)
    {
        var changes = new List<SettingsImportFieldChange>();
        if (localInstrument.FamilyId != importedInstrument.FamilyId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Family",
                OldValue = GetFamilyDisplayName(localInstrument.FamilyId, localFamilies, importedFamilies, false),
                NewValue = GetFamilyDisplayName(importedInstrument.FamilyId, localFamilies, importedFamilies, true)
            });
        }

        if (localInstrument.SectionId != importedInstrument.SectionId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Section",
                OldValue = GetSectionDisplayName(localInstrument.SectionId, localSections, importedSections, false),
                NewValue = GetSectionDisplayName(importedInstrument.SectionId, localSections, importedSections, true)
            });
        }

        // Both UIC values are formatted with the invariant culture, so the text shown does not
        // depend on the current culture.
        if (localInstrument.UIC != importedInstrument.Uic)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "InstrumentUIC",
                OldValue = localInstrument.UIC.ToString(CultureInfo.InvariantCulture),
                NewValue = importedInstrument.Uic.ToString(CultureInfo.InvariantCulture)
            });
        }

        AddNameChanges(changes, localInstrument.Names, importedInstrument.Names);
        AddAbbreviationChanges(changes, localInstrument.Abbreviations, importedInstrument.Abbreviations);
        return changes;
    }

    /// <summary>
    /// Compares names in two passes. The first checks the default name of each culture. The second
    /// matches entries by Id and reports added, changed and removed names.
    /// </summary>
    private static void AddNameChanges(
        ICollection<SettingsImportFieldChange> changes,
        IEnumerable<InstrumentName> localNames,
        IEnumerable<LocalizedNameDto> importedNames)
    {
        var locals = localNames.ToArray();
        var imported = importedNames.ToArray();
        // The cultures are the ordinal union from both sides, sorted ordinally, so DefaultName
        // rows come out in a stable order.
        foreach (var culture in locals.Select(name => name.Culture)
                     .Concat(imported.Select(name => name.Culture))
                     .Distinct(StringComparer.Ordinal)
                     .OrderBy(culture => culture, StringComparer.Ordinal))
        {
            var local = locals.FirstOrDefault(name => name.Culture == culture && name.IsDefault);
            var importedDefault = imported.FirstOrDefault(name => name.Culture == culture && name.IsDefault);
            // A culture differs when the Id or text of its default entry changes, or when only one
            // side has a default. Example: local en default "Flute" with Id 1 against imported en
            // default "Flute" with Id 2 still gives a row. When neither side has a default, both
            // are null and nothing is added.
            if (local?.Id != importedDefault?.Id ||
                !string.Equals(local?.Name, importedDefault?.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "DefaultName",
                    Culture = culture,
                    OldValue = local?.Name,
                    NewValue = importedDefault?.Name
                });
            }
        }

        // ToDictionary throws ArgumentException if either side repeats a name Id.
        var localById = locals.ToDictionary(name => name.Id);
        var importedById = imported.ToDictionary(name => name.Id);
        // An unmatched imported Id becomes an Added row. A matched Id may yield separate Name,
        // Language and Plural rows. A change to IsDefault shows only through the DefaultName rows
        // above.
        foreach (var importedName in imported)
        {
            if (!localById.TryGetValue(importedName.Id, out var localName))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Name",
                    Culture = importedName.Culture,
                    NewValue = importedName.Name,
                    Kind = SettingsImportFieldChangeKind.Added
                });
                continue;
            }

            if (!string.Equals(localName.Name, importedName.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Name",
                    Culture = importedName.Culture,
                    OldValue = localName.Name,
                    NewValue = importedName.Name
                });
            }

            // The Language row carries no Culture, because the culture itself is the value that
            // changed.
            if (!string.Equals(localName.Culture, importedName.Culture, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Language",
                    OldValue = localName.Culture,
                    NewValue = importedName.Culture
                });
            }

            if (localName.IsPlural != importedName.IsPlural)
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Plural",
                    Culture = importedName.Culture,
                    OldValue = localName.IsPlural ? "Yes" : "No",
                    NewValue = importedName.IsPlural ? "Yes" : "No",
                    TranslateValues = true
                });
            }
        }

        // Local names whose Id is missing from the package become Removed rows. This matches
        // RemoveInstrumentChildrenAbsentFromPackage in ApplyAsync.
        foreach (var localName in locals)
        {
            if (importedById.ContainsKey(localName.Id)) continue;
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Name",
                Culture = localName.Culture,
                OldValue = localName.Name,
                Kind = SettingsImportFieldChangeKind.Removed
            });
        }
    }

    /// <summary>
    /// Runs the same two-pass comparison as AddNameChanges for abbreviations, using
    /// DefaultAbbreviation rows and with no plural flag to compare.
    /// </summary>
    private static void AddAbbreviationChanges(
        ICollection<SettingsImportFieldChange> changes,
        IEnumerable<InstrumentAbbreviation> localAbbreviations,
        IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        var locals = localAbbreviations.ToArray();
        var imported = importedAbbreviations.ToArray();
        foreach (var culture in locals.Select(item => item.Culture)
                     .Concat(imported.Select(item => item.Culture))
                     .Distinct(StringComparer.Ordinal)
                     .OrderBy(culture => culture, StringComparer.Ordinal))
        {
            var local = locals.FirstOrDefault(item => item.Culture == culture && item.IsDefault);
            var importedDefault = imported.FirstOrDefault(item => item.Culture == culture && item.IsDefault);
            if (local?.Id != importedDefault?.Id ||
                !string.Equals(local?.Name, importedDefault?.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "DefaultAbbreviation",
                    Culture = culture,
                    OldValue = local?.Name,
                    NewValue = importedDefault?.Name
                });
            }
        }

        var localById = locals.ToDictionary(item => item.Id);
        var importedById = imported.ToDictionary(item => item.Id);
        foreach (var importedAbbreviation in imported)
        {
            if (!localById.TryGetValue(importedAbbreviation.Id, out var localAbbreviation))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Abbreviation",
                    Culture = importedAbbreviation.Culture,
                    NewValue = importedAbbreviation.Name,
                    Kind = SettingsImportFieldChangeKind.Added
                });
                continue;
            }

            if (!string.Equals(localAbbreviation.Name, importedAbbreviation.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Abbreviation",
                    Culture = importedAbbreviation.Culture,
                    OldValue = localAbbreviation.Name,
                    NewValue = importedAbbreviation.Name
                });
            }

            if (!string.Equals(localAbbreviation.Culture, importedAbbreviation.Culture, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Language",
                    OldValue = localAbbreviation.Culture,
                    NewValue = importedAbbreviation.Culture
                });
            }
        }

        foreach (var localAbbreviation in locals)
        {
            if (importedById.ContainsKey(localAbbreviation.Id)) continue;
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Abbreviation",
                Culture = localAbbreviation.Culture,
                OldValue = localAbbreviation.Name,
                Kind = SettingsImportFieldChangeKind.Removed
            });
        }
    }

    /// <summary>
    /// With preferImported and an imported match, returns the imported legacy name. Otherwise it
    /// tries the local English default, any local English name, the first local name, the imported
    /// legacy name, and finally the Id as text.
    /// </summary>
    private static string GetFamilyDisplayName(
        Guid id,
        IEnumerable<Family> localFamilies,
        IEnumerable<FamilyDto> importedFamilies,
        bool preferImported)
    {
        var imported = importedFamilies.FirstOrDefault(family => family.Id == id);
        var local = localFamilies.FirstOrDefault(family => family.Id == id);
        if (preferImported && imported != null) return GetLegacyName(imported.Names);
        return local?.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)?.Name ??
               local?.Names.FirstOrDefault(name => name.Culture == "en")?.Name ??
               local?.Names.FirstOrDefault()?.Name ??
               (imported != null ? GetLegacyName(imported.Names) : id.ToString());
    }

    /// <summary>
    /// Resolves section labels with the same fallback chain as GetFamilyDisplayName.
    /// </summary>
    private static string GetSectionDisplayName(
        Guid id,
        IEnumerable<Section> localSections,
        IEnumerable<SectionDto> importedSections,
        bool preferImported)
    {
        var imported = importedSections.FirstOrDefault(section => section.Id == id);
        var local = localSections.FirstOrDefault(section => section.Id == id);
        if (preferImported && imported != null) return GetLegacyName(imported.Names);
        return local?.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)?.Name ??
               local?.Names.FirstOrDefault(name => name.Culture == "en")?.Name ??
               local?.Names.FirstOrDefault()?.Name ??
               (imported != null ? GetLegacyName(imported.Names) : id.ToString());
    }

    /// <summary>
    /// Deletes the instrument's names and abbreviations whose Ids the package does not list.
    /// ToArray takes a snapshot first, because the loop removes from the same collection it
    /// filters. Each child is removed from both its DbSet and the navigation collection.
    /// </summary>
    private static void RemoveInstrumentChildrenAbsentFromPackage(
        ApplicationDbContext context,
        Instrument localInstrument,
        InstrumentDto importedInstrument)
    {
        var importedNameIds = importedInstrument.Names.Select(name => name.Id).ToHashSet();
        var importedAbbreviationIds = importedInstrument.Abbreviations.Select(abbreviation => abbreviation.Id)
            .ToHashSet();
        foreach (var name in localInstrument.Names.Where(name => !importedNameIds.Contains(name.Id)).ToArray())
        {
            context.InstrumentNames.Remove(name);
            localInstrument.Names.Remove(name);
        }

        foreach (var abbreviation in localInstrument.Abbreviations
                     .Where(abbreviation => !importedAbbreviationIds.Contains(abbreviation.Id))
                     .ToArray())
        {
            context.InstrumentAbbreviations.Remove(abbreviation);
            localInstrument.Abbreviations.Remove(abbreviation);
        }
    }

    /// <summary>
    /// Builds an item without field changes. Its Domain always comes from this handler.
    /// </summary>
    private void AddPlanItem(
        ICollection<SettingsImportPlanItem> items,
        SettingsImportAction action,
        string descriptionKey,
        params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = descriptionParameters
        });
    }

    /// <summary>
    /// Returns true when the stored Name differs from the imported legacy name, or when
    /// DisplayIndex differs. Otherwise it checks the imported names one way only.
    /// </summary>
    private static bool HasFamilyChanges(Family localFamily, FamilyDto importedFamily)
    {
        if (!string.Equals(localFamily.Name, GetLegacyName(importedFamily.Names), StringComparison.Ordinal) ||
            localFamily.DisplayIndex != importedFamily.DisplayIndex) return true;
        return ImportedNamesDiffer(localFamily.Names, importedFamily.Names);
    }

    /// <summary>
    /// Returns true on a different LegacyName, family, SectionWithinOrchestraIndex or
    /// SectionDisplayIndex. Otherwise it returns true when any imported name or abbreviation is new
    /// or differs.
    /// </summary>
    private static bool HasSectionChanges(Section localSection, SectionDto importedSection)
    {
        if (!string.Equals(localSection.LegacyName, GetLegacyName(importedSection.Names), StringComparison.Ordinal) ||
            localSection.FamilyId != importedSection.FamilyId ||
            localSection.SectionWithinOrchestraIndex != importedSection.SectionWithinOrchestraIndex ||
            localSection.SectionDisplayIndex != importedSection.SectionDisplayIndex) return true;
        return ImportedNamesDiffer(localSection.Names, importedSection.Names) ||
               ImportedAbbreviationsDiffer(localSection.Abbreviations, importedSection.Abbreviations);
    }

    /// <summary>
    /// Projects FamilyName rows into LocalizedNameState, so one comparison serves both families and
    /// sections.
    /// </summary>
    private static bool ImportedNamesDiffer(
        IEnumerable<FamilyName> localNames,
        IEnumerable<LocalizedNameDto> importedNames) =>
        ImportedNamesDiffer(localNames.Select(name => new LocalizedNameState(
            name.Id, name.Name, name.Culture, name.IsDefault, name.IsPlural)), importedNames);

    private static bool ImportedNamesDiffer(
        IEnumerable<SectionName> localNames,
        IEnumerable<LocalizedNameDto> importedNames) =>
        ImportedNamesDiffer(localNames.Select(name => new LocalizedNameState(
            name.Id, name.Name, name.Culture, name.IsDefault, name.IsPlural)), importedNames);

    /// <summary>
    /// Checks imported entries only. An imported Id missing locally, or any differing field,
    /// returns true. Local names absent from the package leave the result false, and ToDictionary
    /// throws if local Ids repeat.
    /// </summary>
    private static bool ImportedNamesDiffer(
        IEnumerable<LocalizedNameState> localNames,
        IEnumerable<LocalizedNameDto> importedNames)
    {
        var byId = localNames.ToDictionary(name => name.Id);
        return importedNames.Any(imported =>
            !byId.TryGetValue(imported.Id, out var local) ||
            !string.Equals(local.Name, imported.Name, StringComparison.Ordinal) ||
            !string.Equals(local.Culture, imported.Culture, StringComparison.Ordinal) ||
            local.IsDefault != imported.IsDefault ||
            local.IsPlural != imported.IsPlural);
    }

    /// <summary>
    /// Runs the same one-way check for section abbreviations, without IsPlural.
    /// </summary>
    private static bool ImportedAbbreviationsDiffer(
        IEnumerable<SectionAbbreviation> localAbbreviations,
        IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        var byId = localAbbreviations.ToDictionary(abbreviation => abbreviation.Id);
        return importedAbbreviations.Any(imported =>
            !byId.TryGetValue(imported.Id, out var local) ||
            !string.Equals(local.Name, imported.Name, StringComparison.Ordinal) ||
            !string.Equals(local.Culture, imported.Culture, StringComparison.Ordinal) ||
            local.IsDefault != imported.IsDefault);
    }

    /// <summary>
    /// Holds the five name fields the comparison needs, independent of the entity type they came
    /// from.
    /// </summary>
    private sealed record LocalizedNameState(
        Guid Id,
        string Name,
        string Culture,
        bool IsDefault,
        bool IsPlural);

    /// <summary>
    /// Picks the English default name, then any English name, then the first name. For example, a
    /// German default plus an English non-default name gives the English one. An empty list gives
    /// an empty string.
    /// </summary>
    private static string GetLegacyName(IEnumerable<LocalizedNameDto> names)
    {
        var selected = names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault) ??
                       names.FirstOrDefault(name => name.Culture == "en") ?? names.FirstOrDefault();
        return selected?.Name ?? string.Empty;
    }

    /// <summary>
    /// Uses the same English-first choice over stored names, but falls back to the Id text instead
    /// of an empty string.
    /// </summary>
    private static string GetLocalFamilyDisplayName(Family family)
    {
        var selected = family.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault) ??
                       family.Names.FirstOrDefault(name => name.Culture == "en") ?? family.Names.FirstOrDefault();
        return selected?.Name ?? family.Id.ToString();
    }

    private static string GetLocalSectionDisplayName(Section section)
    {
        var selected = section.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault) ??
                       section.Names.FirstOrDefault(name => name.Culture == "en") ?? section.Names.FirstOrDefault();
        return selected?.Name ?? section.Id.ToString();
    }

    private static string GetLocalInstrumentDisplayName(Instrument instrument)
    {
        var selected = instrument.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault) ??
                       instrument.Names.FirstOrDefault(name => name.Culture == "en") ?? instrument.Names.FirstOrDefault();
        return selected?.Name ?? instrument.Id.ToString();
    }

    /// <summary>
    /// Matches names by Id. A missing name is created and attached to both the navigation and the
    /// DbSet, and every matched or new name has all four fields overwritten. Names not in the
    /// package are never removed here.
    /// </summary>
    private static void UpsertFamilyNames(
        ApplicationDbContext context,
        Family family,
        IEnumerable<LocalizedNameDto> importedNames)
    {
        foreach (var importedName in importedNames)
        {
            var name = family.Names.FirstOrDefault(item => item.Id == importedName.Id);
            if (name == null)
            {
                name = new FamilyName { Id = importedName.Id, FamilyId = family.Id };
                family.Names.Add(name);
                context.Set<FamilyName>().Add(name);
            }

            name.Name = importedName.Name;
            name.Culture = importedName.Culture;
            name.IsDefault = importedName.IsDefault;
            name.IsPlural = importedName.IsPlural;
        }
    }

    /// <summary>
    /// Upserts section names the same way as UpsertFamilyNames, keeping section names that the
    /// package does not mention.
    /// </summary>
    private static void UpsertSectionNames(
        ApplicationDbContext context,
        Section section,
        IEnumerable<LocalizedNameDto> importedNames)
    {
        foreach (var importedName in importedNames)
        {
            var name = section.Names.FirstOrDefault(item => item.Id == importedName.Id);
            if (name == null)
            {
                name = new SectionName { Id = importedName.Id, SectionId = section.Id };
                section.Names.Add(name);
                context.Set<SectionName>().Add(name);
            }

            name.Name = importedName.Name;
            name.Culture = importedName.Culture;
            name.IsDefault = importedName.IsDefault;
            name.IsPlural = importedName.IsPlural;
        }
    }

    /// <summary>
    /// Upserts section abbreviations by Id, overwriting Name, Culture and IsDefault. It never
    /// removes an abbreviation.
    /// </summary>
    private static void UpsertSectionAbbreviations(
        ApplicationDbContext context,
        Section section,
        IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            var abbreviation = section.Abbreviations.FirstOrDefault(item => item.Id == importedAbbreviation.Id);
            if (abbreviation == null)
            {
                abbreviation = new SectionAbbreviation { Id = importedAbbreviation.Id, SectionId = section.Id };
                section.Abbreviations.Add(abbreviation);
                context.Set<SectionAbbreviation>().Add(abbreviation);
            }

            abbreviation.Name = importedAbbreviation.Name;
            abbreviation.Culture = importedAbbreviation.Culture;
            abbreviation.IsDefault = importedAbbreviation.IsDefault;
        }
    }

    /// <summary>
    /// For instruments, the names missing from the package are already gone by this point because
    /// RemoveInstrumentChildrenAbsentFromPackage runs first.
    /// </summary>
    private static void UpsertInstrumentNames(
        ApplicationDbContext context,
        Instrument instrument,
        IEnumerable<LocalizedNameDto> importedNames)
    {
        foreach (var importedName in importedNames)
        {
            var name = instrument.Names.FirstOrDefault(item => item.Id == importedName.Id);
            if (name == null)
            {
                name = new InstrumentName { Id = importedName.Id, InstrumentId = instrument.Id };
                instrument.Names.Add(name);
                context.Set<InstrumentName>().Add(name);
            }

            name.Name = importedName.Name;
            name.Culture = importedName.Culture;
            name.IsDefault = importedName.IsDefault;
            name.IsPlural = importedName.IsPlural;
        }
    }

    /// <summary>
    /// Upserts instrument abbreviations the same way as instrument names, with no plural flag.
    /// </summary>
    private static void UpsertInstrumentAbbreviations(
        ApplicationDbContext context,
        Instrument instrument,
        IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            var abbreviation = instrument.Abbreviations.FirstOrDefault(item => item.Id == importedAbbreviation.Id);
            if (abbreviation == null)
            {
                abbreviation = new InstrumentAbbreviation
                    { Id = importedAbbreviation.Id, InstrumentId = instrument.Id };
                instrument.Abbreviations.Add(abbreviation);
                context.Set<InstrumentAbbreviation>().Add(abbreviation);
            }

            abbreviation.Name = importedAbbreviation.Name;
            abbreviation.Culture = importedAbbreviation.Culture;
            abbreviation.IsDefault = importedAbbreviation.IsDefault;
        }
    }

    /// <summary>
    /// Returns one row per difference in family, the two indexes, names and abbreviations. An empty
    /// list makes the section Unchanged.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetSectionFieldChanges(
        Section local,
        SectionDto imported,
        IEnumerable<Family> localFamilies,
        IEnumerable<FamilyDto> importedFamilies)
    {
        var changes = new List<SettingsImportFieldChange>();
        if (local.FamilyId != imported.FamilyId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Family",
                OldValue = GetFamilyDisplayName(local.FamilyId, localFamilies, importedFamilies, false),
                NewValue = GetFamilyDisplayName(imported.FamilyId, localFamilies, importedFamilies, true)
            });
        }

        if (local.SectionWithinOrchestraIndex != imported.SectionWithinOrchestraIndex)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "SectionNumber",
                OldValue = local.SectionWithinOrchestraIndex.ToString(CultureInfo.InvariantCulture),
                NewValue = imported.SectionWithinOrchestraIndex.ToString(CultureInfo.InvariantCulture),
                IsPreformatted = true
            });
        }

        if (local.SectionDisplayIndex != imported.SectionDisplayIndex)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "DisplayOrder",
                OldValue = local.SectionDisplayIndex.ToString(CultureInfo.InvariantCulture),
                NewValue = imported.SectionDisplayIndex.ToString(CultureInfo.InvariantCulture),
                IsPreformatted = true
            });
        }

        AddSectionNameChanges(changes, local.Names, imported.Names);
        AddSectionAbbreviationChanges(changes, local.Abbreviations, imported.Abbreviations);
        var newLegacyName = GetLegacyName(imported.Names);
        // The LegacyName row is added only when no other row was found. A LegacyName difference on
        // its own still marks the section Update, but alongside other rows it is not listed.
        if (changes.Count == 0 &&
            !string.Equals(local.LegacyName, newLegacyName, StringComparison.Ordinal))
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Section",
                OldValue = local.LegacyName,
                NewValue = newLegacyName
            });
        }

        return changes;
    }

    /// <summary>
    /// One-way comparison: local names missing from the package produce no row, matching
    /// ApplyAsync, which keeps them. A new name adds a Name row plus Added rows for Default and
    /// Plural.
    /// </summary>
    private static void AddSectionNameChanges(
        ICollection<SettingsImportFieldChange> changes,
        IEnumerable<SectionName> localNames,
        IEnumerable<LocalizedNameDto> importedNames)
    {
        var localById = localNames.ToDictionary(name => name.Id);
        foreach (var importedName in importedNames)
        {
            if (!localById.TryGetValue(importedName.Id, out var localName))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Name",
                    Culture = importedName.Culture,
                    NewValue = importedName.Name,
                    Kind = SettingsImportFieldChangeKind.Added
                });
                AddSectionAddedBoolean(changes, "Default", importedName.Culture, importedName.IsDefault);
                AddSectionAddedBoolean(changes, "Plural", importedName.Culture, importedName.IsPlural);
                continue;
            }

            AddSectionStringChange(changes, "Name", localName.Name, importedName.Name, importedName.Culture);
            AddSectionCultureChange(changes, localName.Culture, importedName.Culture);
            AddSectionBooleanChange(changes, "Default", localName.IsDefault, importedName.IsDefault, importedName.Culture);
            AddSectionBooleanChange(changes, "Plural", localName.IsPlural, importedName.IsPlural, importedName.Culture);
        }
    }

    /// <summary>
    /// Applies the same one-way rules to abbreviations. A new abbreviation gets an Added Default
    /// row only.
    /// </summary>
    private static void AddSectionAbbreviationChanges(
        ICollection<SettingsImportFieldChange> changes,
        IEnumerable<SectionAbbreviation> localAbbreviations,
        IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        var localById = localAbbreviations.ToDictionary(abbreviation => abbreviation.Id);
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            if (!localById.TryGetValue(importedAbbreviation.Id, out var localAbbreviation))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Abbreviation",
                    Culture = importedAbbreviation.Culture,
                    NewValue = importedAbbreviation.Name,
                    Kind = SettingsImportFieldChangeKind.Added
                });
                AddSectionAddedBoolean(changes, "Default", importedAbbreviation.Culture, importedAbbreviation.IsDefault);
                continue;
            }

            AddSectionStringChange(changes, "Abbreviation", localAbbreviation.Name,
                importedAbbreviation.Name, importedAbbreviation.Culture);
            AddSectionCultureChange(changes, localAbbreviation.Culture, importedAbbreviation.Culture);
            AddSectionBooleanChange(changes, "Default", localAbbreviation.IsDefault,
                importedAbbreviation.IsDefault, importedAbbreviation.Culture);
        }
    }

    private static void AddSectionStringChange(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        string oldValue,
        string newValue,
        string culture)
    {
        // Uses ordinal comparison, so differences in case or accents count as changes.
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal)) return;
        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            Culture = culture,
            OldValue = oldValue,
            NewValue = newValue
        });
    }

    private static void AddSectionCultureChange(
        ICollection<SettingsImportFieldChange> changes,
        string oldCulture,
        string newCulture)
    {
        // A Language row is marked IsPreformatted and carries no Culture, since the culture is the
        // value itself.
        if (string.Equals(oldCulture, newCulture, StringComparison.Ordinal)) return;
        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = "Language",
            OldValue = oldCulture,
            NewValue = newCulture,
            IsPreformatted = true
        });
    }

    private static void AddSectionBooleanChange(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        bool oldValue,
        bool newValue,
        string culture)
    {
        // Adds no row when the flags match. Otherwise the values are the literal strings "Yes" and
        // "No", with TranslateValues set.
        if (oldValue == newValue) return;
        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            Culture = culture,
            OldValue = oldValue ? "Yes" : "No",
            NewValue = newValue ? "Yes" : "No",
            TranslateValues = true
        });
    }

    private static void AddSectionAddedBoolean(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        string culture,
        bool value)
    {
        // Reports a flag on a newly added name or abbreviation. It has a NewValue only, and Kind
        // is Added.
        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            Culture = culture,
            NewValue = value ? "Yes" : "No",
            TranslateValues = true,
            Kind = SettingsImportFieldChangeKind.Added
        });
    }
}
