/*
 * Holds an event's section allocations and carries player detail over from an earlier allocation.
 * KeepingDetailFrom indexes the earlier sections' player lists by section id and then rebuilds
 * each current section. A section with a null player list is filled from the earlier players
 * through PlayerNumbering.WithUnlisted. A section with listed players takes missing custom names
 * by position. Sections the earlier allocation lacks pass through unchanged.
 */
using System.Runtime.CompilerServices;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// How one musical event's players are allocated, section by section,
/// and, when given, which ensemble it uses.
/// </summary>
public sealed record Instrumentation(
    Guid? EnsembleId,
    IReadOnlyList<SectionAllocation> Sections)
{
    /// <summary>
    /// Carries detail over from a previous instrumentation. A section
    /// without players takes the previous section's players, extended or
    /// cut to its player count. A section with players takes any custom
    /// name it lacks from the previous player in the same position.
    /// </summary>
    public Instrumentation KeepingDetailFrom(Instrumentation? previous)
    {
        if (previous == null)
        {
            return this;
        }

        // Only sections whose Players list is not null count. If a section id appears more than
        // once, the first such section wins; the GroupBy keeps ToDictionary from throwing on the
        // duplicate key.
        var previousPlayers = previous.Sections
            .Where(s => s.Players != null)
            .GroupBy(s => s.SectionId)
            .ToDictionary(g => g.Key, g => g.First().Players!);

        return this with
        {
            Sections = Sections.Select(section =>
            {
                if (!previousPlayers.TryGetValue(section.SectionId, out var before))
                {
                    return section;
                }

                // The earlier list is extended or cut to PlayerCount. With 3 earlier players, a
                // count of 2 keeps the first two, and a count of 5 adds section defaults numbered
                // on from them. An empty earlier list leaves the section as it is. For listed
                // players, a custom name the player already has is never overwritten.
                return section.Players == null
                    ? (before.Count == 0
                        ? section
                        : section with
                        {
                            Players = PlayerNumbering.WithUnlisted(before, section.PlayerCount).ToArray(),
                        })
                    : section with
                    {
                        Players = section.Players.Select((player, i) =>
                            player.CustomName == null && i < before.Count && before[i].CustomName is { } name
                                ? player with { CustomName = name }
                                : player).ToArray(),
                    };
            }).ToArray(),
        };
    }

    /// <summary>
    /// No ensemble and no sections.
    /// </summary>
    public static Instrumentation Empty { get; } = new(null, Array.Empty<SectionAllocation>());
}
