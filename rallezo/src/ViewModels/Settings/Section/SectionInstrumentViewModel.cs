/*
 * Immutable record pairing an instrument with its display name, optional detail and add/remove
 * flags.
 */
using System;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.Settings.Section;

public sealed record SectionInstrumentViewModel(
    InstrumentModel Instrument,
    string Name,
    bool CanRemove,
    bool CanAdd = true,
    String? Detail = null)
{
}
