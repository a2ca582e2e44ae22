/*
 * Edits each ensemble's sections in memory and writes them back on save. All ensembles' sections
 * sit in a map keyed by ensemble id. The selected ensemble's list is copied into Sections, which a
 * DynamicData pipeline mirrors as SectionViewModels. Adds, removals and reorders act on Sections,
 * which is copied back into the map whenever the selection changes or data is saved. Sections
 * added this session and saved sections that were removed are tracked apart, so SaveData deletes
 * only rows already stored. UseEnsembles must supply the ensembles before InitialiseAsync runs,
 * because only InitialiseAsync, or removal of the selected ensemble, picks the first selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Ensembles;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Pdf;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings.Ensemble;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;

namespace rallezo.ViewModels.Settings.Section;

public class SectionSettingsViewModel : SettingsTabViewModelBase, IReorderableItems
{
    private readonly ISectionsService           _sectionsService;
    private readonly ILogger<SectionSettingsViewModel> _logger;
    private readonly IDisposable           _sectionsListed;
    /// <summary>
    /// Optional; when it is null, or its id matches no ensemble, SelectDefaultEnsemble falls back
    /// to the default ensemble or the first one.
    /// </summary>
    private readonly ICurrentEnsemble? _currentEnsemble;
    private          Guid?                 _currentEnsembleId;
    public ObservableCollection<SectionModel> Sections { get; } = [];

    /// <summary>
    /// Replaced wholesale by InitialiseAsync. The selected ensemble's entry can lag behind Sections
    /// until KeepSelectedSections copies it back.
    /// </summary>
    private Dictionary<Guid, List<SectionModel>> _sectionsByEnsemble = new();
    /// <summary>
    /// Ids not yet stored; removing such a section drops it without queuing a database delete.
    /// </summary>
    private readonly HashSet<Guid>                 _newSectionIds      = [];
    /// <summary>
    /// Section id to owning ensemble id for stored sections awaiting deletion; the ensemble id lets
    /// SaveData skip sections whose ensemble is gone.
    /// </summary>
    private readonly Dictionary<Guid, Guid>        _deletedSectionIds  = [];
    private ObservableCollection<EnsembleViewModel> _ensembles = [];
    private EnsembleViewModel? _selectedEnsemble;
    private ReadOnlyObservableCollection<SectionViewModel>? _sectionViewModels;
    private NotifyCollectionChangedEventHandler? _ensemblesChanged;

    public SectionSettingsViewModel(ISectionsService sectionsService,
        TranslationSource translationSource,
        ILogger<SectionSettingsViewModel> logger,
        ICurrentEnsemble? currentEnsemble = null)
        : base(translationSource, "SectionSettings", "SectionSettingsToolTip")
    {
        _icon = "ins-horn";

        _sectionsService = sectionsService;
        _logger = logger;
        _currentEnsemble = currentEnsemble;

        // Wraps each SectionModel in a SectionViewModel, disposes a wrapper when its model leaves
        // Sections, and binds the result into _sectionViewModels; the subscription is kept so
        // Dispose can end it.
        _sectionsListed = Sections.ToObservableChangeSet()
                                  .Transform(s => new SectionViewModel(s, _translationSource))
                                  .DisposeMany()
                                  .Bind(out _sectionViewModels)
                                  .Subscribe();

        RemoveSectionCommand = ReactiveCommand.CreateFromTask<SectionModel>(RemoveSectionAsync);
    }

    /// <summary>
    /// Loads the sections from the database and groups them per ensemble
    /// (ordered by display index), then pre-selects the default ensemble.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        _currentEnsembleId = _currentEnsemble is null ? null : await _currentEnsemble.GetIdAsync();

        // Ensembles without sections get no key, so lookups fall back to an empty list.
        _sectionsByEnsemble = _sectionsService.GetSections()
                                              .GroupBy(s => s.EnsembleId)
                                              .ToDictionary(g => g.Key,
                                                            g => g.OrderBy(s => s.SectionDisplayIndex)
                                                                  .ToList());
        _newSectionIds.Clear();
        _deletedSectionIds.Clear();

        // Cleared directly rather than through the setter: the setter ignores a reselection of the
        // same id, and its KeepSelectedSections would write the old Sections over the freshly
        // loaded map.
        _selectedEnsemble = null;
        SelectDefaultEnsemble();
    }

    /// <summary>
    /// Hands over the (shared, observable) ensemble collection so the per-
    /// ensemble section views know which ensembles exist — and stay in sync
    /// with the additions and deletions the user makes on the Ensemble tab.
    /// </summary>
    public void UseEnsembles(ObservableCollection<EnsembleViewModel> ensembles)
    {
        _ensembles.CollectionChanged -= _ensemblesChanged;
        Ensembles = ensembles;

        ensembles.CollectionChanged += _ensemblesChanged = (_,
                                        e) =>
                                       {
                                           // NewItems is null for Remove and Reset, so the loop
                                           // runs only on additions. Only ensembles flagged IsNew
                                           // that have no entry yet get a roster.
                                           foreach (EnsembleViewModel ensemble in e.NewItems?.OfType<EnsembleViewModel>()
                                                                               .Where(c => c.IsNew && !_sectionsByEnsemble.ContainsKey(c.Id))
                                                                               ?? [])
                                           {
                                               // A brand-new ensemble gets its roster created from the families.
                                               List<SectionModel> model = RoleSections.CreateModels(ensemble.Id, _sectionsService.GetFamilies())
                                                                                      .ToList();
                                               _sectionsByEnsemble[ensemble.Id] = model;
                                               // Marked new so removing one of these before a save
                                               // queues no delete.
                                               _newSectionIds.UnionWith(model.Select(s => s.Id));
                                           }

                                           if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset &&
                                               _selectedEnsemble is not null                                                            &&
                                               !ensembles.Contains(_selectedEnsemble))
                                           {
                                               // Cleared first so the setter neither treats the
                                               // pick as a no-op nor stores Sections under the
                                               // removed ensemble.
                                               _selectedEnsemble = null;
                                               SelectDefaultEnsemble();
                                               if (_selectedEnsemble is null)
                                               {
                                                   this.RaisePropertyChanged(nameof(SelectedEnsemble));
                                                   this.RaisePropertyChanged(nameof(CanAddSection));
                                                   Sections.Clear();
                                               }
                                           }
                                       };
    }

    /// <summary>
    /// Picks which ensemble's sections to show: the current ensemble, else
    /// the default one, else the first.
    /// </summary>
    private void SelectDefaultEnsemble()
    {
        // Example: if the current id matches nothing and no ensemble is IsDefault, the first
        // ensemble is chosen; an empty list gives null.
        EnsembleViewModel? ensemble = Ensembles.FirstOrDefault(e => e.Id == _currentEnsembleId)
                                   ?? Ensembles.FirstOrDefault(e => e.IsDefault)
                                   ?? Ensembles.FirstOrDefault();
        SelectedEnsemble = ensemble;
    }

    public override async Task SaveData()
    {
        // Pulls the displayed ensemble's unsaved edits into the map before anything is written.
        KeepSelectedSections();

        HashSet<Guid> ensembleIds = Ensembles.Select(e => e.Id)
                                             .ToHashSet();

        // Sections of ensembles that no longer exist are not deleted
        // individually; every queued deletion is cleared afterwards.
        foreach ((Guid id, Guid ensembleId) in _deletedSectionIds.ToList())
        {
            // The entry is dropped whether or not the delete ran.
            if (ensembleIds.Contains(ensembleId)) await _sectionsService.DeleteSectionAsync(id);
            _deletedSectionIds.Remove(id);
        }

        // Sections of ensembles no longer listed are left out, and the rest go to the service in
        // one call.
        IEnumerable<SectionModel> sections = _sectionsByEnsemble.Where(e => ensembleIds.Contains(e.Key))
                                                                .SelectMany(e => e.Value);
        await _sectionsService.SaveSections(new ObservableCollection<SectionModel>(sections));
        // After this every section counts as stored, so a later removal queues a delete.
        _newSectionIds.Clear();
    }

    public ObservableCollection<EnsembleViewModel> Ensembles
    {
        get => _ensembles;
        private set => this.RaiseAndSetIfChanged(ref _ensembles, value);
    }

    /// <summary>
    /// The ensemble whose sections are shown (and hence edited).
    /// </summary>
    public EnsembleViewModel? SelectedEnsemble
    {
        get => _selectedEnsemble;
        set
        {
            // Null is ignored, and reselecting the same ensemble id leaves Sections untouched.
            if (value == null || value.Id == _selectedEnsemble?.Id) return;

            // Must run before the field changes so the current list is stored under the previous
            // ensemble's id.
            KeepSelectedSections();
            this.RaiseAndSetIfChanged(ref _selectedEnsemble, value);
            this.RaisePropertyChanged(nameof(CanAddSection));
            Sections.Clear();
            Sections.AddRange(_sectionsByEnsemble.GetValueOrDefault(value.Id) ?? []);
        }
    }

    public bool CanAddSection => SelectedEnsemble is not null;

    public ReadOnlyObservableCollection<SectionViewModel>? SectionViewModels => _sectionViewModels;

    public ReactiveCommand<SectionModel, Unit> RemoveSectionCommand { get; }

    /// <summary>
    /// Where a new section would go — the selected ensemble, its next
    /// display slot and the next free orchestra position — or <c>null</c> when
    /// no ensemble is selected.
    /// </summary>
    public (Guid EnsembleId, int DisplayIndex, int OrchestraIndex)? NewSectionPlace()
    {
        EnsembleViewModel? ensemble = SelectedEnsemble;
        if (ensemble is null) return null;

        // Example: with three sections whose orchestra indexes are 1, 3 and 4, the result is (id,
        // 3, 5); with none it is (id, 0, 1).
        return (ensemble.Id,
                Sections.Count,
                Sections.Count == 0 ? 1 : Sections.Max(s => s.SectionWithinOrchestraIndex) + 1);
    }

    /// <summary>
    /// Adds a new section, or updates the existing one with the same id.
    /// </summary>
    public void AddOrUpdate(SectionModel section)
    {
        // Searches only the selected ensemble's sections.
        SectionModel? existingSection = Sections.FirstOrDefault(s => s.Id == section.Id);
        if (existingSection != null)
        {
            // Only these four values are copied; the display index, orchestra index and ensemble
            // id of the existing section are kept.
            existingSection.Names         = section.Names;
            existingSection.Family          = section.Family;
            existingSection.Abbreviations = section.Abbreviations;
            existingSection.IsEnabled     = section.IsEnabled;
        }
        else
        {
            // Recorded as new so removing it before a save queues no database delete.
            _newSectionIds.Add(section.Id);
            Sections.Add(section);
        }
    }

    private Task RemoveSectionAsync(SectionModel section)
    {
        // Sections that cannot be deleted are silently kept.
        if (!section.CanDelete) return Task.CompletedTask;

        // A section added in this session that was never saved has nothing to
        // delete in the database — dropping it from the model is enough.
        if (!_newSectionIds.Remove(section.Id)) _deletedSectionIds[section.Id] = section.EnsembleId;
        Sections.Remove(section);

        // Renumbers to stay contiguous; removing the second of four sections leaves indexes 0, 1,
        // 2.
        for (int n = 0; n < Sections.Count; n++) Sections[n].SectionDisplayIndex = n;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reorders the sections list based on the given new indices order.
    /// </summary>
    /// <param name="newIndices">
    /// An array of integers representing the new order of indices.
    /// </param>
    public void ReorderItems(int[] newIndices)
    {
        // Applies the (old, new) index pairs from PageMoves.SinglePageMoves one after another,
        // each against the order the previous move left.
        foreach ((int oldIndex, int newIndex) in PageMoves.SinglePageMoves(newIndices)) Sections.Move(oldIndex, newIndex);

        // Display indexes are rewritten from the final positions, so they always match the list
        // order.
        for (int n = 0; n < Sections.Count; n++) Sections[n].SectionDisplayIndex = n;
    }

    /// <summary>
    /// A SectionViewModel is keyed by its SectionModel; any other item is its own key.
    /// </summary>
    public object KeyOf(object item) => item is SectionViewModel { SectionModel: var model } ? model : item;

    /// <summary>
    /// The sections of one ensemble (display order, newly added ones
    /// included). The selected one is read from the current editor, so a
    /// rename is visible before the next save.
    /// </summary>
    public IReadOnlyList<SectionModel> SectionsOf(Guid ensembleId)
        => _selectedEnsemble?.Id == ensembleId
            ? Sections.ToList()
            : _sectionsByEnsemble.GetValueOrDefault(ensembleId) ?? [];

    /// <summary>
    /// Finds a section model by its id across all the ensembles.
    /// </summary>
    public SectionModel? FindSection(Guid sectionId)
        => Ensembles.SelectMany(e => SectionsOf(e.Id))
                    .FirstOrDefault(s => s.Id == sectionId);

    /// <summary>
    /// Keeps the currently displayed ensemble's sections in the in-memory
    /// by-ensemble map (so switching ensembles doesn't lose unsaved edits).
    /// </summary>
    private void KeepSelectedSections()
    {
        // Stores a copy, so the Sections.Clear in the selection setter cannot empty the stored
        // list; the SectionModel objects themselves are shared.
        if (_selectedEnsemble is not null) _sectionsByEnsemble[_selectedEnsemble.Id] = Sections.ToList();
    }

    protected override void Dispose(bool disposing)
    {
        // Ending the subscription also lets DisposeMany dispose the section view models it
        // created.
        if (disposing)
        {
            _sectionsListed.Dispose();
            _ensembles.CollectionChanged -= _ensemblesChanged;
        }
        base.Dispose(disposing);
    }
}
