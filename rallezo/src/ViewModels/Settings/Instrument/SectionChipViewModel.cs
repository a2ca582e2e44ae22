namespace rallezo.ViewModels.Settings.Instrument;

/// <summary>
/// One row of membership display on the Instruments page: a section
/// label alongside the ensemble it belongs to. The label is built
/// by the producing view-model via the {@see SectionLabel.Of} helper,
/// which is the single source of truth for naming-group-vs-fallback
/// logic — the chip itself stays a dumb wrapper.
/// </summary>
public sealed record SectionChipViewModel(string Section, string Ensemble);
