/*
 * Copies one ensemble and everything hanging off it into a new ensemble whose id the caller
 * supplies, all through one shared database context. CopyAsync runs the steps in a fixed order,
 * and each step saves its own changes. The _ids map starts with the ensemble pair and gains one
 * entry per section. Remap uses that map to rewrite old ids inside JSON text, so the preset,
 * scheme and shorthand steps must run after the sections are copied.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace rallezo.Services.Ensembles;

/// <summary>
/// Copies one ensemble — descriptors, taxonomy, file naming, presets, parsing schemes — into a
/// brand-new ensemble with new identity, so the copy can be edited without touching the original.
/// References stored inside JSON columns are remapped to the new ids.
/// </summary>
internal sealed class EnsembleDuplicator
{
    private readonly ApplicationDbContext _context;
    private readonly Guid _sourceId;
    private readonly Guid _copyId;
    /// <summary>
    /// Maps each old id to its new id for Remap. It holds only the ensemble pair and the section
    /// pairs; naming group ids are tracked in a separate map.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _ids = new();

    public EnsembleDuplicator(ApplicationDbContext context, Guid sourceId, Guid copyId)
    {
        _context = context;
        _sourceId = sourceId;
        _copyId = copyId;
        // Seeding the ensemble pair here means Remap rewrites references to the source ensemble
        // itself, not only to its sections.
        _ids[sourceId] = copyId;
    }

    /// <summary>
    /// The order matters: the ensemble row must exist before rows that carry its id, the naming
    /// group map feeds section copying, and sections must fill _ids before presets, schemes and
    /// shorthand are remapped.
    /// </summary>
    public async Task CopyAsync(IReadOnlyDictionary<string, string> names, CancellationToken cancellationToken)
    {
        await CopyEnsembleAsync(names, cancellationToken);
        var groups = await CopyNamingGroupsAsync(cancellationToken);
        await CopySectionsAsync(groups, cancellationToken);
        await CopyProfileAsync(cancellationToken);
        await CopyPresetsAsync(cancellationToken);
        await CopySchemesAsync(cancellationToken);
        await CopyShorthandAsync(cancellationToken);
    }

    private async Task CopyShorthandAsync(CancellationToken cancellationToken)
    {
        // The source is read untracked, while the copy is loaded tracked so that setting its
        // properties is saved by SaveChangesAsync below.
        var source = await _context.Ensembles.AsNoTracking()
            .SingleAsync(e => e.Id == _sourceId, cancellationToken);
        var copy = await _context.Ensembles.SingleAsync(e => e.Id == _copyId, cancellationToken);
        // The key is copied as it stands, but the matches text is passed through Remap so its
        // section and ensemble ids point at the copies.
        copy.ShorthandKey = source.ShorthandKey;
        copy.ShorthandMatches = Remap(source.ShorthandMatches);
        await _context.SaveChangesAsync(cancellationToken);
    }

    private async Task CopyEnsembleAsync(IReadOnlyDictionary<string, string> names, CancellationToken cancellationToken)
    {
        // The copy is placed after every existing ensemble: a highest DisplayIndex of 4 gives 5,
        // and an empty table gives a null maximum, so the index becomes 0 + 1 = 1.
        var displayIndex = (await _context.Ensembles.MaxAsync(e => (int?)e.DisplayIndex, cancellationToken) ?? 0) + 1;
        var ensemble = new Ensemble
        {
            Id = _copyId,
            IsBuiltIn = false,
            DisplayIndex = displayIndex
        };
        // Cultures with blank or whitespace names are skipped, and the rest are trimmed. For
        // example, {"en": " Strings ", "de": ""} gives one English name "Strings".
        foreach (var (culture, name) in names.Where(n => !string.IsNullOrWhiteSpace(n.Value)))
        {
            // Every name added here is marked IsDefault, one for each culture that has a name.
            ensemble.Names.Add(new EnsembleName
            {
                Id = Guid.NewGuid(),
                Culture = culture,
                Name = name.Trim(),
                IsDefault = true
            });
        }
        _context.Ensembles.Add(ensemble);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns a map from each source naming group id to its copy's id. CopySectionsAsync uses this
    /// map to re-point section group references.
    /// </summary>
    private async Task<Dictionary<Guid, Guid>> CopyNamingGroupsAsync(CancellationToken cancellationToken)
    {
        var copies = new Dictionary<Guid, Guid>();
        foreach (var group in await _context.SectionNamingGroups.AsNoTracking()
            .Where(g => g.EnsembleId == _sourceId)
            .ToListAsync(cancellationToken))
        {
            var copy = new SectionNamingGroup
            {
                Id = Guid.NewGuid(),
                EnsembleId = _copyId,
                Name = group.Name,
                DisplayIndex = group.DisplayIndex,
                Prefix = group.Prefix,
                Suffix = group.Suffix,
                NumberStyle = group.NumberStyle,
                SubNumberStyle = group.SubNumberStyle,
                SubNumberSeparator = group.SubNumberSeparator,
                NameSubNumberStyle = group.NameSubNumberStyle,
                NameSubNumberSeparator = group.NameSubNumberSeparator
            };
            // The map is filled before saving because the new ids are generated here, not by the
            // database.
            copies[group.Id] = copy.Id;
            _context.SectionNamingGroups.Add(copy);
        }
        await _context.SaveChangesAsync(cancellationToken);
        return copies;
    }

    private async Task CopySectionsAsync(IReadOnlyDictionary<Guid, Guid> groups, CancellationToken cancellationToken)
    {
        // AsSplitQuery loads the three included collections in separate queries instead of one
        // joined result that multiplies rows.
        var sections = await _context.Sections.AsNoTracking()
            .Include(s => s.Names)
            .Include(s => s.Abbreviations)
            .Include(s => s.InstrumentMemberships)
            .AsSplitQuery()
            .Where(s => s.EnsembleId == _sourceId)
            .ToListAsync(cancellationToken);

        // Two passes: every new section id is assigned before any copy is built.
        foreach (var section in sections)
        {
            _ids[section.Id] = Guid.NewGuid();
        }
        foreach (var section in sections)
        {
            var id = _ids[section.Id];
            var copy = new Section
            {
                Id = id,
                LegacyName = section.LegacyName,
                EnsembleId = _copyId,
                FamilyId = section.FamilyId,
                Kind = section.Kind,
                Role = section.Role,
                SectionDisplayIndex = section.SectionDisplayIndex,
                SectionWithinOrchestraIndex = section.SectionWithinOrchestraIndex,
                SectionNamingGroupId = section.SectionNamingGroupId is { } groupId && groups.TryGetValue(groupId, out var copiedGroup)
                    ? copiedGroup
                    : null,
                IsBuiltIn = false,
                IsEnabled = section.IsEnabled
            };
            foreach (var name in section.Names)
            {
                copy.Names.Add(new SectionName
                {
                    Id = Guid.NewGuid(),
                    Name = name.Name,
                    Culture = name.Culture,
                    IsDefault = name.IsDefault,
                    IsPlural = name.IsPlural
                });
            }
            foreach (var abbreviation in section.Abbreviations)
            {
                copy.Abbreviations.Add(new SectionAbbreviation
                {
                    Id = Guid.NewGuid(),
                    Name = abbreviation.Name,
                    Culture = abbreviation.Culture,
                    IsDefault = abbreviation.IsDefault
                });
            }
            foreach (var membership in section.InstrumentMemberships)
            {
                // SectionId is set explicitly to the new section id, while InstrumentId is shared
                // with the source because instruments are not copied.
                copy.InstrumentMemberships.Add(new SectionInstrument
                {
                    SectionId = id,
                    InstrumentId = membership.InstrumentId
                });
            }
            _context.Sections.Add(copy);
        }
        // Sections are saved before their print defaults are built, so the copied section rows
        // already exist when the defaults that point at them are inserted.
        await _context.SaveChangesAsync(cancellationToken);

        // Print defaults are found through their section's ensemble, so every SectionId here
        // belongs to a copied section and the _ids lookup below finds it.
        var printDefaults = await _context.SectionPrintDefaults.AsNoTracking()
            .Include(p => p.PartOverrides)
            .Where(p => p.Section.EnsembleId == _sourceId)
            .ToListAsync(cancellationToken);
        foreach (var printDefault in printDefaults)
        {
            var copy = new SectionPrintDefault
            {
                Id = Guid.NewGuid(),
                Name = printDefault.Name,
                DisplayNames = printDefault.DisplayNames is null ? null : new Dictionary<string, string>(printDefault.DisplayNames),
                SectionId = _ids[printDefault.SectionId],
                PaperId = printDefault.PaperId,
                DefaultNumCopies = printDefault.DefaultNumCopies,
                DefaultPrintType = printDefault.DefaultPrintType,
                DefaultPrintPartNumbers = printDefault.DefaultPrintPartNumbers,
                DeskNumberPrefix = printDefault.DeskNumberPrefix,
                CopyNumbering = printDefault.CopyNumbering
            };
            foreach (var partOverride in printDefault.PartOverrides)
            {
                copy.PartOverrides.Add(new PartPrintOverride
                {
                    Id = Guid.NewGuid(),
                    DisplayIndex = partOverride.DisplayIndex,
                    PartNumber = partOverride.PartNumber,
                    Designation = partOverride.Designation,
                    InstrumentId = partOverride.InstrumentId,
                    PaperId = partOverride.PaperId,
                    NumCopies = partOverride.NumCopies,
                    PrintType = partOverride.PrintType,
                    PrintPartNumbers = partOverride.PrintPartNumbers,
                    DeskNumberPrefix = partOverride.DeskNumberPrefix,
                    CopyNumbering = partOverride.CopyNumbering
                });
            }
            _context.SectionPrintDefaults.Add(copy);
        }
        await _context.SaveChangesAsync(cancellationToken);
    }

    private async Task CopyProfileAsync(CancellationToken cancellationToken)
    {
        // At most one profile is copied, the first one found. If the source has no profile, this
        // step writes nothing.
        var profile = await _context.FileNamingProfiles.AsNoTracking()
            .FirstOrDefaultAsync(p => p.EnsembleId == _sourceId, cancellationToken);
        if (profile is not null)
        {
            // The new profile is built by CopyFor, given the copy's ensemble id.
            _context.FileNamingProfiles.Add(profile.CopyFor(_copyId));
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task CopyPresetsAsync(CancellationToken cancellationToken)
    {
        foreach (var preset in await _context.QuickInstrumentations.AsNoTracking()
            .Where(q => q.EnsembleId == _sourceId)
            .ToListAsync(cancellationToken))
        {
            _context.QuickInstrumentations.Add(new QuickInstrumentation
            {
                Id = Guid.NewGuid(),
                DisplayIndex = preset.DisplayIndex,
                DisplayName = preset.DisplayName,
                DisplayNames = preset.DisplayNames is null ? null : new Dictionary<string, string>(preset.DisplayNames),
                Structure = Remap(preset.Structure),
                EnsembleId = _copyId,
                IsMandatory = preset.IsMandatory,
                Icon = preset.Icon,
                InUse = preset.InUse,
                IsEditable = true
            });
        }
        await _context.SaveChangesAsync(cancellationToken);
    }

    private async Task CopySchemesAsync(CancellationToken cancellationToken)
    {
        var schemes = await _context.InstrumentationParsingSchemes.AsNoTracking()
            .Include(s => s.Segments)
            .Where(s => s.EnsembleId == _sourceId)
            .ToListAsync(cancellationToken);
        foreach (var scheme in schemes)
        {
            var copy = new InstrumentationParsingScheme
            {
                Id = Guid.NewGuid(),
                EnsembleId = _copyId,
                Name = scheme.Name,
                IsBuiltIn = false,
                IsDefault = scheme.IsDefault,
                UsesSeparatorSettings = scheme.UsesSeparatorSettings,
                PrimarySeparators = scheme.PrimarySeparators.ToArray(),
                SecondarySeparators = scheme.SecondarySeparators.ToArray(),
                TertiarySeparators = scheme.TertiarySeparators.ToArray(),
                LeftBrackets = scheme.LeftBrackets.ToArray(),
                RightBrackets = scheme.RightBrackets.ToArray()
            };
            foreach (var segment in scheme.Segments)
            {
                copy.Segments.Add(new InstrumentationParsingSegment
                {
                    Id = Guid.NewGuid(),
                    Order = segment.Order,
                    Kind = segment.Kind,
                    Locator = Remap(segment.Locator),
                    Targets = Remap(segment.Targets),
                    Options = Remap(segment.Options),
                    DoublingStyle = segment.DoublingStyle
                });
            }
            _context.InstrumentationParsingSchemes.Add(copy);
        }
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Old ids that survive inside JSON columns (a preset structure or a scheme referencing the
    /// ensemble or its sections) are rewritten to their copies. Ids are GUIDs, so a straight textual
    /// replacement cannot touch anything that is not meant to change.
    /// </summary>
    private string? Remap(string? json)
    {
        // Null or empty input is returned unchanged without scanning the map.
        if (string.IsNullOrEmpty(json))
        {
            return json;
        }
        // The replacement runs once per pair in _ids, covering the ensemble and every copied
        // section. Naming group ids are left as they are.
        foreach (var (oldId, newId) in _ids)
        {
            // Guid.ToString() gives the hyphenated lowercase form, and IgnoreCase also matches the
            // same id written in uppercase. Escape makes the hyphens match literally.
            json = Regex.Replace(json, Regex.Escape(oldId.ToString()), newId.ToString(), RegexOptions.IgnoreCase);
        }
        return json;
    }
}
