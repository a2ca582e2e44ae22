/*
 * Exposes a family model with a display name, its plural name in the current culture, and
 * recomputes that name whenever the translation source's culture changes.
 */
using System.Linq;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Instrument;

public class FamilyViewModel : ReactiveObject
{
    private TranslationSource _translationSource;
    private ObservableAsPropertyHelper<string> _name;
    
    public FamilyViewModel(FamilyModel familyModel, TranslationSource translationSource)
    {
        _translationSource = translationSource;
        FamilyModel = familyModel;
        
        // WhenAnyValue emits the current culture at once, so Name holds a value as soon as
        // construction ends.
        _name = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Select((c) => familyModel.GetPluralName(c).Name)
            .ToProperty(this, vm => vm.Name);
    }

    public FamilyModel FamilyModel { get; }

    public string Name => _name.Value;
}
