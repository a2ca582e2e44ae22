/*
 * Turns the file-naming part of an imported settings package into a preview and then into database
 * changes, one file-naming profile per ensemble plus section naming groups. PlanAsync only reads:
 * it compares each imported profile and group with the local rows and reports what would be
 * created, changed, left unchanged or kept, with warnings and errors. ApplyAsync writes: it
 * updates or creates profiles, gives every known ensemble that still lacks one a copy of a
 * fallback profile, then updates groups and points sections at them. Both methods share
 * ApplyProfile, so the preview and the write treat missing optional values in the same way.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Restores file naming profiles and section naming groups.
/// </summary>
public sealed class FileNamingImportHandler : ISettingsImportHandler
{
    /// <inheritdoc />
    public SettingsPackageContentType Domain => SettingsPackageContentType.FileNaming;

    /// <inheritdoc />
    public int Order => 100;

    /// <inheritdoc />
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        FileNamingSettingsDto? imported = context.Package.Contents.FileNaming;
        if (imported is null)
        {
            // With no file-naming content the plan is empty and carries no warnings or errors.
            return new SettingsImportDomainPlan { Domain = Domain, Items = Array.Empty<SettingsImportPlanItem>() };
        }

        var items = new List<SettingsImportPlanItem>();
        var warnings = new List<SettingsImportIssue>();
        var errors = new List<SettingsImportIssue>();

        // Finds ensembles that have more than one imported profile. For example, three profiles
        // where two share an ensemble give 2 distinct ids against a count of 3, so the plan gets
        // an error. The loop below still runs, and each duplicate is compared on its own.
        if (imported.Profiles.Select(profile => profile.EnsembleId).Distinct().Count() != imported.Profiles.Count)
        {
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportDuplicateFileNamingProfiles"
            });
        }

        // Holds local ensemble names plus ensembles that only the package defines, so an ensemble
        // arriving in the same package is not reported as missing.
        Dictionary<Guid, string> ensembleNames = await EnsembleNamesAsync(context.DbContext, context.Package, cancellationToken);
        List<FileNamingProfile> localProfiles = await context.DbContext.FileNamingProfiles.AsNoTracking().ToListAsync(cancellationToken);
        // A profile whose ensemble is in neither the database nor the package gets one warning and
        // is left out of the plan items.
        foreach (FileNamingProfileDto profile in imported.Profiles)
        {
            if (!ensembleNames.TryGetValue(profile.EnsembleId, out string? ensembleName))
            {
                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    MessageKey = "SettingsImportFileNamingEnsembleMissing",
                    MessageParameters = [profile.EnsembleId.ToString()]
                });
                continue;
            }

            // Each diagnostic from parsing the template becomes its own warning naming the
            // ensemble. Such a profile is still planned, and ApplyAsync still imports it.
            foreach (FileNameTemplateDiagnostic diagnostic in FileNameTemplate.Parse(profile.FileNameTemplate).Diagnostics)
            {
                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    MessageKey = "SettingsImportFileNameTemplateProblem",
                    MessageParameters = [ensembleName, diagnostic.Text]
                });
            }

            if (profile.FileNameTemplateNeedsReview)
            {
                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    MessageKey = "SettingsImportFileNameTemplateNeedsReview",
                    MessageParameters = [ensembleName]
                });
            }

            // Profiles are matched by ensemble, not by profile id, because each ensemble has at
            // most one profile and ApplyAsync gives new profiles fresh ids.
            FileNamingProfile? local = localProfiles.FirstOrDefault(p => p.EnsembleId == profile.EnsembleId);
            // Update is chosen only when applying the imported values would really change a field.
            // Optional fields left empty in the import do not count as a change.
            SettingsImportAction action = local is null
                ? SettingsImportAction.Create
                : ProfileDiffers(local, profile) ? SettingsImportAction.Update : SettingsImportAction.Unchanged;
            AddPlanItem(items, action, action switch
            {
                SettingsImportAction.Create => "SettingsImportPlanFileNamingProfileWillBeAdded",
                SettingsImportAction.Update => "SettingsImportPlanFileNamingProfileWillChange",
                _ => "SettingsImportPlanFileNamingProfileUnchanged"
            }, ensembleName);
        }

        // Groups, unlike profiles, are matched by their own id, which ApplyAsync keeps for new
        // groups.
        List<SectionNamingGroup> localGroups = await context.DbContext.SectionNamingGroups.AsNoTracking().ToListAsync(cancellationToken);
        var importedGroupIds = imported.NamingGroups.Select(group => group.Id).ToHashSet();
        foreach (SectionNamingGroupDto group in imported.NamingGroups)
        {
            if (!ensembleNames.TryGetValue(group.EnsembleId, out string? ensembleName))
            {
                warnings.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Warning,
                    MessageKey = "SettingsImportFileNamingEnsembleMissing",
                    MessageParameters = [group.EnsembleId.ToString()]
                });
                continue;
            }

            SectionNamingGroup? local = localGroups.FirstOrDefault(g => g.Id == group.Id);
            SettingsImportAction action = local is null
                ? SettingsImportAction.Create
                : GroupDiffers(local, group) ? SettingsImportAction.Update : SettingsImportAction.Unchanged;
            AddPlanItem(items, action, action switch
            {
                SettingsImportAction.Create => "SettingsImportPlanSectionNamingGroupWillBeAdded",
                SettingsImportAction.Update => "SettingsImportPlanSectionNamingGroupWillChange",
                _ => "SettingsImportPlanSectionNamingGroupUnchanged"
            }, group.Name, ensembleName);
        }

        // Local groups that are missing from the import are listed as retained: no code here
        // deletes them.
        foreach (SectionNamingGroup local in localGroups.Where(g => !importedGroupIds.Contains(g.Id)))
        {
            // A retained group whose ensemble has no known name is shown with an empty ensemble
            // name.
            AddPlanItem(items, SettingsImportAction.Retain, "SettingsImportPlanSectionNamingGroupRetained", local.Name,
                ensembleNames.GetValueOrDefault(local.EnsembleId) ?? "");
        }

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <inheritdoc />
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        // This repeats the planning checks on purpose, because apply may run without the plan
        // having been acted on.
        FileNamingSettingsDto? imported = context.Package.Contents.FileNaming;
        if (imported is null)
        {
            return;
        }

        // Duplicate profiles abort the apply before any entity is changed, whereas planning only
        // reports them.
        if (imported.Profiles.Select(profile => profile.EnsembleId).Distinct().Count() != imported.Profiles.Count)
        {
            throw new InvalidDataException("The imported file naming settings have more than one profile for an ensemble.");
        }

        // Only ensembles returned by this database query count here. Profiles and groups for other
        // ensembles are skipped without a warning, unlike in planning, where package ensembles
        // count too.
        HashSet<Guid> ensembleIds = (await context.DbContext.Ensembles.Select(e => e.Id).ToListAsync(cancellationToken)).ToHashSet();
        // Tracked entities, so changes made to them through ApplyProfile are saved by the
        // SaveChangesAsync call in ImportNamingGroupsAsync.
        List<FileNamingProfile> profiles = await context.DbContext.FileNamingProfiles.ToListAsync(cancellationToken);
        foreach (FileNamingProfileDto importedProfile in imported.Profiles.Where(p => ensembleIds.Contains(p.EnsembleId)))
        {
            FileNamingProfile? profile = profiles.FirstOrDefault(p => p.EnsembleId == importedProfile.EnsembleId);
            if (profile is null)
            {
                // A new profile gets a fresh id, and its settings are then filled in by
                // ApplyProfile on the next line. Adding it to the list keeps later lookups and the
                // fallback choice aware of it.
                profile = new FileNamingProfile { Id = Guid.NewGuid(), EnsembleId = importedProfile.EnsembleId };
                context.DbContext.FileNamingProfiles.Add(profile);
                profiles.Add(profile);
            }
            ApplyProfile(profile, importedProfile);
        }

        // Read after the imported profiles are merged, so the fallback below can be a profile that
        // was just imported.
        Guid? defaultEnsembleId = await DefaultEnsembleIdAsync(context.DbContext, cancellationToken);
        // Fallback order: the default ensemble's profile, then the built-in symphony orchestra's,
        // then any profile. For example, if no default is set and the orchestra has no profile,
        // the first profile in the list is used.
        FileNamingProfile? template = profiles.FirstOrDefault(p => p.EnsembleId == defaultEnsembleId)
            ?? profiles.FirstOrDefault(p => p.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId)
            ?? profiles.FirstOrDefault();
        // This ensures that every known ensemble ends with exactly one profile. Each new profile
        // is added to the list, so the same id cannot be handled twice.
        foreach (Guid ensembleId in ensembleIds.Where(id => !profiles.Any(p => p.EnsembleId == id)))
        {
            // When no profile exists at all, the ensemble gets a new profile with only its id and
            // ensemble set.
            FileNamingProfile profile = template?.CopyFor(ensembleId) ?? new FileNamingProfile { Id = Guid.NewGuid(), EnsembleId = ensembleId };
            context.DbContext.FileNamingProfiles.Add(profile);
            profiles.Add(profile);
        }

        // Runs last because it saves the context, which persists the profile changes made above
        // together with the group changes.
        await ImportNamingGroupsAsync(context, imported, ensembleIds, cancellationToken);
    }

    /// <summary>
    /// Reads the default-ensemble setting, preferring a tracked copy that an earlier step may have
    /// changed but not yet saved over the stored row. Returns null when the setting is missing,
    /// empty or not a GUID.
    /// </summary>
    private static async Task<Guid?> DefaultEnsembleIdAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        Setting? setting = context.Settings.Local.FirstOrDefault(s => s.Name == "InstrumentationSettings.DefaultEnsembleId")
            ?? await context.Settings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Name == "InstrumentationSettings.DefaultEnsembleId", cancellationToken);
        // The value may be stored as a quoted string, so surrounding double quotes are removed
        // first, for example "\"<guid>\"" becomes a plain GUID string.
        return Guid.TryParse(setting?.Data?.Trim('"'), out Guid id) ? id : null;
    }

    /// <summary>
    /// Creates or updates imported groups for known ensembles, saves them, and then assigns the
    /// listed sections to them.
    /// </summary>
    private static async Task ImportNamingGroupsAsync(SettingsImportContext context, FileNamingSettingsDto imported,
        IReadOnlySet<Guid> ensembleIds, CancellationToken cancellationToken)
    {
        // Built before any group changes, so section ids from the package can be resolved to local
        // section ids in the second loop.
        ImportedSectionIds sectionIds = await ImportedSectionIds.ForAsync(context.DbContext, context.Package, cancellationToken);
        List<SectionNamingGroup> localGroups = await context.DbContext.SectionNamingGroups.ToListAsync(cancellationToken);
        // Ids of imported groups that match a local group belonging to another ensemble. Such
        // groups keep their local values, and no sections are moved into them.
        var leftAsTheyAre = new HashSet<Guid>();
        foreach (SectionNamingGroupDto importedGroup in imported.NamingGroups.Where(g => ensembleIds.Contains(g.EnsembleId)))
        {
            SectionNamingGroup? group = localGroups.FirstOrDefault(g => g.Id == importedGroup.Id);
            if (group is null)
            {
                // A new group keeps the imported id, so a later import of the same package finds
                // it again by id.
                group = new SectionNamingGroup { Id = importedGroup.Id, EnsembleId = importedGroup.EnsembleId };
                context.DbContext.SectionNamingGroups.Add(group);
                localGroups.Add(group);
            }
            else if (group.EnsembleId != importedGroup.EnsembleId)
            {
                leftAsTheyAre.Add(importedGroup.Id);
                continue;
            }
            // The ensemble is never changed here. It is set only when the group is created.
            group.Name = importedGroup.Name;
            group.DisplayIndex = importedGroup.DisplayIndex;
            group.Prefix = importedGroup.Prefix;
            group.Suffix = importedGroup.Suffix;
            group.NumberStyle = importedGroup.NumberStyle;
            group.SubNumberStyle = importedGroup.SubNumberStyle;
            group.SubNumberSeparator = importedGroup.SubNumberSeparator;
            group.NameSubNumberStyle = importedGroup.NameSubNumberStyle;
            group.NameSubNumberSeparator = importedGroup.NameSubNumberSeparator;
        }

        // Saves before sections are pointed at the groups, so new group rows already exist when
        // sections reference their ids.
        await context.DbContext.SaveChangesAsync(cancellationToken);
        // Sections are only added to groups, never removed: a section missing from an imported
        // group keeps its current group.
        foreach (SectionNamingGroupDto importedGroup in imported.NamingGroups.Where(g => ensembleIds.Contains(g.EnsembleId) && !leftAsTheyAre.Contains(g.Id)))
        {
            // Package section ids are mapped to local ids through the resolver built above.
            var ids = importedGroup.SectionIds.Select(sectionIds.Resolve).ToList();
            // Limited to the group's ensemble, so a resolved id belonging to another ensemble's
            // section is ignored.
            List<Section> sectionsInGroup = await context.DbContext.Sections.Where(s => ids.Contains(s.Id) && s.EnsembleId == importedGroup.EnsembleId).ToListAsync(cancellationToken);
            foreach (Section section in sectionsInGroup)
            {
                // These assignments are tracked changes, and this method does not save them.
                section.SectionNamingGroupId = importedGroup.Id;
            }
        }
    }

    /// <summary>
    /// The first ten settings are always overwritten. The rest are nullable in the import, and null
    /// keeps the profile's current value: an imported SubNumberStyle of null leaves the local style
    /// as it is.
    /// </summary>
    private static void ApplyProfile(FileNamingProfile profile, FileNamingProfileDto imported)
    {
        profile.FileNameTemplate = imported.FileNameTemplate;
        profile.FileNameTemplateNeedsReview = imported.FileNameTemplateNeedsReview;
        profile.SectionNumberStyle = imported.SectionNumberStyle;
        profile.PlayerWithinOrchestraNumberStyle = imported.PlayerWithinOrchestraNumberStyle;
        profile.PlayerWithinSectionNumberStyle = imported.PlayerWithinSectionNumberStyle;
        profile.PlayerWithinOrchestraNumberStartNumber = imported.PlayerWithinOrchestraNumberStartNumber;
        profile.DoublingText = imported.DoublingText;
        profile.InstrumentAndNumberSeparator = imported.InstrumentAndNumberSeparator;
        profile.UseRomanPartNumbers = imported.UseRomanPartNumbers;
        profile.OverdubAbbreviation = imported.OverdubAbbreviation;
        profile.SubNumberStyle = imported.SubNumberStyle ?? profile.SubNumberStyle;
        profile.SubNumberSeparator = imported.SubNumberSeparator ?? profile.SubNumberSeparator;
        profile.SubNumberOverdubs = imported.SubNumberOverdubs ?? profile.SubNumberOverdubs;
        profile.SubNumberInPartName = imported.SubNumberInPartName ?? profile.SubNumberInPartName;
        profile.CombinedPartNameStyle = imported.CombinedPartNameStyle ?? profile.CombinedPartNameStyle;
        profile.CombinedPartsSkipNumbers = imported.CombinedPartsSkipNumbers ?? profile.CombinedPartsSkipNumbers;
        profile.NameSubNumberStyle = imported.NameSubNumberStyle ?? profile.NameSubNumberStyle;
        profile.NameSubNumberSeparator = imported.NameSubNumberSeparator ?? profile.NameSubNumberSeparator;
        profile.FileNameStyle = imported.FileNameStyle ?? profile.FileNameStyle;
    }

    /// <summary>
    /// Applies the import to a copy of the local profile and compares the result field by field. A
    /// missing optional value therefore falls back to the local one and never counts as a
    /// difference.
    /// </summary>
    private static bool ProfileDiffers(FileNamingProfile local, FileNamingProfileDto imported)
    {
        // A copy is used so that the planning pass changes no loaded entity.
        FileNamingProfile comparison = local.CopyFor(local.EnsembleId);
        ApplyProfile(comparison, imported);
        return comparison.FileNameTemplate != local.FileNameTemplate ||
            comparison.FileNameTemplateNeedsReview != local.FileNameTemplateNeedsReview ||
            comparison.SectionNumberStyle != local.SectionNumberStyle ||
            comparison.PlayerWithinOrchestraNumberStyle != local.PlayerWithinOrchestraNumberStyle ||
            comparison.PlayerWithinSectionNumberStyle != local.PlayerWithinSectionNumberStyle ||
            comparison.PlayerWithinOrchestraNumberStartNumber != local.PlayerWithinOrchestraNumberStartNumber ||
            comparison.DoublingText != local.DoublingText ||
            comparison.InstrumentAndNumberSeparator != local.InstrumentAndNumberSeparator ||
            comparison.UseRomanPartNumbers != local.UseRomanPartNumbers ||
            comparison.OverdubAbbreviation != local.OverdubAbbreviation ||
            comparison.SubNumberStyle != local.SubNumberStyle ||
            comparison.SubNumberSeparator != local.SubNumberSeparator ||
            comparison.SubNumberOverdubs != local.SubNumberOverdubs ||
            comparison.SubNumberInPartName != local.SubNumberInPartName ||
            comparison.CombinedPartNameStyle != local.CombinedPartNameStyle ||
            comparison.CombinedPartsSkipNumbers != local.CombinedPartsSkipNumbers ||
            comparison.NameSubNumberStyle != local.NameSubNumberStyle ||
            comparison.NameSubNumberSeparator != local.NameSubNumberSeparator ||
            comparison.FileNameStyle != local.FileNameStyle;
    }

    /// <summary>
    /// The group's ensemble is not compared, so only the listed naming fields decide between Update
    /// and Unchanged.
    /// </summary>
    private static bool GroupDiffers(SectionNamingGroup local, SectionNamingGroupDto group) =>
        local.Name != group.Name || local.DisplayIndex != group.DisplayIndex || local.Prefix != group.Prefix ||
        local.Suffix != group.Suffix || local.NumberStyle != group.NumberStyle || local.SubNumberStyle != group.SubNumberStyle ||
        local.SubNumberSeparator != group.SubNumberSeparator || local.NameSubNumberStyle != group.NameSubNumberStyle ||
        local.NameSubNumberSeparator != group.NameSubNumberSeparator;

    /// <summary>
    /// Maps each ensemble id to a display name: the default English name, otherwise the first name,
    /// otherwise an empty string.
    /// </summary>
    private static async Task<Dictionary<Guid, string>> EnsembleNamesAsync(ApplicationDbContext context,
        SettingsPackage package, CancellationToken cancellationToken)
    {
        Dictionary<Guid, string> names = (await context.Ensembles.AsNoTracking()
                .Include(e => e.Names)
                .ToListAsync(cancellationToken))
            .ToDictionary(e => e.Id, e => e.Names.FirstOrDefault(n => n.Culture == "en" && n.IsDefault)?.Name
                ?? e.Names.FirstOrDefault()?.Name ?? "");
        // Ensembles from the package are added only if the database lacks them, since TryAdd never
        // replaces a local name.
        foreach (EnsembleDto ensemble in package.Contents.InstrumentLibrary?.Ensembles ?? Array.Empty<EnsembleDto>())
        {
            // Package names are keyed by culture, so the "en" entry is used first, then any name,
            // then an empty string.
            names.TryAdd(ensemble.Id, ensemble.Names.GetValueOrDefault("en") ?? ensemble.Names.Values.FirstOrDefault() ?? "");
        }
        return names;
    }

    /// <summary>
    /// Every item is stamped with this handler's domain. The description parameters fill the
    /// message that descriptionKey names.
    /// </summary>
    private void AddPlanItem(ICollection<SettingsImportPlanItem> items, SettingsImportAction action,
        string descriptionKey, params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = descriptionParameters
        });
    }
}
