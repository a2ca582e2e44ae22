/*
 * Builds a map from imported section ids to this computer's section ids, then applies it to plain
 * ids and to JSON text. ForAsync must create the instance: it loads the local non-stage sections
 * of the package's ensembles and pairs each imported section with a local one of the same ensemble
 * and role. Both Resolve overloads read that fixed map and leave anything unmapped untouched.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Tracks how each imported section resolves to a section on THIS computer.
/// A matching section is found by ensemble name plus section role, and every
/// reference to an imported section id is rewritten to the local section's id —
/// both as a plain id and anywhere the id shows up inside saved JSON text.
/// </summary>
internal sealed class ImportedSectionIds
{
    /// <summary>
    /// Holds only ids that actually change. A section with no local match, or one whose id is
    /// already the same, is absent, so lookups fall back to the original id.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, Guid> _ids;

    private ImportedSectionIds(IReadOnlyDictionary<Guid, Guid> ids)
    {
        _ids = ids;
    }

    public static async Task<ImportedSectionIds> ForAsync(
        ApplicationDbContext context,
        SettingsPackage package,
        CancellationToken cancellationToken)
    {
        // Only template sections take part in remapping — a stage placement on
        // the other computer is not that computer's section id.
        var sections = package.Contents.InstrumentLibrary?.Sections
                           .Where(s => s.Role is not SectionRole.None)
                           .ToList()
                       ?? [];

        if (sections.Count == 0)
            return new ImportedSectionIds(new Dictionary<Guid, Guid>());

        var ensembleIds = sections.Select(s => s.EnsembleId).Distinct().ToList();
        // Loads all candidates in one query and does the matching in memory. Only id, ensemble and
        // role are fetched.
        var local = await context.Sections.AsNoTracking()
            .Where(s => ensembleIds.Contains(s.EnsembleId) && s.Role != SectionRole.None)
            .Select(s => new { s.Id, s.EnsembleId, s.Role })
            .ToListAsync(cancellationToken);

        var ids = new Dictionary<Guid, Guid>();
        foreach (var section in sections)
        {
            // If several local sections share the same ensemble and role, the first one returned
            // wins.
            var match = local.FirstOrDefault(l =>
                l.EnsembleId == section.EnsembleId && l.Role == section.Role);

            if (match is not null && match.Id != section.Id)
                ids[section.Id] = match.Id;
        }

        return new ImportedSectionIds(ids);
    }

    public Guid Resolve(Guid sectionId)
        => _ids.TryGetValue(sectionId, out var local) ? local : sectionId;

    public string Resolve(string json)
    {
        if (string.IsNullOrEmpty(json)) return json;
        foreach (var (imported, local) in _ids)
        {
            // Matches the hyphenated Guid text in any letter case, so an upper-case id in the JSON
            // is also replaced. The local id is always written in lower case.
            json = Regex.Replace(
                json,
                Regex.Escape(imported.ToString()),
                local.ToString(),
                RegexOptions.IgnoreCase);
        }

        return json;
    }
}
