/*
 * Defines the three fixed sections for score, soloist and extra parts: the family each belongs to,
 * and its names, plurals and abbreviations per language. CreateModel turns these into an unsaved
 * section model with fresh ids, and CreateModels builds all three in Roles order. AddMissingAsync
 * stores the roles an ensemble lacks, with the same texts plus the extra part's English aliases.
 * It places each one in the orchestra order and saves them in a single call.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>
/// The fixed sections meant for the score and soloist printing roles and for the extra parts.
/// They don't belong to any section family the way the built-in sections do.
/// </summary>
public static class RoleSections
{
    /// <summary>The roles that have a fixed section.</summary>
    public static readonly IReadOnlyList<SectionRole> Roles =
    [
        SectionRole.Score, SectionRole.Soloist, SectionRole.Extra
    ];

    /// <summary>Whether the role has a fixed section.</summary>
    public static bool IsRoleSection(SectionRole role) => role != SectionRole.None;

    /// <summary>The section family the role's section belongs to.</summary>
    public static Guid FamilyId(SectionRole role) => role switch
    {
        SectionRole.Score => Families.ScoreFamilyId,
        SectionRole.Soloist => Families.SoloistFamilyId,
        SectionRole.Extra => Families.ExtraFamilyId,
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };

    /// <summary>The texts per language: culture, name, plural and abbreviation.</summary>
    public static IReadOnlyList<(string Culture, string Name, string Plural, string Abbreviation)>
        Texts(SectionRole role) => role switch
        {
            SectionRole.Score =>
            [
                ("en", "Score", "Scores", "Score"),
                ("fi", "Partituuri", "Partituurit", "Part"),
                ("fr", "Partition", "Partitions", "Part"),
                ("pl", "Partytura", "Partytury", "Part"),
                ("sv", "Partitur", "Partitur", "Part")
            ],
            SectionRole.Soloist =>
            [
                ("en", "Soloist", "Soloists", "Solo"),
                ("fi", "Solisti", "Solistit", "Sol"),
                ("fr", "Soliste", "Solistes", "Solo"),
                ("pl", "Solo", "Soli", "Solo"),
                ("sv", "Solist", "Solister", "Sol")
            ],
            SectionRole.Extra => ExtraSection.Texts,
            _ => throw new ArgumentOutOfRangeException(nameof(role))
        };

    // ===== View models =====

    /// <summary>
    /// The view model of one role section: its own names with the abbreviation per language plus
    /// the extra part's other English aliases.
    /// </summary>
    public static SectionModel CreateModel(SectionRole role, Guid ensembleId, int displayIndex,
        int withinOrchestraIndex, FamilyModel family)
    {
        // Ids are new on every call, so two models of the same role never share ids.
        IReadOnlyList<(string Culture, string Name, string Plural, string Abbreviation)> texts = Texts(role);
        IReadOnlyList<string> aliases = role == SectionRole.Extra ? ExtraSection.EnglishAliases : [];
        // Each culture gives a singular then a plural name, followed by the extra part's aliases
        // as English names, plus one abbreviation per culture: the same set AddMissingAsync
        // stores.
        return new()
        {
            Id = Guid.NewGuid(),
            EnsembleId = ensembleId,
            Role = role,
            Family = family,
            SectionDisplayIndex = displayIndex,
            SectionWithinOrchestraIndex = withinOrchestraIndex,
            Names =
            [
                ..texts.SelectMany(t => new SectionNameModel[]
                {
                    new(Guid.NewGuid(), t.Name, t.Culture, true, false, true),
                    new(Guid.NewGuid(), t.Plural, t.Culture, false, true, true)
                }),
                ..aliases.Select(alias => new SectionNameModel(Guid.NewGuid(), alias, "en", false, false, true))
            ],
            Abbreviations =
            [
                ..texts.Select(t =>
                    new SectionAbbreviationModel(Guid.NewGuid(), t.Abbreviation, t.Culture, true, true))
            ]
        };
    }

    /// <summary>The view models of the role sections, in the sections' order.</summary>
    public static IReadOnlyList<SectionModel> CreateModels(Guid ensembleId,
        IEnumerable<FamilyModel> families)
    {
        // Throws if two families share an id; byId then throws if a role's family is missing.
        var byId = families.ToDictionary(f => f.Id);
        // Display and orchestra indices are both the role's place in Roles: 0, 1 and 2.
        return Roles.Select((role, i) =>
            CreateModel(role, ensembleId, i, i, byId[FamilyId(role)])).ToList();
    }

    // ===== Database =====

    /// <summary>Adds the role sections the ensemble does not have - the score first if its number
    /// is free, the others after the last section.</summary>
    public static async Task AddMissingAsync(ApplicationDbContext context, Guid ensembleId,
        CancellationToken cancellationToken = default)
    {
        // The ensemble's sections are loaded once; the list grows as roles are added below.
        List<Section> sections = await context.Sections
            .Where(s => s.EnsembleId == ensembleId)
            .ToListAsync(cancellationToken);
        // The ones added get the ensemble's default naming group.
        Guid? namingGroupId =
            await Services.FileNaming.SectionNamingGroupService.DefaultGroupIdAsync(context,
                ensembleId, cancellationToken);

        // A role is added only if none of the ensemble's sections has it, so a second call adds
        // nothing.
        foreach (SectionRole role in Roles.Where(r => !sections.Any(s => s.Role == r)))
        {
            // The score goes first (number 0) if that number is free, the others after the last.
            int number = role == SectionRole.Score &&
                         !sections.Any(s => s.SectionWithinOrchestraIndex == 0)
                ? 0
                : (sections.Count == 0 ? 0 : sections.Max(s => s.SectionWithinOrchestraIndex)) + 1;

            IReadOnlyList<(string Culture, string Name, string Plural, string Abbreviation)> texts = Texts(role);
            // The display index is always one past the current maximum, even for a score placed at
            // 0.
            var section = new Section
            {
                Id = Guid.NewGuid(),
                LegacyName = texts[0].Name,
                EnsembleId = ensembleId,
                FamilyId = FamilyId(role),
                Role = role,
                SectionDisplayIndex = sections.Count == 0 ? 0 : sections.Max(s => s.SectionDisplayIndex) + 1,
                SectionWithinOrchestraIndex = number,
                SectionNamingGroupId = namingGroupId
            };
            // Each culture gets a default singular name, a plural name and a default abbreviation,
            // all marked built-in.
            foreach ((string culture, string name, string plural, string abbreviation) in texts)
            {
                section.Names.Add(new SectionName
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    Culture = culture,
                    IsDefault = true,
                    IsPlural = false,
                    IsBuiltIn = true
                });
                section.Names.Add(new SectionName
                {
                    Id = Guid.NewGuid(),
                    Name = plural,
                    Culture = culture,
                    IsDefault = false,
                    IsPlural = true,
                    IsBuiltIn = true
                });
                section.Abbreviations.Add(new SectionAbbreviation
                {
                    Id = Guid.NewGuid(),
                    Name = abbreviation,
                    Culture = culture,
                    IsDefault = true,
                    IsBuiltIn = true
                });
            }

            // The aliases are extra English names, neither default nor plural.
            if (role == SectionRole.Extra)
                foreach (string alias in ExtraSection.EnglishAliases)
                    section.Names.Add(new SectionName
                    {
                        Id = Guid.NewGuid(),
                        Name = alias,
                        Culture = "en",
                        IsDefault = false,
                        IsPlural = false,
                        IsBuiltIn = true
                    });

            context.Sections.Add(section);
            await SectionsService.AddPrintDefaultAsync(context, section);
            // Adding it to the list makes the next role's numbers count it.
            sections.Add(section);
        }
        // Everything added above is saved in this single call, once every missing role is in
        // place.
        await context.SaveChangesAsync(cancellationToken);
    }
}
