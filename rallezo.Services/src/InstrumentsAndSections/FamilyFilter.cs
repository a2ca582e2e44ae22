/*
 * Builds the family options from a loaded ensemble's enabled sections and uses them for a player
 * filter. AllExceptStrings derives a preset selection from those options. Predicate turns any
 * selection into a test on a player's section family. Unavailable lists the selected ids that fall
 * outside the current options, for example after another ensemble loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>Filtering players by section family. The filter only shows families the
/// loaded ensemble actually has.</summary>
public static class FamilyFilter
{
    /// <summary>The families of the ensemble's enabled sections, in display order.</summary>
    public static IReadOnlyList<FamilyModel> Options(IEnumerable<SectionModel> sections)
        => sections.Where(s => s.IsEnabled)
            .OrderBy(s => s.SectionDisplayIndex)
            .Select(s => s.Family)
            .DistinctBy(f => f.Id)
            .ToArray();

    /// <summary>Every family but Strings, Score and Soloist; none when the ensemble has no
    /// Strings or when nothing but Extra would be left.</summary>
    public static IReadOnlyList<Guid> AllExceptStrings(IEnumerable<FamilyModel> options)
    {
        // Example: options Strings, Brass, Score give others = Brass, which is returned. Options
        // Strings and Extra give others = Extra only, so the result is empty. Options without
        // Strings also give an empty result.
        Guid[] available = options.Select(f => f.Id).ToArray();
        Guid[] others = [.. available.Where(id =>
            id != Families.StringsFamilyId
            && id != Families.ScoreFamilyId && id != Families.SoloistFamilyId)];
        return available.Contains(Families.StringsFamilyId)
            && others.Any(id => id != Families.ExtraFamilyId)
            ? others
            : [];
    }

    /// <summary>
    /// An empty selection lets every player through. The collection is captured and not copied, so
    /// later changes to it change what the predicate accepts.
    /// </summary>
    public static Func<PlayerModel, bool> Predicate(IReadOnlyCollection<Guid> selected)
        => player => selected.Count == 0 || selected.Contains(player.Section.Family.Id);

    /// <summary>Selected families the ensemble doesn't have any more.</summary>
    public static IReadOnlyList<Guid> Unavailable(IEnumerable<Guid> selected, IEnumerable<FamilyModel> options)
    {
        // The order of the selected ids is kept, and a repeated unavailable id appears once for
        // each time it was selected.
        HashSet<Guid> ids = options.Select(f => f.Id).ToHashSet();
        return selected.Where(id => !ids.Contains(id)).ToArray();
    }
}
