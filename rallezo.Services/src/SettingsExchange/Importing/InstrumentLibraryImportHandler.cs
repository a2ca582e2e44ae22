/*
 * Builds a preview of an instrument library import and then writes it into the database through
 * Entity Framework Core. PlanAsync reads untracked snapshots of ensembles, families, sections and
 * instruments and compares each package entry with the local one by id. It produces plan items and
 * reference errors without writing anything. ApplyAsync goes through the same kinds in a fixed
 * order: ensembles, then families, then sections, then instruments, saving after each stage so
 * later stages can find what earlier ones added. Both paths pass every package section id through
 * the ImportedSectionIds resolver and share PlacedAsImported, so the preview shows the section
 * order that apply writes.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Globalization;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.SettingsExchange.Models;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Handles the InstrumentsAndSections domain of a settings package. The static helpers below hold
/// no state, and the only instance data they read is the Domain property stamped onto every plan
/// item.
/// </summary>
public sealed class InstrumentLibraryImportHandler : ISettingsImportHandler
{
    public SettingsPackageContentType Domain => SettingsPackageContentType.InstrumentsAndSections;

    public int Order => 50;

    /// <summary>
    /// Produces the preview for this domain. A reference problem becomes an entry in Errors, and
    /// the offending section or instrument gets no plan item. Every other package entry is
    /// classified as Create, Update or Unchanged by matching ids. Local entries absent from the
    /// package are listed as Retain, since nothing is ever deleted at this level.
    /// </summary>
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.InstrumentLibrary;
        // A package without an instrument library yields an empty plan with no errors, so this
        // domain adds nothing to the preview.
        if (imported is null)
        {
            return new SettingsImportDomainPlan { Domain = Domain, Items = [] };
        }

        var importedInstrumentIds = imported.Instruments.Select(instrument => instrument.Id).ToArray();
        // Duplicate instrument ids stop planning at once with a single error and no items. For
        // example, ids A, B, A give three entries but only two distinct values.
        if (importedInstrumentIds.Distinct().Count() != importedInstrumentIds.Length)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = [],
                Errors = [new SettingsImportIssue { Severity = SettingsImportIssueSeverity.Error, MessageKey = "SettingsImportDuplicateInstrumentIds" }]
            };
        }

        // AsNoTracking keeps these rows out of the change tracker, so planning only compares and
        // leaves nothing pending for a later save.
        var localEnsembles = await context.DbContext.Ensembles.AsNoTracking().Include(ensemble => ensemble.Names).ToArrayAsync(cancellationToken);
        var localFamilies = await context.DbContext.Families.AsNoTracking().Include(family => family.Names).ToArrayAsync(cancellationToken);
        // AsSplitQuery loads the two child collections in separate queries. A single joined result
        // would repeat each section row once for every pairing of its names and abbreviations.
        var localSections = await context.DbContext.Sections.AsNoTracking().Include(section => section.Names).Include(section => section.Abbreviations).AsSplitQuery().ToArrayAsync(cancellationToken);
        var localInstruments = await context.DbContext.Instruments.AsNoTracking().Include(instrument => instrument.Names).Include(instrument => instrument.Abbreviations).Include(instrument => instrument.Memberships).AsSplitQuery().ToArrayAsync(cancellationToken);
        // Package section ids are always passed through this resolver before they are compared
        // with local section ids. ApplyAsync builds the same resolver again.
        var sectionIds = await ImportedSectionIds.ForAsync(context.DbContext, context.Package, cancellationToken);
        var items = new List<SettingsImportPlanItem>();
        var errors = new List<SettingsImportIssue>();

        var importedEnsembleIds = imported.Ensembles.Select(ensemble => ensemble.Id).ToHashSet();
        // An ensemble counts as known if it exists locally or arrives in the same package, so a
        // new section may reference a new ensemble. The same union is built for families and
        // sections below.
        var knownEnsembleIds = localEnsembles.Select(ensemble => ensemble.Id).Concat(importedEnsembleIds).ToHashSet();
        foreach (var importedEnsemble in imported.Ensembles)
        {
            var displayName = EnsembleName(importedEnsemble.Names);
            var localEnsemble = localEnsembles.FirstOrDefault(ensemble => ensemble.Id == importedEnsemble.Id);
            if (localEnsemble is null)
            {
                AddPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanEnsembleWillBeAdded", displayName);
            }
            else if (!localEnsemble.IsBuiltIn && EnsembleNamesDiffer(localEnsemble, importedEnsemble))
            {
                // Built-in ensembles are always reported as unchanged, even when their names
                // differ, because ImportEnsemblesAsync leaves their names untouched.
                AddPlanItem(items, SettingsImportAction.Update, "SettingsImportPlanEnsembleWillChange", displayName);
            }
            else
            {
                AddPlanItem(items, SettingsImportAction.Unchanged, "SettingsImportPlanEnsembleUnchanged", displayName);
            }
        }

        // Retained ensembles are listed only when the package carries at least one ensemble. A
        // library with no ensembles reports none as retained, whereas local families, sections and
        // instruments are always listed.
        foreach (var localEnsemble in localEnsembles.Where(ensemble => imported.Ensembles.Count > 0 && !importedEnsembleIds.Contains(ensemble.Id)))
        {
            // Builds a culture-to-name map from the local default names, taking the first default
            // in each culture. EnsembleName can then pick the English one or fall back in the same
            // way it does for package names.
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanEnsembleRetained", EnsembleName(localEnsemble.Names.Where(name => name.IsDefault).GroupBy(name => name.Culture).ToDictionary(group => group.Key, group => group.First().Name)));
        }

        var importedFamilyIds = imported.Families.Select(family => family.Id).ToHashSet();
        var knownFamilyIds = localFamilies.Select(family => family.Id).Concat(importedFamilyIds).ToHashSet();
        foreach (var importedFamily in imported.Families)
        {
            var localFamily = localFamilies.FirstOrDefault(family => family.Id == importedFamily.Id);
            // GetLegacyName prefers the English default name, then any English name, then the
            // first name, so a family with no names is shown as an empty string.
            var displayName = GetLegacyName(importedFamily.Names);
            if (localFamily is null)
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

        foreach (var localFamily in localFamilies.Where(family => !importedFamilyIds.Contains(family.Id)))
        {
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanFamilyRetained", GetLocalFamilyDisplayName(localFamily));
        }

        // Resolved ids are used here so that a package section mapped onto an existing local
        // section is not also listed as retained.
        var importedSectionIds = imported.Sections.Select(section => sectionIds.Resolve(section.Id)).ToHashSet();
        var knownSectionIds = localSections.Select(section => section.Id).Concat(importedSectionIds).ToHashSet();
        // Computes once the display index and section number each affected section will end up
        // with, so the comparisons below match what ApplyAsync writes.
        var placed = PlacedAsImported(imported, localSections, sectionIds);
        foreach (var importedSection in imported.Sections)
        {
            var displayName = GetLegacyName(importedSection.Names);
            // The family check runs before the ensemble check, so a section missing both reports
            // only the family error. A skipped section produces no plan item. Instruments pointing
            // at it still pass the membership check below, because its id is in knownSectionIds.
            if (!knownFamilyIds.Contains(importedSection.FamilyId))
            {
                errors.Add(new SettingsImportIssue { Severity = SettingsImportIssueSeverity.Error, MessageKey = "SettingsImportSectionReferencesMissingFamily", MessageParameters = [displayName] });
                continue;
            }

            if (!knownEnsembleIds.Contains(importedSection.EnsembleId))
            {
                errors.Add(new SettingsImportIssue { Severity = SettingsImportIssueSeverity.Error, MessageKey = "SettingsImportSectionReferencesMissingEnsemble", MessageParameters = [displayName] });
                continue;
            }

            var localSection = localSections.FirstOrDefault(section => section.Id == sectionIds.Resolve(importedSection.Id));
            if (localSection is null)
            {
                AddNamedPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanSectionWillBeAdded", displayName);
            }
            else
            {
                // A section with no entry in placed is compared against its own package indexes.
                // Only ensembles that have a local extra section outside the package get
                // recalculated positions.
                var fieldChanges = GetSectionFieldChanges(localSection, importedSection, placed.GetValueOrDefault(localSection.Id, (importedSection.SectionDisplayIndex, importedSection.SectionWithinOrchestraIndex)), localFamilies, imported.Families);
                items.Add(new SettingsImportPlanItem
                {
                    Domain = Domain,
                    Action = fieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                    DescriptionKey = fieldChanges.Count > 0 ? "SettingsImportPlanSectionWillChange" : "SettingsImportPlanSectionUnchanged",
                    DescriptionParameters = [GetLocalSectionDisplayName(localSection)],
                    LiteralParameters = true,
                    FieldChanges = fieldChanges
                });
            }
        }

        foreach (var localSection in localSections.Where(section => !importedSectionIds.Contains(section.Id)))
        {
            AddNamedPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanSectionRetained", GetLocalSectionDisplayName(localSection));
        }

        var importedInstrumentIdSet = importedInstrumentIds.ToHashSet();
        foreach (var importedInstrument in imported.Instruments)
        {
            var importedDisplayName = GetLegacyName(importedInstrument.Names);
            if (!knownFamilyIds.Contains(importedInstrument.FamilyId))
            {
                errors.Add(new SettingsImportIssue { Severity = SettingsImportIssueSeverity.Error, MessageKey = "SettingsImportInstrumentReferencesMissingFamily", MessageParameters = [importedDisplayName] });
                continue;
            }

            // Every membership must resolve to a section known locally or in the package. A single
            // unresolved membership rejects the whole instrument with one error.
            if (importedInstrument.Memberships.Any(membership => !knownSectionIds.Contains(sectionIds.Resolve(membership.SectionId))))
            {
                errors.Add(new SettingsImportIssue { Severity = SettingsImportIssueSeverity.Error, MessageKey = "SettingsImportInstrumentReferencesMissingSection", MessageParameters = [importedDisplayName] });
                continue;
            }

            var localInstrument = localInstruments.FirstOrDefault(instrument => instrument.Id == importedInstrument.Id);
            if (localInstrument is null)
            {
                AddNamedPlanItem(items, SettingsImportAction.Create, "SettingsImportPlanInstrumentWillBeAdded", importedDisplayName);
            }
            else
            {
                // The field changes cover family, added memberships, UIC, and name and
                // abbreviation differences. An empty list turns the item into Unchanged.
                var fieldChanges = GetInstrumentFieldChanges(localInstrument, importedInstrument, localFamilies, imported.Families, localSections, imported.Sections, sectionIds);
                items.Add(new SettingsImportPlanItem
                {
                    Domain = Domain,
                    Action = fieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                    DescriptionKey = fieldChanges.Count > 0 ? "SettingsImportPlanInstrumentWillChange" : "SettingsImportPlanInstrumentUnchanged",
                    DescriptionParameters = [GetLocalInstrumentDisplayName(localInstrument)],
                    LiteralParameters = true,
                    FieldChanges = fieldChanges
                });
            }
        }

        foreach (var localInstrument in localInstruments.Where(instrument => !importedInstrumentIdSet.Contains(instrument.Id)))
        {
            AddNamedPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanInstrumentRetained", GetLocalInstrumentDisplayName(localInstrument));
        }

        // Errors are returned beside the items rather than thrown, so the caller decides whether
        // the import may go ahead.
        return new SettingsImportDomainPlan { Domain = Domain, Items = items, Errors = errors };
    }

    /// <summary>
    /// Writes the package into the tracked context, and the stage order matters. Ensembles are
    /// saved first so new sections can query them, and families come before sections. Sections come
    /// before instruments so that sectionEnsembles covers new sections. Role sections for new
    /// ensembles are added only after instruments are saved. Any reference that cannot be resolved
    /// throws InvalidDataException.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.InstrumentLibrary;
        if (imported is null)
        {
            return;
        }

        var importedInstrumentIds = imported.Instruments.Select(instrument => instrument.Id).ToArray();
        if (importedInstrumentIds.Distinct().Count() != importedInstrumentIds.Length)
        {
            // Apply throws where planning reported an error, so duplicate ids are rejected before
            // any write even if the package was never planned.
            throw new InvalidDataException("The imported instrument library contains duplicate instrument IDs.");
        }

        var sectionIds = await ImportedSectionIds.ForAsync(context.DbContext, context.Package, cancellationToken);
        // Returns the ids of the ensembles created by this import; they are used at the end to add
        // role sections.
        var addedEnsembleIds = await ImportEnsemblesAsync(context, imported, cancellationToken);

        // Loaded with tracking, so the property changes below are saved by the next
        // SaveChangesAsync. Newly created families are appended to this list so the section and
        // instrument checks see them.
        var localFamilies = await context.DbContext.Families.Include(family => family.Names).ToListAsync(cancellationToken);
        foreach (var importedFamily in imported.Families)
        {
            var localFamily = localFamilies.FirstOrDefault(family => family.Id == importedFamily.Id);
            if (localFamily is null)
            {
                localFamily = new Family { Id = importedFamily.Id, Name = GetLegacyName(importedFamily.Names) };
                context.DbContext.Families.Add(localFamily);
                localFamilies.Add(localFamily);
            }

            // Existing families are overwritten with the package display index and names. Name is
            // set to the same legacy pick used for new families.
            localFamily.DisplayIndex = importedFamily.DisplayIndex;
            localFamily.Name = GetLegacyName(importedFamily.Names);
            UpsertFamilyNames(context.DbContext, localFamily, importedFamily.Names);
        }

        // Persists families and their names before the section pass, which may create sections
        // that point at these families.
        await context.DbContext.SaveChangesAsync(cancellationToken);

        var localSections = await context.DbContext.Sections.Include(section => section.Names).Include(section => section.Abbreviations).AsSplitQuery().ToListAsync(cancellationToken);
        foreach (var importedSection in imported.Sections)
        {
            // Checked against the in-memory list, which holds both stored and newly added
            // families.
            if (!localFamilies.Any(family => family.Id == importedSection.FamilyId))
            {
                throw new InvalidDataException($"The imported section '{importedSection.Id}' references family '{importedSection.FamilyId}', which could not be resolved.");
            }

            var localSection = localSections.FirstOrDefault(section => section.Id == sectionIds.Resolve(importedSection.Id));
            if (localSection is null)
            {
                // This check is needed only for new sections. It runs as a database query and
                // finds newly imported ensembles because ImportEnsemblesAsync has already saved
                // them.
                if (!await context.DbContext.Ensembles.AnyAsync(ensemble => ensemble.Id == importedSection.EnsembleId, cancellationToken))
                {
                    throw new InvalidDataException($"The imported section '{importedSection.Id}' references ensemble '{importedSection.EnsembleId}', which could not be resolved.");
                }

                // New sections are never built-in, and SectionNamingGroupId comes from
                // DefaultGroupIdAsync for the section's ensemble.
                localSection = new Section
                {
                    Id = importedSection.Id,
                    LegacyName = GetLegacyName(importedSection.Names),
                    EnsembleId = importedSection.EnsembleId,
                    Role = importedSection.Role,
                    Kind = importedSection.Kind,
                    FamilyId = importedSection.FamilyId,
                    IsBuiltIn = false,
                    SectionNamingGroupId = await rallezo.Services.FileNaming.SectionNamingGroupService.DefaultGroupIdAsync(context.DbContext, importedSection.EnsembleId, cancellationToken)
                };
                context.DbContext.Sections.Add(localSection);
                // Added to localSections so the placement step and the sectionEnsembles map
                // include it.
                localSections.Add(localSection);
                // Called only for sections created here, after the section has been added to the
                // context.
                await rallezo.Services.InstrumentsAndSections.SectionsService.AddPrintDefaultAsync(context.DbContext, localSection);
            }

            // Every matched section takes the package indexes, non-orchestral ones included.
            // IsEnabled is taken over only for orchestral sections.
            localSection.SectionWithinOrchestraIndex = importedSection.SectionWithinOrchestraIndex;
            localSection.SectionDisplayIndex = importedSection.SectionDisplayIndex;
            if (localSection.Role == SectionRole.None)
            {
                localSection.IsEnabled = importedSection.IsEnabled;
            }

            // An existing non-orchestral section keeps its own family, kind, legacy name, names
            // and abbreviations. Only orchestral sections and sections created in this run receive
            // them from the package, and the Added state identifies the latter.
            if (localSection.Role != SectionRole.None && context.DbContext.Entry(localSection).State != EntityState.Added)
            {
                continue;
            }

            localSection.FamilyId = importedSection.FamilyId;
            localSection.Kind = importedSection.Kind;
            localSection.LegacyName = GetLegacyName(importedSection.Names);
            UpsertSectionNames(context.DbContext, localSection, importedSection.Names);
            UpsertSectionAbbreviations(context.DbContext, localSection, importedSection.Abbreviations);
        }

        // Runs after the loop so the indexes written above are overridden for ensembles that have
        // a local extra section. It uses the same placement that PlanAsync showed.
        foreach (var (sectionId, (displayIndex, number)) in PlacedAsImported(imported, localSections, sectionIds))
        {
            var section = localSections.First(s => s.Id == sectionId);
            section.SectionDisplayIndex = displayIndex;
            section.SectionWithinOrchestraIndex = number;
        }

        await context.DbContext.SaveChangesAsync(cancellationToken);
        // Maps every section, new ones included, to its ensemble. ImportMemberships uses it both
        // to validate section ids and to find memberships in the same ensemble.
        var sectionEnsembles = localSections.ToDictionary(section => section.Id, section => section.EnsembleId);

        var localInstruments = await context.DbContext.Instruments.Include(instrument => instrument.Names).Include(instrument => instrument.Abbreviations).Include(instrument => instrument.Memberships).AsSplitQuery().ToListAsync(cancellationToken);
        foreach (var importedInstrument in imported.Instruments)
        {
            // An instrument with an unknown family throws here. An instrument's sections are
            // checked only later, inside ImportMemberships.
            if (!localFamilies.Any(family => family.Id == importedInstrument.FamilyId))
            {
                throw new InvalidDataException($"The imported instrument '{importedInstrument.Id}' references family '{importedInstrument.FamilyId}', which could not be resolved.");
            }

            var localInstrument = localInstruments.FirstOrDefault(instrument => instrument.Id == importedInstrument.Id);
            if (localInstrument is null)
            {
                // A new instrument starts with only its id. All other fields are set by the shared
                // code below, for new and existing instruments alike.
                localInstrument = new Instrument { Id = importedInstrument.Id };
                context.DbContext.Instruments.Add(localInstrument);
                localInstruments.Add(localInstrument);
            }

            localInstrument.UIC = importedInstrument.Uic;
            localInstrument.FamilyId = importedInstrument.FamilyId;
            // Memberships are merged first. Then names and abbreviations absent from the package
            // are removed, so that the upserts and KeepOnlyImportedDefaults work on the reduced
            // collections.
            ImportMemberships(context.DbContext, localInstrument, importedInstrument, sectionIds, sectionEnsembles);
            RemoveInstrumentChildrenAbsentFromPackage(context.DbContext, localInstrument, importedInstrument);
            UpsertInstrumentNames(context.DbContext, localInstrument, importedInstrument.Names);
            UpsertInstrumentAbbreviations(context.DbContext, localInstrument, importedInstrument.Abbreviations);
        }

        await context.DbContext.SaveChangesAsync(cancellationToken);

        foreach (var ensembleId in addedEnsembleIds)
        {
            // Runs only for ensembles created by this import, and only after instruments are
            // saved, so it sees the final sections and memberships.
            await rallezo.Services.InstrumentsAndSections.RoleSections.AddMissingAsync(context.DbContext, ensembleId, cancellationToken);
        }

        // The default ensemble setting is written only when that ensemble exists after the import;
        // otherwise the current setting stays as it is.
        if (imported.DefaultEnsembleId is Guid defaultEnsembleId && await context.DbContext.Ensembles.AnyAsync(ensemble => ensemble.Id == defaultEnsembleId, cancellationToken))
        {
            await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "InstrumentationSettings.DefaultEnsembleId", defaultEnsembleId, cancellationToken);
        }
    }

    /// <summary>
    /// Creates missing ensembles and updates the default names of existing ensembles that are not
    /// built-in, then saves and returns the created ids. Built-in ensembles are matched but never
    /// changed.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> ImportEnsemblesAsync(SettingsImportContext context, InstrumentLibraryDto imported, CancellationToken cancellationToken)
    {
        var added = new List<Guid>();
        var localEnsembles = await context.DbContext.Ensembles.Include(ensemble => ensemble.Names).ToListAsync(cancellationToken);
        // New ensembles are appended after the highest local DisplayIndex. For local indexes 0, 1
        // and 4, the first new ensemble gets 5 and the next gets 6. With no local ensembles,
        // numbering starts at 0.
        var nextDisplayIndex = localEnsembles.Count == 0 ? 0 : localEnsembles.Max(ensemble => ensemble.DisplayIndex) + 1;
        // The package DisplayIndex only sets the order in which new ensembles receive their
        // appended indexes; it is never stored.
        foreach (var importedEnsemble in imported.Ensembles.OrderBy(ensemble => ensemble.DisplayIndex))
        {
            var localEnsemble = localEnsembles.FirstOrDefault(ensemble => ensemble.Id == importedEnsemble.Id);
            if (localEnsemble is null)
            {
                localEnsemble = new Ensemble { Id = importedEnsemble.Id, DisplayIndex = nextDisplayIndex++, IsBuiltIn = false };
                context.DbContext.Ensembles.Add(localEnsemble);
                localEnsembles.Add(localEnsemble);
                added.Add(localEnsemble.Id);
            }
            else if (localEnsemble.IsBuiltIn)
            {
                continue;
            }

            // Names map a culture to a text. Blank values are skipped, so they never clear an
            // existing name.
            foreach (var (culture, name) in importedEnsemble.Names.Where(name => !string.IsNullOrWhiteSpace(name.Value)))
            {
                // Only the default name of each culture is overwritten, trimmed, and other names
                // of that culture are kept. If the culture has no default, a new default name with
                // a fresh id is added, so ensemble names are matched by culture rather than by
                // package id.
                var existing = localEnsemble.Names.Where(n => n.Culture == culture).ToList();
                var current = existing.FirstOrDefault(n => n.IsDefault);
                if (current is not null)
                {
                    current.Name = name.Trim();
                }
                else
                {
                    var localName = new EnsembleName { Id = Guid.NewGuid(), EnsembleId = localEnsemble.Id, Culture = culture, Name = name.Trim(), IsDefault = true };
                    localEnsemble.Names.Add(localName);
                    context.DbContext.Set<EnsembleName>().Add(localName);
                }
            }
        }

        // Saved here so that ApplyAsync's ensemble existence query for new sections finds these
        // ensembles.
        await context.DbContext.SaveChangesAsync(cancellationToken);
        return added;
    }

    /// <summary>
    /// Adds each package membership the instrument lacks. Adding one removes the instrument's other
    /// memberships in the same ensemble, unless one of them is built-in; in that case the package
    /// membership is dropped instead.
    /// </summary>
    private static void ImportMemberships(ApplicationDbContext context, Instrument localInstrument, InstrumentDto importedInstrument, ImportedSectionIds sectionIds, IReadOnlyDictionary<Guid, Guid> sectionEnsembles)
    {
        foreach (var membership in importedInstrument.Memberships)
        {
            var sectionId = sectionIds.Resolve(membership.SectionId);
            // A section id missing from sectionEnsembles is neither stored nor imported, so apply
            // throws.
            if (!sectionEnsembles.TryGetValue(sectionId, out var ensembleId))
            {
                throw new InvalidDataException($"The imported instrument '{importedInstrument.Id}' references section '{membership.SectionId}', which could not be resolved.");
            }

            if (localInstrument.Memberships.Any(m => m.SectionId == sectionId))
            {
                continue;
            }

            // Example: the instrument is in section A of ensemble E and the package names section
            // B of E. A is collected here and removed, then B is added. If the package lists both
            // A and B, A is skipped as existing and B then replaces it, so the later entry wins.
            var overlapping = localInstrument.Memberships.Where(m => sectionEnsembles.TryGetValue(m.SectionId, out var e) && e == ensembleId).ToList();
            // A built-in membership in the same ensemble blocks the change entirely: the existing
            // memberships stay and the package membership is ignored.
            if (overlapping.Any(m => m.IsBuiltIn))
            {
                continue;
            }

            foreach (var existing in overlapping)
            {
                localInstrument.Memberships.Remove(existing);
                // Removed from both the navigation collection and the DbSet, so the row is deleted
                // on save.
                context.SectionInstruments.Remove(existing);
            }

            localInstrument.Memberships.Add(new SectionInstrument { SectionId = sectionId, InstrumentId = localInstrument.Id });
        }
    }

    /// <summary>
    /// Prefers the "en" entry, then the first value in the map's enumeration order. A map with no
    /// names gives an empty string.
    /// </summary>
    private static string EnsembleName(IReadOnlyDictionary<string, string> names) => names.GetValueOrDefault("en") ?? names.Values.FirstOrDefault() ?? "";

    /// <summary>
    /// True when some package culture has no local default name equal to the trimmed package text.
    /// Local cultures missing from the package are ignored, and the local text is compared
    /// untrimmed.
    /// </summary>
    private static bool EnsembleNamesDiffer(Ensemble local, EnsembleDto imported) => imported.Names.Any(name => !local.Names.Any(n => n.Culture == name.Key && n.IsDefault && n.Name == name.Value.Trim()));

    /// <summary>
    /// Collects the differences shown for an existing instrument: family, added memberships, UIC,
    /// then name and abbreviation changes. For the family, the old value prefers the local name and
    /// the new value prefers the package name.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetInstrumentFieldChanges(Instrument localInstrument, InstrumentDto importedInstrument, IEnumerable<Family> localFamilies, IEnumerable<FamilyDto> importedFamilies, IEnumerable<Section> localSections, IEnumerable<SectionDto> importedSections, ImportedSectionIds sectionIds)
    {
        var changes = new List<SettingsImportFieldChange>();
        if (localInstrument.FamilyId != importedInstrument.FamilyId)
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "Family", OldValue = GetFamilyDisplayName(localInstrument.FamilyId, localFamilies, importedFamilies, false), NewValue = GetFamilyDisplayName(importedInstrument.FamilyId, localFamilies, importedFamilies, true) });
        }

        // Only package memberships whose resolved section the instrument is not yet in are listed.
        // Each appears as an added section with an empty old value.
        foreach (var membership in importedInstrument.Memberships)
        {
            var sectionId = sectionIds.Resolve(membership.SectionId);
            if (localInstrument.Memberships.Any(existing => existing.SectionId == sectionId))
            {
                continue;
            }

            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "Section",
                OldValue = "",
                NewValue = GetSectionDisplayName(sectionId, localSections, importedSections, true),
                Kind = SettingsImportFieldChangeKind.Added
            });
        }

        if (localInstrument.UIC != importedInstrument.Uic)
        {
            // UIC values are formatted with the invariant culture, so the preview does not depend
            // on the user's locale.
            changes.Add(new SettingsImportFieldChange { LabelKey = "InstrumentUIC", OldValue = localInstrument.UIC.ToString(CultureInfo.InvariantCulture), NewValue = importedInstrument.Uic.ToString(CultureInfo.InvariantCulture) });
        }

        AddNameChanges(changes, localInstrument.Names, importedInstrument.Names);
        AddAbbreviationChanges(changes, localInstrument.Abbreviations, importedInstrument.Abbreviations);
        return changes;
    }

    /// <summary>
    /// Reports per-culture default changes first, then per-id edits, additions and removals. This
    /// matches what RemoveInstrumentChildrenAbsentFromPackage and UpsertInstrumentNames will write.
    /// </summary>
    private static void AddNameChanges(ICollection<SettingsImportFieldChange> changes, IEnumerable<InstrumentName> localNames, IEnumerable<LocalizedNameDto> importedNames)
    {
        var local = localNames.ToArray();
        var imported = importedNames.ToArray();
        // Only cultures present in the package are examined, in ordinal order so the preview order
        // is stable.
        var cultures = imported.Select(name => name.Culture).Distinct().OrderBy(culture => culture, StringComparer.Ordinal).ToList();
        foreach (var culture in cultures)
        {
            var localDefault = local.FirstOrDefault(name => name.Culture == culture && name.IsDefault);
            var importedDefault = imported.FirstOrDefault(name => name.Culture == culture && name.IsDefault);
            // A default counts as changed when either its id or its text differs. For a local
            // default Flute with id X and a package default Flute with id Y, a change is still
            // reported. A culture with no default on either side gives none.
            if (localDefault?.Id != importedDefault?.Id || !string.Equals(localDefault?.Name, importedDefault?.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "DefaultName", Culture = culture, OldValue = localDefault?.Name, NewValue = importedDefault?.Name });
            }
        }

        var localById = local.ToDictionary(name => name.Id);
        // ToDictionary throws if a list repeats a name id.
        var importedById = imported.ToDictionary(name => name.Id);
        foreach (var importedName in imported)
        {
            if (!localById.TryGetValue(importedName.Id, out var localName))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Name", Culture = importedName.Culture, NewValue = importedName.Name, Kind = SettingsImportFieldChangeKind.Added });
                continue;
            }

            if (!string.Equals(localName.Name, importedName.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Name", Culture = importedName.Culture, OldValue = localName.Name, NewValue = importedName.Name });
            }

            // When the same id has moved to another culture, the change is reported as a language
            // change without a culture label.
            if (!string.Equals(localName.Culture, importedName.Culture, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Language", OldValue = localName.Culture, NewValue = importedName.Culture });
            }

            if (localName.IsPlural != importedName.IsPlural)
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Plural", Culture = importedName.Culture, OldValue = localName.IsPlural ? "Yes" : "No", NewValue = importedName.IsPlural ? "Yes" : "No", TranslateValues = true });
            }
        }

        // Lists the names the apply step deletes: those absent from the package, in a culture the
        // package covers, and not in BuiltInInstrumentTexts.Ids. Names in cultures the package
        // does not mention are left alone.
        foreach (var localName in local.Where(name => !importedById.ContainsKey(name.Id) && cultures.Contains(name.Culture) && !BuiltInInstrumentTexts.Ids.Contains(name.Id)))
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "Name", Culture = localName.Culture, OldValue = localName.Name, Kind = SettingsImportFieldChangeKind.Removed });
        }
    }

    /// <summary>
    /// Same comparison as AddNameChanges, for abbreviations, which carry no plural flag.
    /// </summary>
    private static void AddAbbreviationChanges(ICollection<SettingsImportFieldChange> changes, IEnumerable<InstrumentAbbreviation> localAbbreviations, IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        var local = localAbbreviations.ToArray();
        var imported = importedAbbreviations.ToArray();
        var cultures = imported.Select(abbreviation => abbreviation.Culture).Distinct().OrderBy(culture => culture, StringComparer.Ordinal).ToList();
        foreach (var culture in cultures)
        {
            var localDefault = local.FirstOrDefault(abbreviation => abbreviation.Culture == culture && abbreviation.IsDefault);
            var importedDefault = imported.FirstOrDefault(abbreviation => abbreviation.Culture == culture && abbreviation.IsDefault);
            if (localDefault?.Id != importedDefault?.Id || !string.Equals(localDefault?.Name, importedDefault?.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "DefaultAbbreviation", Culture = culture, OldValue = localDefault?.Name, NewValue = importedDefault?.Name });
            }
        }

        var localById = local.ToDictionary(name => name.Id);
        var importedById = imported.ToDictionary(name => name.Id);
        foreach (var importedAbbreviation in imported)
        {
            if (!localById.TryGetValue(importedAbbreviation.Id, out var localAbbreviation))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Abbreviation", Culture = importedAbbreviation.Culture, NewValue = importedAbbreviation.Name, Kind = SettingsImportFieldChangeKind.Added });
                continue;
            }

            if (!string.Equals(localAbbreviation.Name, importedAbbreviation.Name, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Abbreviation", Culture = importedAbbreviation.Culture, OldValue = localAbbreviation.Name, NewValue = importedAbbreviation.Name });
            }

            if (!string.Equals(localAbbreviation.Culture, importedAbbreviation.Culture, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Language", OldValue = localAbbreviation.Culture, NewValue = importedAbbreviation.Culture });
            }
        }

        foreach (var localAbbreviation in local.Where(name => !importedById.ContainsKey(name.Id) && cultures.Contains(name.Culture) && !BuiltInInstrumentTexts.Ids.Contains(name.Id)))
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "Abbreviation", Culture = localAbbreviation.Culture, OldValue = localAbbreviation.Name, Kind = SettingsImportFieldChangeKind.Removed });
        }
    }

    /// <summary>
    /// With preferImported set, the package name wins when the id is in the package. Otherwise the
    /// order is the local English default, any English name, the first local name, then the package
    /// name, and finally the raw id.
    /// </summary>
    private static string GetFamilyDisplayName(Guid id, IEnumerable<Family> localFamilies, IEnumerable<FamilyDto> importedFamilies, bool preferImported)
    {
        var imported = importedFamilies.FirstOrDefault(family => family.Id == id);
        var local = localFamilies.FirstOrDefault(family => family.Id == id);
        if (preferImported && imported is not null) return GetLegacyName(imported.Names);
        return local?.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)?.Name
            ?? local?.Names.FirstOrDefault(name => name.Culture == "en")?.Name
            ?? local?.Names.FirstOrDefault()?.Name
            ?? (imported is null ? id.ToString() : GetLegacyName(imported.Names));
    }

    /// <summary>
    /// Same fallback order as GetFamilyDisplayName, applied to sections.
    /// </summary>
    private static string GetSectionDisplayName(Guid id, IEnumerable<Section> localSections, IEnumerable<SectionDto> importedSections, bool preferImported)
    {
        var imported = importedSections.FirstOrDefault(section => section.Id == id);
        var local = localSections.FirstOrDefault(section => section.Id == id);
        if (preferImported && imported is not null) return GetLegacyName(imported.Names);
        return local?.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)?.Name
            ?? local?.Names.FirstOrDefault(name => name.Culture == "en")?.Name
            ?? local?.Names.FirstOrDefault()?.Name
            ?? (imported is null ? id.ToString() : GetLegacyName(imported.Names));
    }

    /// <summary>
    /// Recomputes positions for each ensemble that has a local extra section not covered by the
    /// package. The other local sections keep their stored indexes and the package sections bring
    /// their package indexes. Place receives these and returns the pair for the extra section. The
    /// result maps section id to display index and number, and has no entries for ensembles without
    /// such a section.
    /// </summary>
    private static Dictionary<Guid, (int DisplayIndex, int Number)> PlacedAsImported(InstrumentLibraryDto imported, IEnumerable<Section> localSections, ImportedSectionIds sectionIds)
    {
        // Keyed by resolved id; if two package sections resolve to the same id, the first one is
        // used.
        var packageSections = imported.Sections.GroupBy(section => sectionIds.Resolve(section.Id)).ToDictionary(sections => sections.Key, sections => sections.First());
        var placed = new Dictionary<Guid, (int DisplayIndex, int Number)>();
        foreach (var ensembleId in imported.Sections.Select(section => section.EnsembleId).Distinct())
        {
            var local = localSections.Where(section => section.EnsembleId == ensembleId).ToList();
            // Only the first extra section that the package does not carry is placed.
            var extra = local.FirstOrDefault(section => section.Role == SectionRole.Extra && !packageSections.ContainsKey(section.Id));
            if (extra is null)
            {
                continue;
            }

            // Works on new Section copies that hold only the id, the family and the two indexes,
            // so Place never touches the tracked entities.
            var existing = local.Where(section => section != extra && !packageSections.ContainsKey(section.Id)).Select(section => new Section { Id = section.Id, FamilyId = section.FamilyId, SectionDisplayIndex = section.SectionDisplayIndex, SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex })
                .Concat(packageSections.Where(section => section.Value.EnsembleId == ensembleId).Select(section => new Section { Id = section.Key, FamilyId = section.Value.FamilyId, SectionDisplayIndex = section.Value.SectionDisplayIndex, SectionWithinOrchestraIndex = section.Value.SectionWithinOrchestraIndex })).ToList();
            // The second argument is true only for the ensemble whose id equals
            // BuiltInEnsembles.SymphonyOrchestraId.
            placed[extra.Id] = rallezo.Services.Ensembles.BuiltIn.ExtraSectionSeed.Place(
                existing, ensembleId == BuiltInEnsembles.SymphonyOrchestraId);
            foreach (var section in existing)
            {
                // Records each copy's indexes as they stand after Place returns, so these entries
                // include any renumbering made on the copies.
                placed[section.Id] = (section.SectionDisplayIndex, section.SectionWithinOrchestraIndex);
            }
        }

        return placed;
    }

    /// <summary>
    /// Deletes local names and abbreviations whose id is not in the package, but only in the
    /// cultures the package supplies for that kind, and never ids in BuiltInInstrumentTexts.Ids.
    /// Example: the package has names in en and de only. A local fr name survives, while a local en
    /// name with an unknown id is removed.
    /// </summary>
    private static void RemoveInstrumentChildrenAbsentFromPackage(ApplicationDbContext context, Instrument localInstrument, InstrumentDto importedInstrument)
    {
        var importedNameIds = importedInstrument.Names.Select(name => name.Id).ToHashSet();
        var importedAbbreviationIds = importedInstrument.Abbreviations.Select(abbreviation => abbreviation.Id).ToHashSet();
        var nameCultures = importedInstrument.Names.Select(name => name.Culture).ToHashSet(StringComparer.Ordinal);
        var abbreviationCultures = importedInstrument.Abbreviations.Select(abbreviation => abbreviation.Culture).ToHashSet(StringComparer.Ordinal);
        // ToArray takes a snapshot of the matches so the collection can be changed inside the
        // loop.
        foreach (var localName in localInstrument.Names.Where(name => !importedNameIds.Contains(name.Id) && nameCultures.Contains(name.Culture) && !BuiltInInstrumentTexts.Ids.Contains(name.Id)).ToArray())
        {
            context.InstrumentNames.Remove(localName);
            localInstrument.Names.Remove(localName);
        }

        foreach (var localAbbreviation in localInstrument.Abbreviations.Where(abbreviation => !importedAbbreviationIds.Contains(abbreviation.Id) && abbreviationCultures.Contains(abbreviation.Culture) && !BuiltInInstrumentTexts.Ids.Contains(abbreviation.Id)).ToArray())
        {
            context.InstrumentAbbreviations.Remove(localAbbreviation);
            localInstrument.Abbreviations.Remove(localAbbreviation);
        }
    }

    /// <summary>
    /// Parameters are passed to the localized message as message parameters, without
    /// LiteralParameters.
    /// </summary>
    private void AddPlanItem(ICollection<SettingsImportPlanItem> items, SettingsImportAction action, string descriptionKey, params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem { Domain = Domain, Action = action, DescriptionKey = descriptionKey, DescriptionParameters = descriptionParameters });
    }

    // For a name shown verbatim instead of through a localized message.
    private void AddNamedPlanItem(ICollection<SettingsImportPlanItem> items, SettingsImportAction action, string descriptionKey, params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem { Domain = Domain, Action = action, DescriptionKey = descriptionKey, DescriptionParameters = descriptionParameters, LiteralParameters = true });
    }

    /// <summary>
    /// Compares the display index and the package names only; local names absent from the package
    /// do not count as a change.
    /// </summary>
    private static bool HasFamilyChanges(Family localFamily, FamilyDto importedFamily)
    {
        if (localFamily.DisplayIndex != importedFamily.DisplayIndex) return true;
        return ImportedNamesDiffer(localFamily.Names, importedFamily.Names);
    }

    private static bool HasSectionChanges(Section localSection, SectionDto importedSection)
    {
        if (localSection.LegacyName != GetLegacyName(importedSection.Names)
            || localSection.FamilyId != importedSection.FamilyId
            || localSection.SectionWithinOrchestraIndex != importedSection.SectionWithinOrchestraIndex
            || localSection.SectionDisplayIndex != importedSection.SectionDisplayIndex
            || localSection.Role == SectionRole.None && localSection.IsEnabled != importedSection.IsEnabled)
            return true;
        return ImportedNamesDiffer(localSection.Names, importedSection.Names)
            || ImportedAbbreviationsDiffer(localSection.Abbreviations, importedSection.Abbreviations);
    }

    private static bool ImportedNamesDiffer(IEnumerable<FamilyName> localNames, IEnumerable<LocalizedNameDto> importedNames)
    {
        // Both name entity types are projected onto LocalizedNameState so that one comparison
        // serves them.
        return ImportedNamesDiffer(localNames.Select(name => new LocalizedNameState(name.Id, name.Name, name.Culture, name.IsDefault, name.IsPlural)), importedNames);
    }

    private static bool ImportedNamesDiffer(IEnumerable<SectionName> localNames, IEnumerable<LocalizedNameDto> importedNames)
    {
        return ImportedNamesDiffer(localNames.Select(name => new LocalizedNameState(name.Id, name.Name, name.Culture, name.IsDefault, name.IsPlural)), importedNames);
    }

    /// <summary>
    /// Returns true as soon as a package name is missing locally or differs in text, culture,
    /// default flag or plural flag. The local list may hold extra names without affecting the
    /// result.
    /// </summary>
    private static bool ImportedNamesDiffer(IEnumerable<LocalizedNameState> localNames, IEnumerable<LocalizedNameDto> importedNames)
    {
        var localByIdValue = localNames.ToDictionary(name => name.Id);
        foreach (var importedName in importedNames)
        {
            if (!localByIdValue.TryGetValue(importedName.Id, out var localName)) return true;
            if (localName.Name != importedName.Name
                || localName.Culture != importedName.Culture
                || localName.IsDefault != importedName.IsDefault
                || localName.IsPlural != importedName.IsPlural)
                return true;
        }

        return false;
    }

    private sealed record LocalizedNameState(Guid Id, string Name, string Culture, bool IsDefault, bool IsPlural);

    private static bool ImportedAbbreviationsDiffer(IEnumerable<SectionAbbreviation> localAbbreviations, IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        // Same rule as ImportedNamesDiffer, for section abbreviations, without the plural flag.
        var localByIdValue = localAbbreviations.ToDictionary(abbreviation => abbreviation.Id);
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            if (!localByIdValue.TryGetValue(importedAbbreviation.Id, out var localAbbreviation)) return true;
            if (localAbbreviation.Name != importedAbbreviation.Name
                || localAbbreviation.Culture != importedAbbreviation.Culture
                || localAbbreviation.IsDefault != importedAbbreviation.IsDefault)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the English default, then any English name, then the first name. An empty list gives
    /// an empty string, which is then stored as the legacy name of new families and sections.
    /// </summary>
    private static string GetLegacyName(IEnumerable<LocalizedNameDto> names)
    {
        var name = names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)
            ?? names.FirstOrDefault(name => name.Culture == "en")
            ?? names.FirstOrDefault();
        return name?.Name ?? string.Empty;
    }

    /// <summary>
    /// Same fallback as GetLegacyName over stored names, but it ends in the id text rather than an
    /// empty string; the section and instrument versions below do the same.
    /// </summary>
    private static string GetLocalFamilyDisplayName(Family family)
    {
        var name = family.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)
            ?? family.Names.FirstOrDefault(name => name.Culture == "en")
            ?? family.Names.FirstOrDefault();
        return name?.Name ?? family.Id.ToString();
    }

    private static string GetLocalSectionDisplayName(Section section)
    {
        var name = section.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)
            ?? section.Names.FirstOrDefault(name => name.Culture == "en")
            ?? section.Names.FirstOrDefault();
        return name?.Name ?? section.Id.ToString();
    }

    private static string GetLocalInstrumentDisplayName(Instrument instrument)
    {
        var name = instrument.Names.FirstOrDefault(name => name.Culture == "en" && name.IsDefault)
            ?? instrument.Names.FirstOrDefault(name => name.Culture == "en")
            ?? instrument.Names.FirstOrDefault();
        return name?.Name ?? instrument.Id.ToString();
    }

    /// <summary>
    /// Keeps at most one default per culture, and that one is the one delivered by the package.
    /// </summary>
    private static void KeepOnlyImportedDefaults<T>(IEnumerable<T> local, IEnumerable<(Guid Id, string Culture, bool IsDefault)> imported, Func<T, Guid> id, Func<T, string> culture, Func<T, bool> isDefault, Action<T> clearDefault)
    {
        var importedDefaults = imported.Where(i => i.IsDefault).ToList();
        var importedDefaultIds = importedDefaults.Select(i => i.Id).ToHashSet();
        foreach (var importedCulture in importedDefaults.Select(i => i.Culture).Distinct())
        {
            // Example: the package marks name A as the en default, and locally A and B are both en
            // defaults, so B loses the flag. Cultures where the package has no default keep their
            // local defaults.
            foreach (var name in local.Where(l => isDefault(l) && culture(l) == importedCulture && !importedDefaultIds.Contains(id(l))).ToList())
            {
                clearDefault(name);
            }
        }
    }

    /// <summary>Applies all names of the package, including the changes to the plural.</summary>
    private static void UpsertFamilyNames(ApplicationDbContext context, Family family, IEnumerable<LocalizedNameDto> importedNames)
    {
        foreach (var importedName in importedNames)
        {
            var local = family.Names.FirstOrDefault(name => name.Id == importedName.Id);
            if (local is null)
            {
                local = new FamilyName { Id = importedName.Id, FamilyId = family.Id };
                family.Names.Add(local);
                context.Set<FamilyName>().Add(local);
            }

            local.Name = importedName.Name;
            local.Culture = importedName.Culture;
            local.IsDefault = importedName.IsDefault;
            local.IsPlural = importedName.IsPlural;
        }

        // Runs after the upsert, so the flags just copied from the package are final and only
        // leftover local defaults are cleared.
        KeepOnlyImportedDefaults(family.Names, importedNames.Select(n => (n.Id, n.Culture, n.IsDefault)), n => n.Id, n => n.Culture, n => n.IsDefault, n => n.IsDefault = false);
    }

    /// <summary>Applies all names of the package including the changes to the plural, and keeps only the default name of the package as default per culture.</summary>
    private static void UpsertSectionNames(ApplicationDbContext context, Section section, IEnumerable<LocalizedNameDto> importedNames)
    {
        foreach (var importedName in importedNames)
        {
            var local = section.Names.FirstOrDefault(name => name.Id == importedName.Id);
            if (local is null)
            {
                local = new SectionName { Id = importedName.Id, SectionId = section.Id };
                section.Names.Add(local);
                context.Set<SectionName>().Add(local);
            }

            local.Name = importedName.Name;
            local.Culture = importedName.Culture;
            local.IsDefault = importedName.IsDefault;
            local.IsPlural = importedName.IsPlural;
        }

        KeepOnlyImportedDefaults(section.Names, importedNames.Select(n => (n.Id, n.Culture, n.IsDefault)), n => n.Id, n => n.Culture, n => n.IsDefault, n => n.IsDefault = false);
    }

    /// <summary>
    /// Mirrors UpsertSectionNames for abbreviations: it creates missing ids, overwrites text,
    /// culture and default flag, then clears stale defaults. Abbreviations absent from the package
    /// are kept.
    /// </summary>
    private static void UpsertSectionAbbreviations(ApplicationDbContext context, Section section, IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            var local = section.Abbreviations.FirstOrDefault(abbreviation => abbreviation.Id == importedAbbreviation.Id);
            if (local is null)
            {
                local = new SectionAbbreviation { Id = importedAbbreviation.Id, SectionId = section.Id };
                section.Abbreviations.Add(local);
                context.Set<SectionAbbreviation>().Add(local);
            }

            local.Name = importedAbbreviation.Name;
            local.Culture = importedAbbreviation.Culture;
            local.IsDefault = importedAbbreviation.IsDefault;
        }

        KeepOnlyImportedDefaults(section.Abbreviations, importedAbbreviations.Select(a => (a.Id, a.Culture, a.IsDefault)), a => a.Id, a => a.Culture, a => a.IsDefault, a => a.IsDefault = false);
    }

    /// <summary>
    /// Same upsert for instrument names. RemoveInstrumentChildrenAbsentFromPackage has already
    /// deleted the names the package dropped in its cultures.
    /// </summary>
    private static void UpsertInstrumentNames(ApplicationDbContext context, Instrument instrument, IEnumerable<LocalizedNameDto> importedNames)
    {
        foreach (var importedName in importedNames)
        {
            var local = instrument.Names.FirstOrDefault(name => name.Id == importedName.Id);
            if (local is null)
            {
                local = new InstrumentName { Id = importedName.Id, InstrumentId = instrument.Id };
                instrument.Names.Add(local);
                context.Set<InstrumentName>().Add(local);
            }

            local.Name = importedName.Name;
            local.Culture = importedName.Culture;
            local.IsDefault = importedName.IsDefault;
            local.IsPlural = importedName.IsPlural;
        }

        KeepOnlyImportedDefaults(instrument.Names, importedNames.Select(n => (n.Id, n.Culture, n.IsDefault)), n => n.Id, n => n.Culture, n => n.IsDefault, n => n.IsDefault = false);
    }

    /// <summary>
    /// Instrument abbreviation counterpart of UpsertInstrumentNames, without a plural flag.
    /// </summary>
    private static void UpsertInstrumentAbbreviations(ApplicationDbContext context, Instrument instrument, IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            var local = instrument.Abbreviations.FirstOrDefault(abbreviation => abbreviation.Id == importedAbbreviation.Id);
            if (local is null)
            {
                local = new InstrumentAbbreviation { Id = importedAbbreviation.Id, InstrumentId = instrument.Id };
                instrument.Abbreviations.Add(local);
                context.Set<InstrumentAbbreviation>().Add(local);
            }

            local.Name = importedAbbreviation.Name;
            local.Culture = importedAbbreviation.Culture;
            local.IsDefault = importedAbbreviation.IsDefault;
        }

        KeepOnlyImportedDefaults(instrument.Abbreviations, importedAbbreviations.Select(a => (a.Id, a.Culture, a.IsDefault)), a => a.Id, a => a.Culture, a => a.IsDefault, a => a.IsDefault = false);
    }

    /// <summary>
    /// Lists the differences for an existing section, comparing against the placed position rather
    /// than the package indexes. IsEnabled, family, names and abbreviations are compared for
    /// orchestral sections only, as ApplyAsync applies them only to them.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetSectionFieldChanges(Section local, SectionDto imported, (int DisplayIndex, int Number) placedAt, IEnumerable<Family> localFamilies, IEnumerable<FamilyDto> importedFamilies)
    {
        var changes = new List<SettingsImportFieldChange>();
        if (local.Role == SectionRole.None && local.FamilyId != imported.FamilyId)
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "Family", OldValue = GetFamilyDisplayName(local.FamilyId, localFamilies, importedFamilies, false), NewValue = GetFamilyDisplayName(imported.FamilyId, localFamilies, importedFamilies, true) });
        }

        // Compared against where the library puts the section, not the package's own value.
        if (local.SectionWithinOrchestraIndex != placedAt.Number)
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "SectionNumber", OldValue = local.SectionWithinOrchestraIndex.ToString(CultureInfo.InvariantCulture), NewValue = placedAt.Number.ToString(CultureInfo.InvariantCulture), IsPreformatted = true });
        }

        if (local.SectionDisplayIndex != placedAt.DisplayIndex)
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "DisplayOrder", OldValue = local.SectionDisplayIndex.ToString(CultureInfo.InvariantCulture), NewValue = placedAt.DisplayIndex.ToString(CultureInfo.InvariantCulture), IsPreformatted = true });
        }

        if (local.Role == SectionRole.None && local.IsEnabled != imported.IsEnabled)
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "SectionEnabled", OldValue = local.IsEnabled ? "Yes" : "No", NewValue = imported.IsEnabled ? "Yes" : "No", TranslateValues = true });
        }

        if (local.Role != SectionRole.None)
        {
            return changes;
        }

        AddSectionNameChanges(changes, local.Names, imported.Names);
        AddSectionAbbreviationChanges(changes, local.Abbreviations, imported.Abbreviations);
        var importedLegacyName = GetLegacyName(imported.Names);
        // The legacy name is reported only when nothing else differs. A section whose names
        // already match is still shown as changed when its stored legacy name differs from the
        // package pick.
        if (changes.Count == 0 && !string.Equals(local.LegacyName, importedLegacyName, StringComparison.Ordinal))
        {
            changes.Add(new SettingsImportFieldChange { LabelKey = "Section", OldValue = local.LegacyName, NewValue = importedLegacyName });
        }

        return changes;
    }

    /// <summary>
    /// Unlike AddNameChanges, this reports the default and plural flags of new names and lists no
    /// removals; the section apply path removes no names.
    /// </summary>
    private static void AddSectionNameChanges(ICollection<SettingsImportFieldChange> changes, IEnumerable<SectionName> localNames, IEnumerable<LocalizedNameDto> importedNames)
    {
        var localByIdValue = localNames.ToDictionary(name => name.Id);
        foreach (var importedName in importedNames)
        {
            if (!localByIdValue.TryGetValue(importedName.Id, out var localName))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Name", Culture = importedName.Culture, NewValue = importedName.Name, Kind = SettingsImportFieldChangeKind.Added });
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
    /// Abbreviation counterpart of AddSectionNameChanges, reporting only the default flag for new
    /// entries.
    /// </summary>
    private static void AddSectionAbbreviationChanges(ICollection<SettingsImportFieldChange> changes, IEnumerable<SectionAbbreviation> localAbbreviations, IEnumerable<LocalizedAbbreviationDto> importedAbbreviations)
    {
        var localByIdValue = localAbbreviations.ToDictionary(abbreviation => abbreviation.Id);
        foreach (var importedAbbreviation in importedAbbreviations)
        {
            if (!localByIdValue.TryGetValue(importedAbbreviation.Id, out var localAbbreviation))
            {
                changes.Add(new SettingsImportFieldChange { LabelKey = "Abbreviation", Culture = importedAbbreviation.Culture, NewValue = importedAbbreviation.Name, Kind = SettingsImportFieldChangeKind.Added });
                AddSectionAddedBoolean(changes, "Default", importedAbbreviation.Culture, importedAbbreviation.IsDefault);
                continue;
            }

            AddSectionStringChange(changes, "Abbreviation", localAbbreviation.Name, importedAbbreviation.Name, importedAbbreviation.Culture);
            AddSectionCultureChange(changes, localAbbreviation.Culture, importedAbbreviation.Culture);
            AddSectionBooleanChange(changes, "Default", localAbbreviation.IsDefault, importedAbbreviation.IsDefault, importedAbbreviation.Culture);
        }
    }

    /// <summary>
    /// Adds a change only when the two texts differ under ordinal comparison.
    /// </summary>
    private static void AddSectionStringChange(ICollection<SettingsImportFieldChange> changes, string labelKey, string oldValue, string newValue, string culture)
    {
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal)) return;
        changes.Add(new SettingsImportFieldChange { LabelKey = labelKey, Culture = culture, OldValue = oldValue, NewValue = newValue });
    }

    /// <summary>
    /// Reported without a culture label, since the culture itself is the value that changed.
    /// </summary>
    private static void AddSectionCultureChange(ICollection<SettingsImportFieldChange> changes, string oldCulture, string newCulture)
    {
        if (string.Equals(oldCulture, newCulture, StringComparison.Ordinal)) return;
        changes.Add(new SettingsImportFieldChange { LabelKey = "Language", OldValue = oldCulture, NewValue = newCulture, IsPreformatted = true });
    }

    /// <summary>
    /// Booleans become Yes or No with TranslateValues set, like the other yes/no fields in this
    /// file.
    /// </summary>
    private static void AddSectionBooleanChange(ICollection<SettingsImportFieldChange> changes, string labelKey, bool oldValue, bool newValue, string culture)
    {
        if (oldValue == newValue) return;
        changes.Add(new SettingsImportFieldChange { LabelKey = labelKey, Culture = culture, OldValue = oldValue ? "Yes" : "No", NewValue = newValue ? "Yes" : "No", TranslateValues = true });
    }

    /// <summary>
    /// Used for newly added names and abbreviations, which have no old value to show.
    /// </summary>
    private static void AddSectionAddedBoolean(ICollection<SettingsImportFieldChange> changes, string labelKey, string culture, bool value)
    {
        changes.Add(new SettingsImportFieldChange { LabelKey = labelKey, Culture = culture, NewValue = value ? "Yes" : "No", TranslateValues = true, Kind = SettingsImportFieldChangeKind.Added });
    }
}
