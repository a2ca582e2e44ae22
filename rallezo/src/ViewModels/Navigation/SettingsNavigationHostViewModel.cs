/*
 * Hosts the settings screen and switches its content between the tabbed settings view and one
 * editor page at a time. Each AddOrEdit method resolves an editor from the service provider and
 * fills it in create or edit mode. It then subscribes to the editor's first OK or Cancel result
 * and shows the editor through Open. On OK the result is merged into the matching settings list.
 * On either result the host selects that list's tab, and Close restores the settings view and
 * disposes the editor. _openPage records the editor the host must still release, so Dispose can
 * clean it up if the host goes away while an editor is loading or shown.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services.Editor.Models;
using rallezo.Services.Ensembles.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Settings.Ensemble;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI;

namespace rallezo.ViewModels.Navigation;

/// <summary>
/// ContentViewModel always points either at the settings view passed to the base constructor or at
/// a single editor page.
/// </summary>
public class SettingsNavigationHostViewModel : NavigationHostViewModelBase
{
    private readonly IServiceProvider _serviceProvider;

    private SettingsNavigationViewModel _settingsNavigationViewModel;
    /// <summary>
    /// Holds the editor page this host still owns. LoadPageAsync and Open set it, Close clears it
    /// only for a matching page, and it is null while the settings view is showing.
    /// </summary>
    private NavigationViewModelBase? _openPage;

    public SettingsNavigationViewModel SettingsNavigationViewModel => _settingsNavigationViewModel;

    public SettingsNavigationHostViewModel(IServiceProvider serviceProvider,
        SettingsNavigationViewModel settingsNavigationViewModel) : base(settingsNavigationViewModel)
    {
        _serviceProvider = serviceProvider;
        _settingsNavigationViewModel = settingsNavigationViewModel;

        // The page template and quick instrumentation commands use CreateFromTask, so their
        // execution completes only after the editor has finished loading and been opened.
        AddOrEditInstrumentCommand = ReactiveCommand.Create<InstrumentModel?>(AddOrEditInstrument);
        
        AddOrEditPageTemplateCommand =
            ReactiveCommand.CreateFromTask<CanvasTemplateModel?>(
                AddOrEditPageTemplate);

        AddOrEditSectionCommand = ReactiveCommand.Create<SectionModel?>(AddOrEditSection);

        AddOrEditEnsembleCommand = ReactiveCommand.Create<EnsembleViewModel?>(AddOrEditEnsemble);

        AddOrEditQuickInstrumentationCommand =
            ReactiveCommand.CreateFromTask<QuickInstrumentationViewModel?>(
                AddOrEditQuickInstrumentation);
    }
    
    public ReactiveCommand<InstrumentModel?, Unit> AddOrEditInstrumentCommand { get; set; }

    public void AddOrEditInstrument(InstrumentModel? instrument = null)
    {
        // The host owns the editor from here until Close disposes it.
        var addEditInstrumentViewModel = _serviceProvider.GetRequiredService<InstrumentSettingsEditViewModel>();
        var ensembles = _settingsNavigationViewModel.EnsembleSettingsViewModel.Ensembles;
        var sections = _settingsNavigationViewModel.SectionSettingsViewModel;
        if (instrument == null)
        {
            addEditInstrumentViewModel.Create(ensembles, sections);
        }
        else
        {
            addEditInstrumentViewModel.Edit(instrument, ensembles, sections);
        }

        // Cancel is mapped to null so both outcomes arrive on one stream. Take(1) ends the
        // subscription after the first outcome, so a later OK or Cancel from the same editor is
        // ignored here.
        Observable.Merge(
                addEditInstrumentViewModel.OKCommand,
                addEditInstrumentViewModel.CancelCommand
                    .Select<Unit, InstrumentModel?>(_ => null))
            .Take(1)
            .Subscribe(instrument =>
            {
                if (instrument != null)
                {
                    // Instruments are matched by Id. A match is updated in place by copying names,
                    // family, memberships and abbreviations, so the list keeps the same object. If
                    // there is no match, the result is appended.
                    if (_settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments.Any(i =>
                            i.Id == instrument.Id))
                    {
                        var existing = _settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments.First(i =>
                            i.Id == instrument.Id);
                        existing.Names = instrument.Names;
                        existing.Family = instrument.Family;
                        existing.Memberships = instrument.Memberships;
                        existing.Abbreviations = instrument.Abbreviations;
                    }
                    else
                    {
                        _settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments.Add(instrument);
                    }
                }

                // This runs on both OK and Cancel, so the Instruments tab is selected before the
                // editor is disposed.
                _settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.InstrumentSettingsViewModel;
                Close(addEditInstrumentViewModel);
            });
        Open(addEditInstrumentViewModel);
    }

    public ReactiveCommand<CanvasTemplateModel?, Unit> AddOrEditPageTemplateCommand { get; set; }
    
    public async Task AddOrEditPageTemplate(CanvasTemplateModel? canvasTemplateModel = null)
    {

        var pageTemplateSettingsEditViewModel = _serviceProvider.GetRequiredService<PageTemplateSettingsEditViewModel>();
        // Create or Edit is chosen inside the lambda, so LoadPageAsync can dispose the editor if
        // either one throws. The exception then propagates, and the subscription and Open below
        // never run.
        await LoadPageAsync(pageTemplateSettingsEditViewModel, () => canvasTemplateModel == null?
            pageTemplateSettingsEditViewModel.Create() : pageTemplateSettingsEditViewModel.Edit(canvasTemplateModel));


        Observable.Merge(
            pageTemplateSettingsEditViewModel.OKCommand,
            pageTemplateSettingsEditViewModel.CancelCommand
                .Select(_ => (CanvasTemplateModel?)null))
            .Take(1)
            .Subscribe(canvasTemplate =>
            {
                if (canvasTemplate != null)
                {
                    if (_settingsNavigationViewModel.PageTemplateSettingsViewModel.CanvasTemplates
                        .Any(ct => ct.Id == canvasTemplate.Id))
                    {
                        // An existing template keeps its identity. Only its canvas objects,
                        // display name and template type are replaced.
                        var existing = _settingsNavigationViewModel.PageTemplateSettingsViewModel.CanvasTemplates
                            .First(i => i.Id == canvasTemplate.Id);
                        existing.CanvasObjects = canvasTemplate.CanvasObjects;
                        existing.DisplayName = canvasTemplate.DisplayName;
                        existing.TemplateType = canvasTemplate.TemplateType;

                    }
                    else
                    {
                        _settingsNavigationViewModel.PageTemplateSettingsViewModel.CanvasTemplates.Add(canvasTemplate);
                    }
                }
                
                _settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.PageTemplateSettingsViewModel;
                Close(pageTemplateSettingsEditViewModel);
            });
        Open(pageTemplateSettingsEditViewModel);
        
    }

    /// <summary>
    /// The page is marked as owned before the await, so Dispose can release it if the host is
    /// disposed mid-load. If loading fails, ownership is cleared, the page is disposed and the
    /// exception is rethrown. If loading succeeds, _openPage stays set until Open sets it again.
    /// </summary>
    private async Task LoadPageAsync(NavigationViewModelBase page, Func<Task> load)
    {
        _openPage = page;
        try
        {
            await load();
        }
        catch
        {
            _openPage = null;
            page.Dispose();
            throw;
        }
    }

    public ReactiveCommand<EnsembleViewModel?, Unit> AddOrEditEnsembleCommand { get; }

    public void AddOrEditEnsemble(EnsembleViewModel? ensemble = null)
    {
        var editEnsembleViewModel = _serviceProvider.GetRequiredService<EnsembleSettingsEditViewModel>();
        if (ensemble == null)
        {
            editEnsembleViewModel.Create();
        }
        else
        {
            // The editor receives the ensemble's details, its IsNew flag and its pending shorthand
            // rather than the EnsembleViewModel itself.
            editEnsembleViewModel.Edit(ensemble.ToDetails(), ensemble.IsNew, ensemble.PendingShorthand);
        }

        // Null OK results are filtered out, so they neither close the editor nor use up Take(1).
        // Only a non-null OK or a Cancel ends the edit.
        Observable.Merge(
                editEnsembleViewModel.OKCommand
                    .Where(details => details != null),
                editEnsembleViewModel.CancelCommand
                    .Select<Unit, EnsembleDetails?>(_ => null))
            .Take(1)
            .Subscribe(details =>
            {
                if (details != null)
                {
                    // The editor's shorthand change is passed along with the details, so the
                    // ensemble list receives both in one call.
                    _settingsNavigationViewModel.EnsembleSettingsViewModel.AddOrUpdate(details,
                        editEnsembleViewModel.Shorthand.Change);
                }

                _settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.EnsembleSettingsViewModel;
                Close(editEnsembleViewModel);
            });
        Open(editEnsembleViewModel);
    }

    public ReactiveCommand<QuickInstrumentationViewModel?, Unit> AddOrEditQuickInstrumentationCommand { get; }

    public async Task AddOrEditQuickInstrumentation(QuickInstrumentationViewModel? quickInstrumentation = null)
    {
        // A preset whose CanEdit is false is ignored: no editor is resolved and nothing is shown.
        // A null argument means create.
        if (quickInstrumentation != null && !quickInstrumentation.CanEdit) return;

        var presets = _settingsNavigationViewModel.InstrumentationSettingsViewModel;
        var editQuickInstrumentationViewModel =
            _serviceProvider.GetRequiredService<QuickInstrumentationSettingsEditViewModel>();

        // When editing, the preset's own EnsembleId is used. When creating with a null argument,
        // the id falls back to presets.NewPresetEnsembleId. Both paths then look up the ensemble
        // name for the chosen id.
        var ensembleId = quickInstrumentation?.EnsembleId ?? presets.NewPresetEnsembleId;

        await LoadPageAsync(editQuickInstrumentationViewModel,
            () => quickInstrumentation == null
                ? editQuickInstrumentationViewModel.Create(ensembleId, presets.EnsembleNameFor(ensembleId),
                    presets.Icons)
                : editQuickInstrumentationViewModel.Edit(quickInstrumentation, presets.EnsembleNameFor(ensembleId),
                    presets.Icons));

        // Both branches produce QuickInstrumentationEdit?, which lets Merge combine them, with
        // null standing for Cancel.
        Observable.Merge(
                editQuickInstrumentationViewModel.OKCommand.Select(edit => edit),
                editQuickInstrumentationViewModel.CancelCommand
                    .Select(_ => (QuickInstrumentationEdit?)null))
            .Take(1)
            .Subscribe(edit =>
            {
                if (edit != null)
                {
                    // The presets list decides whether the edit adds a new preset or updates an
                    // existing one.
                    presets.AddOrUpdate(edit);
                }

                _settingsNavigationViewModel.SelectedTabViewModel = presets;
                Close(editQuickInstrumentationViewModel);
            });

        Open(editQuickInstrumentationViewModel);
    }

    public ReactiveCommand<SectionModel?, Unit> AddOrEditSectionCommand { get; }

    public void AddOrEditSection(SectionModel? section = null)
    {
        var editSectionViewModel = _serviceProvider.GetRequiredService<EditSectionViewModel>();

        var library = _settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments;
        // The editor gets the shared instrument library and the section lookup before Create or
        // Edit, so both modes work from the same library.
        editSectionViewModel.UseInstruments(library, _settingsNavigationViewModel.SectionSettingsViewModel.FindSection);

        if (section != null)
        {
            editSectionViewModel.Edit(section);
        }
        else
        {
            var placement = _settingsNavigationViewModel.SectionSettingsViewModel.NewSectionPlace();
            // If NewSectionPlace returns null, the method returns before subscribing or opening,
            // so no editor page is shown.
            if (placement is not { } place) { editSectionViewModel.Dispose(); return; }
            editSectionViewModel.Create(place.EnsembleId, place.DisplayIndex, place.OrchestraIndex);
        }

        Observable.Merge(
                editSectionViewModel.OKCommand,
                editSectionViewModel.CancelCommand
                    .Select<Unit, SectionModel?>(_ => null))
            .Take(1)
            .Subscribe(d =>
            {
                if (d != null)
                {
                    _settingsNavigationViewModel.SectionSettingsViewModel.AddOrUpdate(d);
                    // Instrument assignments are written back into the shared library only after
                    // the section list has taken the result. Cancel leaves the library unchanged.
                    editSectionViewModel.ApplyInstrumentsTo(library);
                }

                _settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.SectionSettingsViewModel;
                Close(editSectionViewModel);
            });
        Open(editSectionViewModel);
    }

    /// <summary>
    /// The page becomes both the owned page and the displayed content.
    /// </summary>
    private void Open(NavigationViewModelBase page)
    {
        _openPage = page;
        ContentViewModel = page;
    }

    /// <summary>
    /// The ReferenceEquals check means closing a page that is no longer the owned one leaves
    /// _openPage pointing at the current editor. The given page is disposed in every case.
    /// </summary>
    private void Close(NavigationViewModelBase page)
    {
        ContentViewModel = _settingsNavigationViewModel;
        if (ReferenceEquals(_openPage, page))
        {
            _openPage = null;
        }

        page.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        // Releases any editor still loading or shown, then lets the base class finish its own
        // disposal.
        if (disposing)
        {
            _openPage?.Dispose();
            _openPage = null;
        }

        base.Dispose(disposing);
    }
}
