/*
 * Ranks abbreviations against a section by where their instrument belongs. A tier of 0, 1 or 2
 * breaks ties after name length when ordering, and alone orders the case-insensitive exact name
 * matches when resolving text. Everything is computed from the arguments, with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>
/// Pure ranking of instruments against a section. Stateless and synchronous.
/// </summary>
public static class InstrumentPreference
{
    /// <summary>0 = in this section itself, 1 = in this section's ensemble, 2 = elsewhere.</summary>
    public static int Tier(IReadOnlyList<InstrumentMembershipModel> memberships, Guid sectionId, Guid ensembleId)
    {
        // Null memberships rank as elsewhere instead of throwing.
        if (memberships == null)
            return 2;

        // This check runs before the ensemble check, so an instrument that belongs to this section
        // still gets 0.
        if (memberships.Any(m => m.SectionId == sectionId))
            return 0;

        if (memberships.Any(m => m.EnsembleId == ensembleId))
            return 1;

        return 2;
    }

    public static int Tier(InstrumentModel instrument, SectionModel section)
    {
        // With no section every instrument ties at 0, so ordering falls back to name length and
        // lookup keeps input order.
        if (section == null)
            return 0;
        
        return Tier(instrument.Memberships, section.Id, section.EnsembleId);
    }

    /// <summary>Longest abbreviations first, then by closeness to the section.</summary>
    public static IReadOnlyList<InstrumentAbbreviationModel> InPreferenceOrder(
        IEnumerable<InstrumentAbbreviationModel> abbreviations,
        SectionModel section) => abbreviations
        .OrderByDescending(a => a.Name.Length)
        .ThenBy(a => Tier(a.Instrument, section))
        .ToArray();

    /// <summary>Resolves free text ("trumpet in bb") to the abbreviation it names.</summary>
    public static InstrumentAbbreviationModel Find(
        IEnumerable<InstrumentAbbreviationModel> abbreviations,
        string text,
        SectionModel section) => abbreviations
        .Where(a => string.Equals(a.Name, text, StringComparison.OrdinalIgnoreCase))
        .OrderBy(a => Tier(a.Instrument, section))
        .FirstOrDefault();
}
