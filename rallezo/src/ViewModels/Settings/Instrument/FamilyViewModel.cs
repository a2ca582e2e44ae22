/*
 * Exposes an instrument family's plural name in the interface language. The name is recomputed
 * from the family model whenever the culture changes, and Dispose ends that subscription.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;

namespace rallezo.ViewModels.Settings.Instrument;

public class FamilyViewModel : ReactiveUI.ReactiveObject, IDisposable
{
    private TranslationSource _translationSource;
    private ObservableAsPropertyHelper<string> _name;

    public FamilyViewModel(FamilyModel familyModel, TranslationSource translationSource)
    {
        _translationSource = translationSource;
        FamilyModel = familyModel;
        // WhenAnyValue emits the current culture at once, so Name has a value from construction.
        _name = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => familyModel.GetPluralName(c).Name)
            .ToProperty(this, vm => vm.Name);
    }

    public FamilyModel FamilyModel { get; }
    
    public string Name => _name.Value;

    public void Dispose()
    {
        _name.Dispose();
    }
}
