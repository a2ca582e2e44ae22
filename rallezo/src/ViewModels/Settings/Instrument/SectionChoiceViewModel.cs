/*
 * Wraps one section choice, or none, with a display name that is recomputed whenever the
 * translation source's current culture changes. The name comes from an observable turned into a
 * property helper, which Dispose releases.
 */
using System;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Instrument
{
    public class SectionChoiceViewModel : ReactiveObject, IDisposable
    {
        private readonly ObservableAsPropertyHelper<string> _name;

        public SectionChoiceViewModel(SectionModel? section, TranslationSource translationSource)
        {
            Section = section;
            _name = translationSource.WhenAnyValue(t => t.CurrentCulture)
                .Select(c => section == null ? "—" : Settings.Section.SectionLabel.Of(section, c, translationSource))
                .ToProperty(this, c => c.Name);
        }

        public SectionModel? Section { get; }
        public string Name => _name.Value;

        public void Dispose() => _name.Dispose();
    }
}
