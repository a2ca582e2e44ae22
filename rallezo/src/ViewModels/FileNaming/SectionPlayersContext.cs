/*
 * Bundles, as delegates, what a section's player list reads from and reports to its surroundings,
 * so settings, catalogue, section ids and file numbers are fetched on each call instead of being
 * fixed when the record is built.
 */
using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// The world outside one section's player list: the build settings, the instrument catalogue,
/// the ensemble's section ids, the change notification and the file numbers.
/// </summary>
public sealed record SectionPlayersContext(
    Func<PlayerBuildSettings?> PlayerBuildSettings,
    Func<InstrumentCatalogue?> Catalogue,
    Func<IReadOnlyCollection<Guid>> EnsembleSectionIds,
    Action<SectionModel> PlayersChanged,
    Func<SectionModel, SectionFileNumbers>? FileNumbers = null)
{
    /// <summary>
    /// Inert context: settings and catalogue return null, there are no section ids, changes are
    /// dropped and no file numbers are given.
    /// </summary>
    public static SectionPlayersContext None { get; } = new(
        PlayerBuildSettings: () => null,
        Catalogue: () => null,
        EnsembleSectionIds: () => [],
        PlayersChanged: _ => { });
}
