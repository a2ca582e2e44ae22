/*
 * Gives one section print setting a display name that follows the current UI language.
 */
using rallezo.Lang;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using System.Linq;
using System.Reactive.Linq;


namespace rallezo.ViewModels.Settings.Printer
{
    public class SectionPrintViewModel: ReactiveObject
    {
        public SectionPrintViewModel(TranslationSource translationSource, SectionPrintModel sectionPrintModel)
        {
            _translationSource = translationSource;
            SectionPrintModel = sectionPrintModel;

            // Looks up DisplayNames by the culture's two-letter language code, for example "de"
            // for de-DE, and updates Name whenever CurrentCulture changes.
            _name = this.WhenAnyValue(
                vm => vm._translationSource.CurrentCulture)
                .Select(c =>
                {
                    return sectionPrintModel.DisplayNames[c.TwoLetterISOLanguageName];
                })
                .ToProperty(this, vm => vm.Name);
        }

        public SectionPrintModel SectionPrintModel { get; }

        public string Name => _name.Value;

        private readonly TranslationSource _translationSource;

        private ObservableAsPropertyHelper<string> _name;
    }
}
