/*
 * Presents one section with a Name and an Abbreviation that follow the translation source's
 * current culture and the section's names. Its players are handed to a SectionPlayersViewModel,
 * which uses SectionPlayersContext.None when no context is given.
 */
using System;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming
{
    public class SectionViewModel : ReactiveObject, IDisposable
    {
        public SectionViewModel(SectionModel sectionModel, TranslationSource translationSource,
            SectionPlayersContext? playersContext = null)
        {
            _translationSource = translationSource;
            SectionModel = sectionModel;
            Players = new SectionPlayersViewModel(sectionModel, translationSource, playersContext ?? SectionPlayersContext.None);

            // WhenAnyValue sends the current culture at once, so Name has a value from
            // construction and updates on every later change of language or of the section's names.
            _name = _translationSource.WhenAnyValue(ts => ts.CurrentCulture)
                .CombineLatest(sectionModel.WhenAnyValue(s => s.Names), (c, _) => c)
                .Select(c => sectionModel.GetName(c).Name)
                .ToProperty(this, vm => vm.Name);

            _abbreviation = _translationSource.WhenAnyValue(ts => ts.CurrentCulture)
                .CombineLatest(sectionModel.WhenAnyValue(s => s.Abbreviations), (c, _) => c)
                .Select(c => sectionModel.GetAbbreviation(c).Name)
                .ToProperty(this, vm => vm.Abbreviation);
        }

        public SectionModel SectionModel { get; }
        public SectionPlayersViewModel Players { get; }

        private TranslationSource _translationSource;
        private ObservableAsPropertyHelper<string> _name;
        private ObservableAsPropertyHelper<string> _abbreviation;

        public string Name => _name.Value;
        public string Abbreviation => _abbreviation.Value;

        /// <summary>
        /// Ends both culture subscriptions here and the one held by the players view model.
        /// </summary>
        public void Dispose()
        {
            _name.Dispose();
            _abbreviation.Dispose();
            Players.Dispose();
        }
    }
}
