/*
 * Presents one instrument as a row whose display properties recompute reactively. Each property
 * combines the translation source's current culture with the matching change on the instrument
 * model, and looks up the name, abbreviation or family for that culture. Ensembles and sections
 * share one stream that also fires again when the owner's selected filter changes, and each time
 * it asks the owner which memberships to show. Dispose releases all five property helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Instrument;

public class InstrumentViewModel : ReactiveObject, IDisposable
{
    private TranslationSource _translationSource;

    public InstrumentViewModel(InstrumentModel instrumentModel, InstrumentSettingsViewModel owner, TranslationSource translationSource)
    {
        _translationSource = translationSource;
        InstrumentModel = instrumentModel;

        // WhenAnyValue emits the current value on subscription, so every CombineLatest below gets
        // its first value at once, without waiting for a change.
        var cultureChanged = _translationSource.WhenAnyValue(t => t.CurrentCulture);

        _name = cultureChanged
            .CombineLatest(instrumentModel.WhenAnyValue(i => i.Names),
                (c, _) => instrumentModel.GetName(c).Name)
            .ToProperty(this, vm => vm.Name);

        _abbreviation = cultureChanged
            .CombineLatest(instrumentModel.WhenAnyValue(i => i.Abbreviations),
                (c, _) => instrumentModel.GetAbbreviation(c).Name)
            .ToProperty(this, vm => vm.Abbreviation);

        // Single source for both Ensembles and Sections so they auto-update
        // when the active filter changes. instrumentModel.Memberships is a plain
        // list, so the combine has to re-trigger on the filter as well.
        var membershipsShown = cultureChanged
            .CombineLatest(
                owner.WhenAnyValue(o => o.SelectedFilter),
                instrumentModel.WhenAnyValue(i => i.Memberships),
                (c, _, _) => (Culture: c, Memberships: owner.MembershipsToShow(instrumentModel)));

        // Distinct collapses repeated ensemble names: two shown memberships in the same ensemble
        // give one entry.
        _ensembles = membershipsShown
            .Select(s => (IReadOnlyList<string>)s.Memberships
                .Select(m => m.Ensemble.Name).Distinct().ToList())
            .ToProperty(this, vm => vm.Ensembles);

        // The empty check reads the model's full membership list, not the filtered one. An
        // instrument with no memberships at all shows a single NotInAnySection chip with a null
        // ensemble. One whose memberships are all filtered out shows no chips.
        _sections = membershipsShown
            .Select(s => instrumentModel.Memberships is { Count: 0 }
                ? [new SectionChipViewModel(_translationSource["NotInAnySection"], null)]
                : (IReadOnlyList<SectionChipViewModel>)s.Memberships
                    .Select(m => new SectionChipViewModel(
                        SectionLabel.Of(m.Section, s.Culture, _translationSource),
                        m.Ensemble.Name))
                    .ToList())
            .ToProperty(this, vm => vm.Sections);

        // If the family has no plural name for the culture, the result is an empty string rather
        // than null.
        _family = cultureChanged
            .CombineLatest(instrumentModel.WhenAnyValue(i => i.Family),
                (c, f) => f.GetPluralName(c).Name ?? "")
            .ToProperty(this, vm => vm.Family);
    }

    public InstrumentModel InstrumentModel { get; }

    public string Name => _name.Value;

    public string Abbreviation => _abbreviation.Value;

    public IReadOnlyList<string> Ensembles => _ensembles.Value;

    public IReadOnlyList<SectionChipViewModel> Sections => _sections.Value;

    public string Family => _family.Value;

    public void Dispose()
    {
        _name.Dispose();
        _abbreviation.Dispose();
        _ensembles.Dispose();
        _sections.Dispose();
        _family.Dispose();
    }

    private readonly ObservableAsPropertyHelper<string> _name;
    private readonly ObservableAsPropertyHelper<string> _abbreviation;
    private readonly ObservableAsPropertyHelper<IReadOnlyList<string>> _ensembles;
    private readonly ObservableAsPropertyHelper<IReadOnlyList<SectionChipViewModel>> _sections;
    private readonly ObservableAsPropertyHelper<string> _family;
}
