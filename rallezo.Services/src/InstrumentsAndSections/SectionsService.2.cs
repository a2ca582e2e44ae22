/*
 * Reads and writes orchestra sections and their localised names and abbreviations through Entity
 * Framework Core. Each method opens its own context from the injected factory and disposes it
 * before returning, so no tracked entity outlives a call. Saving runs top-down: SaveSections
 * inserts or updates each section model by Id, PopulateSection copies the section's own fields and
 * persists them, and then SaveAbbreviationsAsync and SaveInstrumentNamesAsync each reconcile one
 * child table in a separate context. The abbreviation lookups read the language setting and accept
 * rows in that culture or in "en".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Exceptions;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.InstrumentsAndSections;

public partial class SectionsService : ISectionsService
{
    /// <summary>
    /// Used to create a short-lived context per operation rather than holding one shared context.
    /// </summary>
    private IDbContextFactory<ApplicationDbContext> _contextFactory;
    private ILogger<SectionsService> _logger;
    private readonly ISettingsService _settingsService;

    public SectionsService(
		IDbContextFactory<ApplicationDbContext> contextFactory,
		ILogger<SectionsService> logger,
		ISettingsService settingsService)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _settingsService = settingsService;
    }

    public async Task<SectionModel?> GetSection(Guid sectionId)
    {
        // FirstAsync throws when no section has this Id, so a missing section raises an exception
        // instead of producing null.
        using (var context = _contextFactory.CreateDbContext())
        {
            var s = await context.Sections.FirstAsync(d => d.Id == sectionId);

            SectionModel sectionModel = new()
            {
                Id = s.Id,
                SectionDisplayIndex = s.SectionDisplayIndex,
                Family = new()
                {
                    Id = s.Family.Id,
                    Name = s.Family.Name,
                    FamilyDisplayIndex = s.Family.FamilyDisplayIndex,
                    OrchestraFamilyIndex = s.Family.OrchestraFamilyIndex
                },
                FamilyId = s.FamilyId,
                IsDoubling = s.IsDoubling,
                SectionWithinOrchestraIndex = s.SectionWithinOrchestraIndex,
                Abbreviations = s.Abbreviations.Select(a => new SectionAbbreviationModel
                {
                    Id = a.Id,
                    SectionId = a.SectionId,
                    Culture = a.Culture,
                    IsDefault = a.IsDefault,
                    Name = a.Name,
                    CreatedAtUtc = a.CreatedAtUtc,
                    CreatedBy = a.CreatedBy,
                    LastModifiedAtUtc = a.LastModifiedAtUtc,
                    LastModifiedBy = a.LastModifiedBy
                }).ToList(),
                Names = s.Names.Select(n => new SectionNameModel
                {
                    Id = n.Id,
                    SectionId = n.SectionId,
                    IsDefault = n.IsDefault,
                    Culture = n.Culture,
                    Name = n.Name,
                    IsPlural = n.IsPlural,
                    CreatedAtUtc = n.CreatedAtUtc,
                    CreatedBy = n.CreatedBy,
                    LastModifiedAtUtc = n.LastModifiedAtUtc,
                    LastModifiedBy = n.LastModifiedBy
                }).ToList()
            };

            return sectionModel;
        }
    }

    public IEnumerable<SectionModel> GetSectionsByFamilyName(string familyName)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            // The name must match exactly. An unknown name raises ArgumentServiceException with
            // the key "InvalidFamilyName" and the name given.
            var family = context.Families.FirstOrDefault(f => f.Name == familyName);
            if (family == null)
            {
                throw new ArgumentServiceException("InvalidFamilyName", familyName);
            }

            var familyId = family.Id;

            return GetSectionsByFamilyId(familyId);
        }
    }

    public async Task SaveSections(ObservableCollection<SectionModel> sectionModels)
    {
        try
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // All sections are loaded with tracking, so edits made to them by PopulateSection
                // are written by the SaveChangesAsync calls on this same context.
                Section[] sections = await context.Sections.ToArrayAsync();
                Family[] families = await context.Families.AsNoTracking().ToArrayAsync();

                foreach (var sectionModel in sectionModels)
                {
                    // A model whose Id has no row becomes a new Section with that Id. Rows with no
                    // matching model are left untouched, so this method never deletes sections.
                    var section = sections.Where(s => s.Id == sectionModel.Id).FirstOrDefault();

                    if (section == null)
                    {
                        section = new Section()
                        {
                            Id = sectionModel.Id
                        };
                        context.Sections.Add(section);
                    }

                    await PopulateSection(context, section, sectionModel);
                }

                await context.SaveChangesAsync();
            }
        }
        catch (System.Exception error)
        {
            _logger.LogError(error, "Could not save changes to sections.");
        }
    }

    private async Task PopulateSection(ApplicationDbContext context, Section section, SectionModel sectionModel)
    {
        section.SectionDisplayIndex = sectionModel.SectionDisplayIndex;
        section.SectionWithinOrchestraIndex = sectionModel.SectionWithinOrchestraIndex;
        // The family comes from the nested Family model's Id, not from the model's FamilyId
        // property.
        section.FamilyId = sectionModel.Family.Id;

        // This save runs before the child tables are written because those writes use other
        // contexts, and a newly added section must already exist in the database for their
        // SectionId to refer to it.
        await context.SaveChangesAsync();

        await SaveAbbreviationsAsync(sectionModel.Abbreviations, section.Id);
        await SaveInstrumentNamesAsync(sectionModel.Names, section.Id);
        await context.SaveChangesAsync();
    }

    public async Task SaveAbbreviationsAsync(IEnumerable<SectionAbbreviationModel> abbreviationModels, Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            SectionAbbreviation[] abbreviations = await context.SectionAbbreviations.Where(a => a.SectionId == sectionId).ToArrayAsync();

            // This replaces the section's abbreviations with the given set, matched by Id. For
            // example, with stored A and B and models B and C, A is deleted, B is updated and C is
            // inserted. An empty sequence deletes every abbreviation of the section.
            var abbreviationsToDelete = abbreviations.Where(a => !abbreviationModels.Any(m => m.Id == a.Id));
            context.SectionAbbreviations.RemoveRange(abbreviationsToDelete);

            // Deletions are saved before the upserts, then the rows are reloaded so the loop below
            // matches models only against rows that still exist.
            await context.SaveChangesAsync();

            abbreviations = await context.SectionAbbreviations.Where(a => a.SectionId == sectionId).ToArrayAsync();

            foreach (var abbreviationModel in abbreviationModels)
            {
                // Only rows already belonging to this section are searched, so a model Id found
                // nowhere here is added as a new row with that Id.
                var abbreviation = abbreviations.FirstOrDefault(a => a.Id == abbreviationModel.Id);

                if (abbreviation == null)
                {
                    abbreviation = new SectionAbbreviation()
                    {
                        Id = abbreviationModel.Id
                    };
                    context.SectionAbbreviations.Add(abbreviation);
                }

                abbreviation.SectionId = sectionId;
                abbreviation.Name = abbreviationModel.Name;
                abbreviation.Culture = abbreviationModel.Culture;
                abbreviation.IsDefault = abbreviationModel.IsDefault;
            }

            await context.SaveChangesAsync();
        }
    }

    public async Task SaveInstrumentNamesAsync(IEnumerable<SectionNameModel> sectionNameModels, Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            SectionName[] sectionNames = await context.SectionNames.Where(a => a.SectionId == sectionId).ToArrayAsync();

            // Same reconciliation as for abbreviations: stored names whose Id is absent from the
            // models are removed. An empty sequence removes all of the section's names.
            var sectionNamesToDelete = sectionNames.Where(a => !sectionNameModels.Any(m => m.Id == a.Id));
            context.SectionNames.RemoveRange(sectionNamesToDelete);

            await context.SaveChangesAsync();

            sectionNames = await context.SectionNames.Where(a => a.SectionId == sectionId).ToArrayAsync();

            foreach (var sectionNameModel in sectionNameModels)
            {
                var sectionName = sectionNames.FirstOrDefault(a => a.Id == sectionNameModel.Id);

                if (sectionName == null)
                {
                    sectionName = new SectionName()
                    {
                        Id = sectionNameModel.Id
                    };
                    context.SectionNames.Add(sectionName);
                }

                sectionName.Name = sectionNameModel.Name;
                sectionName.SectionId = sectionId;
                sectionName.Culture = sectionNameModel.Culture;
                sectionName.IsDefault = sectionNameModel.IsDefault;
                // Unlike abbreviations, names also carry the plural flag.
                sectionName.IsPlural = sectionNameModel.IsPlural;
            }

            await context.SaveChangesAsync();
        }
    }

    public int GetSectionWithinOrchestraIndex(Guid sectionId)
    {
        using (var context = _contextFactory.CreateDbContext())
        {
            // When no section has this Id, FirstOrDefault on an int yields 0, which cannot be told
            // apart from a stored index of 0.
            return context.Sections
                .Where(s => s.Id == sectionId)
                .Select(s => s.SectionWithinOrchestraIndex)
                .FirstOrDefault();
        }
    }

    public async Task<(Guid SectionId, string Name)?> GetSectionIdAndInstrumentAbbreviationByInstrumentNameAsync(string instrumentName)
    {
		var culture = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language");

		using (var context = _contextFactory.CreateDbContext())
        {
			// EF.Functions.Like compares using the database's LIKE rules, so '%' and '_' in
			// instrumentName act as wildcards. The first matching instrument wins, and the query
			// imposes no ordering.
			var instrument = await context.Instruments
				.Where(i => i.Names.Any(n => EF.Functions.Like(n.Name, instrumentName)))
				.Select(i => new
				{
					i.SectionId,
					Name = i.Abbreviations
							.Where(a => a.IsDefault && (a.Culture == culture || a.Culture == "en"))
							.Select(a => a.Name)
							.First()
				})
				.FirstOrDefaultAsync();

			// Null means no instrument name matched.
			return instrument != null ? new(instrument.SectionId, instrument.Name) : null;
        }
    }

    public async Task<IEnumerable<string>> GetSectionAbbreviationsBySectionId(Guid sectionId)
    {
        var culture = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language");

        using (var context = _contextFactory.CreateDbContext())
        {
			// Default and non-default abbreviations are both returned, longest first. For example,
			// "Vln" and "Vl" come back as ["Vln", "Vl"]. An unknown section gives an empty array.
			string[] abbreviations = await context.SectionAbbreviations
				.Where(sa =>
					sa.SectionId == sectionId
					&& (sa.Culture == culture || sa.Culture == "en")
				)
				.Select(sa => sa.Name)
				.OrderByDescending(a => a.Length)
				.ToArrayAsync();

			return abbreviations;
		}
    }
}
