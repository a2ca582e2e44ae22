using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Lang;

namespace rallezo.ViewModels.FileNaming;

public class SectionViewModel : ReactiveObject
{
    private TranslationSource _translationSource;
    private ObservableAsPropertyHelper<string> _name;
    private ObservableAsPropertyHelper<string> _abbreviation;

    public SectionViewModel(SectionModel sectionModel, TranslationSource translationSource)
    {
        _translationSource = translationSource;
        SectionModel = sectionModel;
        // Name follows changes to CurrentCulture and to the section's names, so it is looked up again
        // whenever the display language or the names change.
        _name = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture).CombineLatest(sectionModel.WhenAnyValue(s => s.Names), (c, _) => c).Select(c => sectionModel.GetName(c).Name)
            .ToProperty(this, vm => vm.Name);
        // Abbreviation is refreshed on each culture or abbreviations change in the same way as Name.
        _abbreviation = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture).CombineLatest(sectionModel.WhenAnyValue(s => s.Abbreviations), (c, _) => c).Select(c => sectionModel.GetAbbreviation(c).Name)
            .ToProperty(this, vm => vm.Abbreviation);
    }

    public SectionModel SectionModel { get; }

    public string Name => _name.Value;

    public string Abbreviation => _abbreviation.Value;
}
