/*
 * Settings tab for sections that loads section models from the sections service into an observable
 * collection. A DynamicData pipeline mirrors that collection as SectionViewModels, and SaveData
 * writes the collection back through the same service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Windows;
using System.Reactive;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings;
using SectionModel = rallezo.Services.InstrumentsAndSections.Models.SectionModel;

namespace rallezo.ViewModels.Settings.Section;

public class SectionSettingsViewModel : SettingsTabViewModelBase
{
    private ISectionsService _sectionsService;
    
    /// <summary>
    /// Filled by the Bind call in the constructor and kept in step with Sections, with one view
    /// model per model in the same order.
    /// </summary>
    private ReadOnlyObservableCollection<SectionViewModel> _sectionViewModels = null!;
    private ObservableCollection<SectionModel> _sections = new();

    
    public SectionSettingsViewModel(
        ISectionsService sectionsService,
        TranslationSource translationSource)
        : base(translationSource, "SectionSettings", "SectionSettingsToolTip")
    {
        _icon = "ins-horn";
        _sectionsService = sectionsService;

        // Each model added to Sections gets a new SectionViewModel that shares the tab's
        // translation source; the mirroring depends on Sections always returning the same
        // _sections instance.
        var changes = Sections
            .ToObservableChangeSet()
            .Transform(s => new SectionViewModel(s, _translationSource))
            .Bind(out _sectionViewModels)
            .Subscribe();
    }
    
    public override async Task InitialiseAsync() 
    {
        // Clearing and then adding replaces the whole list, so every existing SectionViewModel is
        // discarded and rebuilt from the service's data.
        var sections = _sectionsService.GetSections().ToArray();
        
        Sections.Clear();
        Sections.AddRange(sections);
    }
    
    public override async Task SaveData()
    {
        await _sectionsService.SaveSections(Sections);
    }
    
    public ReadOnlyObservableCollection<SectionViewModel> SectionViewModels => _sectionViewModels;
    public ObservableCollection<SectionModel> Sections => _sections;
}
