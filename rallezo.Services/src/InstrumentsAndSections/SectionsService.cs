/*
 * Maps section rows in the database to editable models and writes edited models back. GetSection
 * reads one section with its names and abbreviations into a SectionModel. SaveSections walks a
 * list of models: it updates the matching rows or creates new ones with a print default, then
 * hands each section to PopulateSection, which calls SaveAbbreviationsAsync and
 * SaveInstrumentNamesAsync. Every public method opens its own short-lived context from the
 * factory, so the name and abbreviation helpers run in contexts separate from the one SaveSections
 * holds. Built-in names and abbreviations keep their text and culture, and only their default flag
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
namespace rallezo.Services.InstrumentsAndSections;

public class SectionsService : ISectionsService
{
    private IDbContextFactory<ApplicationDbContext> _contextFactory;
    private ILogger<SectionsService> _logger;
    private readonly ISettingsService _settingsService;
    public SectionsService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<SectionsService> logger, ISettingsService settingsService)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _settingsService = settingsService;
    }
    /// <summary>
    /// Throws when no section has the given Id, because FirstAsync has no default. The Include
    /// calls load names and abbreviations in the same query, so the loops below see them.
    /// </summary>
    public async Task<SectionModel> GetSection(Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            var section = await context.Sections
                .Include(s => s.Ensemble)
                .ThenInclude(e => e!.Names)
                .Include(s => s.Abbreviations)
                .Include(s => s.Names)
                .FirstAsync(s => s.Id == sectionId);
            // The description says select the lowest ID name, but there's only
            // one name at a time right now, so here we are.
            SectionModel sectionModel = new()
            {
                Id = section.Id,
                EnsembleId = section.EnsembleId,
                Role = section.Role,
                IsEnabled = section.IsEnabled,
                IsBuiltIn = section.IsBuiltIn,
                SectionDisplayIndex = section.SectionDisplayIndex,
                SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex,
            };
            // Copies every stored name and keeps each row's Id, so a later save can match the
            // model back to its row.
            foreach (var defaultName in section.Names)
            {
                sectionModel.Names.Add(new SectionNameModel(
                    defaultName.Id, defaultName.Name, defaultName.Culture,
                    defaultName.IsDefault, defaultName.IsPlural, defaultName.IsBuiltIn));
            }
            foreach (var abbreviation in section.Abbreviations)
            {
                sectionModel.Abbreviations.Add(new SectionAbbreviationModel(
                    abbreviation.Id, abbreviation.Name, abbreviation.Culture,
                    abbreviation.IsDefault, abbreviation.IsBuiltIn));
            }
            return sectionModel;
        }
    }
    public IEnumerable<FamilyModel> GetFamilies()
    {
        using var context = _contextFactory.CreateDbContext();
        return context.Families.AsNoTracking()
            .Include(f => f.Names)
            .OrderBy(f => f.DisplayIndex)
            .AsEnumerable()
            .Select(ToModel)
            .ToList();
    }

    /// <summary>
    /// Each section comes with its family, names and abbreviations, like <see cref="GetSection"/>.
    /// </summary>
    public IEnumerable<SectionModel> GetSections(Guid? ensembleId = null, bool includeDisabled = false)
    {
        using var context = _contextFactory.CreateDbContext();
        return context.Sections.AsNoTracking()
            .Include(s => s.Names)
            .Include(s => s.Abbreviations)
            .Include(s => s.Family)
            .ThenInclude(f => f!.Names)
            .Where(s => (ensembleId == null || s.EnsembleId == ensembleId) && (includeDisabled || s.IsEnabled))
            .OrderBy(s => s.SectionDisplayIndex)
            .AsEnumerable()
            .Select(section =>
            {
                var model = new SectionModel
                {
                    Id = section.Id,
                    EnsembleId = section.EnsembleId,
                    Role = section.Role,
                    IsEnabled = section.IsEnabled,
                    IsBuiltIn = section.IsBuiltIn,
                    SectionDisplayIndex = section.SectionDisplayIndex,
                    SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex,
                    Family = section.Family is null ? new FamilyModel { Id = section.FamilyId } : ToModel(section.Family),
                };
                foreach (var name in section.Names)
                    model.Names.Add(new SectionNameModel(name.Id, name.Name, name.Culture, name.IsDefault, name.IsPlural, name.IsBuiltIn));
                foreach (var abbreviation in section.Abbreviations)
                    model.Abbreviations.Add(new SectionAbbreviationModel(abbreviation.Id, abbreviation.Name, abbreviation.Culture, abbreviation.IsDefault, abbreviation.IsBuiltIn));
                return model;
            })
            .ToList();
    }

    public IEnumerable<SectionModel> GetSectionsByFamilyId(Guid familyId) =>
        GetSections(null, true).Where(s => s.Family.Id == familyId).ToList();

    public IEnumerable<SectionModel> GetSectionsByFamilyName(string familyName)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            var family = context.Families.FirstOrDefault(f => f.Name == familyName);
            if (family == null)
            {
                // An unknown family name is reported by key with the name attached, not as an
                // empty list.
                throw new ArgumentServiceException("InvalidFamilyName", familyName);
            }

            var familyId = family.Id;

            return GetSectionsByFamilyId(familyId);
        }
    }

    private static FamilyModel ToModel(Family family) => new()
    {
        Id = family.Id,
        Names = new ObservableCollection<FamilyNameModel>(family.Names.Select(n =>
            new FamilyNameModel(n.Id, n.Name, n.Culture, n.IsDefault, n.IsPlural))),
    };

    /// <summary>
    /// Rows are loaded tracked, so changes made to them here and in PopulateSection are written by
    /// later saves. A model whose Id matches no row is treated as new. An empty collection writes
    /// nothing but still calls SaveChangesAsync.
    /// </summary>
    public async Task SaveSections(ObservableCollection<SectionModel> sectionModels)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            var sections = await context.Sections.ToArrayAsync();
            var families = await context.Families.AsNoTracking().ToArrayAsync();
            foreach (var sectionModel in sectionModels)
            {
                var section = sections.Where(s => s.Id == sectionModel.Id).FirstOrDefault();
                if (section is null)
                {
                    // For the Score, Soloist and Extra roles, this reuses any tracked section of
                    // the same ensemble and role, whether it was loaded above or added earlier in
                    // this loop. So the loop never adds a second section of one role to an
                    // ensemble. Only the indices of the reused section are updated, and the
                    // model's names are dropped.
                    Section? made = sectionModel.Role != SectionRole.None ? context.Sections.Local
                        .FirstOrDefault(s => s.EnsembleId == sectionModel.EnsembleId && s.Role == sectionModel.Role) : null;
                    if (made is not null)
                    {
                        made.SectionDisplayIndex = sectionModel.SectionDisplayIndex;
                        made.SectionWithinOrchestraIndex = sectionModel.SectionWithinOrchestraIndex;
                        continue;
                    }
                    // This is a new section, which can be:
                    // A new section defined by user, or a built-in section that they've enabled for this ensemble
                    section = new Section
                    {
                        Id = sectionModel.Id,
                        EnsembleId = sectionModel.EnsembleId,
                        Role = sectionModel.Role,
                        LegacyName = sectionModel.Names.FirstOrDefault(n => n.Culture == "en" && n.IsDefault)?.Name ??
                            sectionModel.Names.FirstOrDefault()?.Name ?? string.Empty,
                        SectionNamingGroupId = await SectionNamingGroupService.DefaultGroupIdAsync(
                            context, sectionModel.EnsembleId),
                    };
                    // The new row's LegacyName is the model's default English name, then its first
                    // name, then an empty string. For example, names de "Geigen" and default en
                    // "Violins" give "Violins". The row also joins the ensemble's default naming
                    // group.
                    context.Sections.Add(section);
                    // The print default is only tracked here. It is written by the first save in
                    // PopulateSection.
                    await AddPrintDefaultAsync(context, section);
                    // Passing isNew as true makes PopulateSection write names and abbreviations
                    // even when the section has a role.
                    await PopulateSection(context, section, sectionModel, true);
                    continue;
                }
                else
                    await PopulateSection(context, section, sectionModel, false);
            }
            // Writes the index changes of reused role sections, which never reach PopulateSection.
            await context.SaveChangesAsync();
        }
    }
    /// <summary>
    /// Copies the indices onto the section, and the family and enabled state only when the section
    /// has no role. For a role section, isNew decides whether names and abbreviations are written:
    /// true writes them, false skips them.
    /// </summary>
    private async Task PopulateSection(ApplicationDbContext context, Section section, SectionModel sectionModel, Boolean isNew)
    {
        section.SectionDisplayIndex = sectionModel.SectionDisplayIndex;
        section.SectionWithinOrchestraIndex = sectionModel.SectionWithinOrchestraIndex;
        if (section.Role == SectionRole.None)
        {
            section.FamilyId = sectionModel.Family.Id;
            section.IsEnabled = sectionModel.IsEnabled;
        }
        // Commits the section before the helpers run. They use their own contexts, so a newly
        // added section must already be in the database for their rows to refer to it.
        await context.SaveChangesAsync();
        if (section.Role != SectionRole.None && !isNew) {
            // The Default menu-level section can't have abbreviations or names.
            return;
        }
        await SaveAbbreviationsAsync(sectionModel.Abbreviations, section.Id);
        await SaveInstrumentNamesAsync(sectionModel.Names, section.Id);
        await context.SaveChangesAsync();
    }
    /// <summary>
    /// Makes one section's stored abbreviations match the models by Id. Non-built-in rows with no
    /// matching model are deleted, and built-in rows are never deleted. Each model then updates the
    /// row with its Id or creates a row with that Id. For example, stored A (custom) and B
    /// (built-in) with models B and C: A is deleted, B's default flag is set, and C is added.
    /// </summary>
    public async Task SaveAbbreviationsAsync(IEnumerable<SectionAbbreviationModel> abbreviationModels, Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            var abbreviations = await context.SectionAbbreviations
                .Where(a => a.SectionId == sectionId).ToArrayAsync();
            var abbreviationsToDelete = abbreviations.Where(a => !(a.IsBuiltIn)
                && !abbreviationModels.Any(m => m.Id == a.Id));
            context.SectionAbbreviations.RemoveRange(abbreviationsToDelete);
            // Deletions are saved before the reload, so the array below holds only the surviving
            // rows.
            await context.SaveChangesAsync();
            // Now all remaining are either currently saved and unedited, or new edits
            abbreviations = await context.SectionAbbreviations
                .Where(a => a.SectionId == sectionId).ToArrayAsync();
            foreach (var abbreviationModel in abbreviationModels)
            {
                var abbreviation = abbreviations.FirstOrDefault(a => a.Id == abbreviationModel.Id);
                if (abbreviation is null)
                {
                    abbreviation = new SectionAbbreviation { Id = abbreviationModel.Id };
                    context.SectionAbbreviations.Add(abbreviation);
                }
                // The default flag is the only field a built-in abbreviation takes from its model.
                abbreviation.IsDefault = abbreviationModel.IsDefault;
                if (abbreviation.IsBuiltIn)
                    // The name, section, and culture can't be changed
                    continue;
                abbreviation.SectionId = sectionId;
                abbreviation.Name = abbreviationModel.Name;
                abbreviation.Culture = abbreviationModel.Culture;
            }
            await context.SaveChangesAsync();
        }
    }
    /// <summary>
    /// Does the same delete-then-upsert by Id as SaveAbbreviationsAsync, applied to names. IsPlural
    /// is also copied for names that aren't built in.
    /// </summary>
    public async Task SaveInstrumentNamesAsync(IEnumerable<SectionNameModel> sectionNameModels, Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            SectionName[] sectionNames = await context.SectionNames
                .Where(a => a.SectionId == sectionId).ToArrayAsync();
            var sectionNamesToDelete = sectionNames.Where(a => !a.IsBuiltIn
                && !sectionNameModels.Any(m => m.Id == a.Id));
            context.SectionNames.RemoveRange(sectionNamesToDelete);
            await context.SaveChangesAsync();
            // Now all remaining are either currently saved and unedited, or new edits
            sectionNames = await context.SectionNames
                .Where(a => a.SectionId == sectionId).ToArrayAsync();
            foreach (var sectionNameModel in sectionNameModels)
            {
                var sectionName = sectionNames.FirstOrDefault(a => a.Id == sectionNameModel.Id);
                if (sectionName is null)
                {
                    sectionName = new SectionName { Id = sectionNameModel.Id };
                    context.SectionNames.Add(sectionName);
                }
                sectionName.IsDefault = sectionNameModel.IsDefault;
                if (sectionName.IsBuiltIn)
                    // The name, section, and culture can't be changed
                    continue;
                sectionName.Name = sectionNameModel.Name;
                sectionName.SectionId = sectionId;
                sectionName.Culture = sectionNameModel.Culture;
                sectionName.IsPlural = sectionNameModel.IsPlural;
            }
            await context.SaveChangesAsync();
        }
    }
    /// <summary>
    /// Deletes a section — only custom sections without a role can be deleted;
    /// an ensemble's Score, Soloist and Extra sections and built-in sections
    /// cannot. Throws if the section doesn't exist or isn't allowed to be deleted.
    /// </summary>
    public async Task DeleteSectionAsync(Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            var section = await context.Sections.SingleAsync(s => s.Id == sectionId);
            // The role is checked first, so a built-in section that has a role gets the role
            // message.
            if (section.Role != SectionRole.None)
                throw new InvalidOperationException(
                    "An ensemble's Score, Soloist and Extra sections can't be deleted.");
            if (section.IsBuiltIn)
                throw new InvalidOperationException(
                    "A built-in section can't be deleted; it can be disabled.");
            context.Sections.Remove(section);
            await context.SaveChangesAsync();
        }
    }
    /// <summary>
    /// Gives a new section one print default on the built-in A3 paper if that paper exists,
    /// otherwise on the first paper the query returns. With no papers the Id is Guid.Empty and
    /// nothing is added. The row is only added to the context, and the caller's save writes it.
    /// </summary>
    internal static async Task AddPrintDefaultAsync(ApplicationDbContext context, Section section)
    {
        Guid paperId = await context.Papers.AnyAsync(p => p.Id == BuiltInPapers.A3.Id)
            ? BuiltInPapers.A3.Id
            : await context.Papers.Select(p => p.Id).FirstOrDefaultAsync();
        if (paperId == Guid.Empty)
            return;
        context.SectionPrintDefaults.Add(new SectionPrintDefault
        {
            Id = Guid.NewGuid(),
            Name = section.LegacyName,
            DisplayNames = new Dictionary<string, string> { ["en"] = section.LegacyName },
            SectionId = section.Id,
            PaperId = paperId,
            DefaultNumCopies = 1,
            DefaultPrintType = PrintType.Booklet,
            DefaultPrintPartNumbers = false,
        });
    }

    

    /// <summary>
    /// Runs synchronously. An unknown Id yields 0, the default int, which can't be told apart from
    /// a real index of 0.
    /// </summary>
    public int GetSectionWithinOrchestraIndex(Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            return context.Sections
                .Where(s => s.Id == sectionId)
                .Select(s => s.SectionWithinOrchestraIndex)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Returns abbreviation names in the culture from the language setting plus English, longest
    /// first, so "Vln." comes before "V.". With the language set to English, only English rows
    /// match. A name stored in both cultures appears twice.
    /// </summary>
    public async Task<IEnumerable<string>> GetSectionAbbreviationsBySectionId(Guid sectionId)
    {
        string culture = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language");

        using (var context = _contextFactory.CreateDbContext())
        {
            return await context.SectionAbbreviations
                .Where(sa => sa.SectionId == sectionId && (
                    sa.Culture == culture || sa.Culture == "en"
                ))
                .Select(sa => sa.Name)
                .OrderByDescending(a => a.Length)
                .ToArrayAsync();
        }
    }
}
