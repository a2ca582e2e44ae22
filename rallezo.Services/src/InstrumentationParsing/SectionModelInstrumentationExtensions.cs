/*
 * Moves player allocations between Instrumentation values and SectionModel rows in both
 * directions. ApplyTo matches allocations to rows by section id and, for each one, takes explicit
 * players, sets a positive sub-number range, drops an existing range, or only sets the count.
 * ToInstrumentation reads every row back as one allocation carrying its count and players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentationParsing;

/// <summary>
/// Bridges the model-layer instrumentation types and the UI-layer sections. The
/// conversion is kept out of the models, so <see cref="Instrumentation"/> does not
/// know about <see cref="SectionModel"/>.
/// </summary>
public static class SectionModelInstrumentationExtensions
{
    /// <summary>Applies the instrumentation to the sections it tags (each allocation's numbers, labels and doubling designations).</summary>
    public static void ApplyTo(this Instrumentation instrumentation, IEnumerable<SectionModel> sections)
    {
        // Throws if two sections share an id. Allocations whose id is not among the sections are
        // skipped below.
        var byId = sections.ToDictionary(s => s.Id);
        foreach (var allocation in instrumentation.Sections)
        {
            if (!byId.TryGetValue(allocation.SectionId, out var section)) continue;

            if (allocation.Players is not null)
            {
                // Entered players keep the labels the section already has.
                section.NumberOfPlayersInSection = allocation.PlayerCount;
                section.Players = KeepingLabels(allocation, section.Players);
            }
            else if (allocation.SubNumberRange is { } range and > 0)
            {
                section.NumberOfPlayersInSection = allocation.PlayerCount;
                section.Players = PlayerNumbering.WithRange(section.Players, range);
            }
            // A range typed as just the count (`Violin 8.8`) is the same as no
            // range at all (`Violin 8`), so clear a row that already carries one
            // rather than leaving a meaningless `.8` on it.
            else if (allocation.SubNumberRange is 0 && PlayerNumbering.IsRange(section.Players, allocation.PlayerCount))
            {
                section.NumberOfPlayersInSection = allocation.PlayerCount;
                section.Players = PlayerNumbering.WithoutRange(section.Players, allocation.PlayerCount);
            }
            else
                section.SetPlayerCount(allocation.PlayerCount);
        }
    }

    private static IReadOnlyList<PlayerSpec> KeepingLabels(SectionAllocation allocation, IReadOnlyList<PlayerSpec> before)
    {
        // Players with a designation word lose their display number, so only custom names and
        // plain display numbers count as labels below.
        var parsed =
            before
                .Select(p => p.Designation != PartDesignation.None ? p with { DisplayNumber = null } : p)
                .ToArray();
        var players = allocation.Players!;
        // Index of the last player with a custom name or display number among the first
        // PlayerCount existing players, or -1 when there is none.
        var lastLabelled = Array.FindLastIndex(
            parsed.Take(allocation.PlayerCount).ToArray(),
            p => p.CustomName is not null || p.DisplayNumber is not null);
        // A label beyond the entered players would be lost, so the list is padded to PlayerCount.
        // For example, a count of 4 with two entered players and a label on existing index 3 gives
        // 3 < 2 false, so WithUnlisted fills the list up to four.
        if (!(lastLabelled < players.Count))
            players = PlayerNumbering.WithUnlisted(players, allocation.PlayerCount);

        return SectionModel.KeepLabels(players, parsed, false, false);
    }

    /// <summary>The sections' player allocations as an instrumentation.</summary>
    public static Instrumentation ToInstrumentation(this IEnumerable<SectionModel> sections, Guid? ensembleId = null) =>
        new(ensembleId, sections
            .Select(s => new SectionAllocation(s.Id, s.NumberOfPlayersInSection, s.Players))
            .ToArray());
}
