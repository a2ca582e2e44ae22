/*
 * Drives the tacet tool. It copies work details from the first loaded file into the work form and
 * turns the instrumentation text into sections. From the sections it builds players and the
 * expected part file names, marks each expected name that no loaded file matches as tacet, and
 * passes the result to the PDF service to generate sheets. Edits flow in one direction:
 * Instrumentation or section changes, then BuildPlayers, then Players, then the filtered players,
 * then a throttled BuildNewFileNamesAsync, then NewFiles, then TacetFiles. Ensemble-specific
 * settings are loaded by InitialiseAsync, and every build step does nothing until IsInitialised is
 * set. A version counter discards file-name builds that were overtaken by newer edits.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Context.History;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Domain;
using rallezo.Services.Ensembles;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.Utilities;
using ReactiveUI;

namespace rallezo.ViewModels.Tacet;

/// <summary>
/// The ensemble-dependent settings fields stay null until InitialiseAsync has completed once, which
/// is why each build method checks IsInitialised or the field before using them.
/// </summary>
public class TacetViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    private readonly IFileService _fileService;
    private readonly IInstrumentationParsingService _instrumentationParsingService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly ISettingsService _settingsService;
    private readonly ISectionsService _sectionsService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IPlayerBuilder _playerBuilder;
    private readonly ISectionGroupNumberingService _sectionGroupNumbering;
    private readonly ISectionNamingGroupService _sectionNamingGroupService;
    private readonly IEnsembleService _ensembleService;
    private readonly ICurrentEnsemble _currentEnsemble;
    private readonly IFileNamingProfileService _fileNamingProfileService;
    /// <summary>
    /// Holds the ensemble whose settings are loaded. The Changed handler compares against it so a
    /// re-announcement of the same ensemble does not reload everything.
    /// </summary>
    private Guid _ensembleId;
    /// <summary>
    /// Used only when the naming profile numbers players within section groups. It is null before
    /// initialisation.
    /// </summary>
    private SectionGroupNumberingConfiguration? _groupNumberingConfiguration;
    private bool _usesPlayerWithinSectionGroupNumber;
    /// <summary>
    /// This field and the next are read lazily by every SectionViewModel through provider
    /// delegates, so existing section views see settings replaced by a later initialisation.
    /// </summary>
    private PlayerBuildSettings? _playerBuildSettings;
    private InstrumentCatalogue? _instrumentCatalogue;
    private FileNameGenerationSettings? _fileNameGenerationSettings;
    private WorkViewModel _workViewModel;
    /// <summary>
    /// Holds the first loaded file while its work details wait to be copied into the form. It is
    /// kept until initialisation finishes, because the copy only happens once IsInitialised is
    /// true.
    /// </summary>
    private IFile? _pendingWorkSource;
    private IDisposable? _sourceWorkSubscription;
    /// <summary>
    /// Undo history wrapper covering the work form, the sections, the instrumentation text and the
    /// start number, so each command below is recorded as one step.
    /// </summary>
    private readonly WorkAndPartsHistory _form;
    private readonly IDisposable _sectionsListed;
    /// <summary>
    /// Lets only one InitialiseAsync run at a time, so the startup run and an ensemble change
    /// cannot interleave their rewrites of Sections.
    /// </summary>
    private readonly SemaphoreSlim _initialisationGate = new(1, 1);
    /// <summary>
    /// Bumped on every invalidation. A file-name build records the value at its start and throws
    /// its result away if the value has moved on.
    /// </summary>
    private long _filenameBuildVersion;
    private bool _isInitialised;
    /// <summary>
    /// True from an invalidation until the latest build finishes. While it is true, tacet
    /// generation is disabled so stale names are never used.
    /// </summary>
    private bool _isBuildingFileNames;

    public ViewModelActivator Activator { get; }

    public TacetViewModel(
        IFilesContext filesContext,
        ILogger<ContainsFilesTabViewModelBase> logger,
        IFileService fileService,
        IInstrumentationParsingService instrumentationParsingService,
        ISettingsService settingsService,
        IInstrumentsService instrumentsService,
        ISectionsService sectionsService,
        IQuickInstrumentationService quickInstrumentationService,
        IPdfDocumentService pdfDocumentService,
        IPlayerBuilder playerBuilder,
        ISectionGroupNumberingService sectionGroupNumberingService,
        ISectionNamingGroupService sectionNamingGroupService,
        WorkViewModel workViewModel,
        TranslationSource translationSource,
        IEnsembleService ensembleService,
        ICurrentEnsemble currentEnsemble,
        IFileNamingProfileService fileNamingProfileService,
        ProtectedFileGate protectedFileGate
        )
        : base(
            filesContext,
            logger,
            translationSource,
            protectedFileGate,
            "Tacet",
            "TacetToolTip"
        )
    {
        Activator = new ViewModelActivator();
        _icon = "mdi-music-note-off";
        _ensembleService = ensembleService;
        _currentEnsemble = currentEnsemble;
        _fileNamingProfileService = fileNamingProfileService;
        // Changed can be raised off the UI thread, so the handler posts. It reloads only after the
        // first initialisation and only for a different ensemble, because before that
        // InitialiseAsync reads the current ensemble itself.
        ChangeEnsembleCommand = ReactiveCommand.CreateFromTask(ChangeEnsembleAsync);
        _currentEnsemble.Changed += OnCurrentEnsembleChanged;
        _fileService = fileService;
        _instrumentationParsingService = instrumentationParsingService;
        _instrumentsService = instrumentsService;
        _settingsService = settingsService;
        _sectionsService = sectionsService;
        _quickInstrumentationService = quickInstrumentationService;
        _pdfDocumentService = pdfDocumentService;
        _sectionGroupNumbering = sectionGroupNumberingService;
        _sectionNamingGroupService = sectionNamingGroupService;
        _playerBuilder = playerBuilder;
        _workViewModel = workViewModel;
        // Progress is a Progress<T>, so ProgressChanged is raised on the context captured when the
        // field was created.
        Progress.ProgressChanged += OnProgressChanged;
        _sections = [];
        _players = new ObservableCollectionExtended<PlayerModel>();
        // The history wrapper gets a getter, a setter and a Changing signal for Instrumentation
        // and for the start number, so it can capture values before they change. BuildPlayers is
        // passed so that restoring a step rebuilds the players.
        _form = new WorkAndPartsHistory(
            FilesContext.HistoryContext,
            _workViewModel,
            _sections,
            () => Instrumentation ?? string.Empty,
            instrumentation => Instrumentation = instrumentation,
            Changing
                .Where(e => e.PropertyName == nameof(Instrumentation))
                .Select(_ => Unit.Default),
            () => PlayerWithinOrchestraNumberStartNumber,
            number => PlayerWithinOrchestraNumberStartNumber = number,
            Changing
                .Where(e => e.PropertyName == nameof(PlayerWithinOrchestraNumberStartNumber))
                .Select(_ => Unit.Default),
            BuildPlayers
        );
        // The predicate is rebuilt when the SelectedFilters instance is replaced or its count
        // changes. FamilyFilter.Predicate receives an array snapshot of the selection at that
        // moment.
        var filterPredicate = this.WhenAnyValue(
                x => x.SelectedFilters,
                x => x.SelectedFilters.Count
            )
            .Select(items => FamilyFilter.Predicate(items.Property1.ToArray()));
        // When files are added or removed, the preview is invalidated at once so generation is
        // blocked immediately. Players are then rebuilt after 100 ms of quiet, so adding a batch
        // of files causes one rebuild.
        this.WhenAnyValue(vm => vm.FilesContext.Files.Count)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Do(_ =>
            {
                if (IsInitialised) InvalidateFileNamePreview();
            })
            .Throttle(TimeSpan.FromMilliseconds(100)).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await ExecuteUiFunctionWithErrorHandling(async () =>
            {
                if (!IsInitialised) return;
                await BuildPlayers();
            }));
        // Follows whichever file is first in the list and re-emits it each time its WorkDetails
        // changes. Switch drops the watch on the previous first file, and DistinctUntilChanged
        // stops other file additions from re-copying the work.
        _sourceWorkSubscription = Observable.Switch(FilesContext.Files
            .ToObservableChangeSet()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Select(_ => FilesContext.Files.FirstOrDefault())
            .DistinctUntilChanged()
            .Select(firstFile =>
                firstFile is { } file
                    ? file
                        .WhenAnyValue(@file => @file.WorkDetails)
                        .Select(_ => (IFile)firstFile)
                    : Observable.Return<IFile?>(null)
            ))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(firstFile =>
            {
                // The file is stored before it is applied, because ApplyPendingSourceWork does
                // nothing until initialisation. InitialiseAsync calls it again once ready.
                _pendingWorkSource = firstFile;
                ApplyPendingSourceWork();
            });
        // Creates one SectionViewModel per section as sections are added, and DisposeMany disposes
        // each view when its section is removed. The context gives each view lazy access to the
        // current settings and a way to push its edits back through
        // UpdateInstrumentationStringCommand.
        _sectionsListed = Sections
            .ToObservableChangeSet()
            .Transform(s =>
                new SectionViewModel(
                    s,
                    _translationSource,
                    new SectionPlayersContext(
                        PlayerBuildSettings: () => _playerBuildSettings,
                        Catalogue: () => _instrumentCatalogue,
                        EnsembleSectionIds: () => Sections.Select(section => section.Id).ToArray(),
                        PlayersChanged: section => UpdateInstrumentationStringCommand.Execute(section).Subscribe(),
                        FileNumbers: FileNumbersOf
                    )
                )
            )
            .DisposeMany()
            .Bind(out _sectionViewModels)
            .Subscribe();
        
        // Player names are built with the current culture, so a culture change queues a rebuild.
        // WhenAnyValue also emits once on subscription; that first rebuild returns early because
        // initialisation has not happened yet.
        this._translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(_ => QueuePlayerRebuild());
        // The Bind into FilteredPlayers only runs while this pipeline is subscribed, and the merge
        // below provides that subscription.
        var filteredPlayersChanged = Players
            .ToObservableChangeSet()
            .Filter(filterPredicate)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _filteredPlayers)
            .Select(_ => Unit.Default)
            .Publish()
            .RefCount();
        // A work-detail edit or a change in the filtered players invalidates the preview, and
        // after 150 ms of quiet the file names are rebuilt. EnableValidation is excluded because
        // the NewFiles subscription below sets it, which would otherwise start another build; so
        // is HasErrors, which the validation that setting re-runs raises.
        Observable.Merge(
                _workViewModel
                    .Changed
                    .Where(change => change.PropertyName != nameof(Instrumentation)
                                     && change.PropertyName != nameof(WorkViewModel.EnableValidation)
                                     && change.PropertyName != nameof(WorkViewModel.HasErrors))
                    .Select(_ => Unit.Default),
                filteredPlayersChanged)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Do(_ => InvalidateFileNamePreview())
            .Throttle(TimeSpan.FromMilliseconds(150)).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await ExecuteUiFunctionWithErrorHandling(BuildNewFileNamesAsync));
        // TacetFiles is a live subset of NewFiles containing only entries flagged as tacet. A null
        // flag counts as not tacet.
        NewFiles
            .ToObservableChangeSet()
            .Filter(f => f.Metadata.IsTacet.GetValueOrDefault())
            .Bind(out _tacetFiles)
            .Subscribe();
        HasTacetFiles = this.WhenAnyValue(vm => vm.TacetFiles.Count)
            .Select(c => c > 0);
        // Work-form validation is switched on only while there are expected files. StartWith
        // applies the rule to the state at subscription, so an empty NewFiles starts with
        // validation off.
        NewFiles
            .ToObservableChangeSet()
            .Select(_ => NewFiles.Count)
            .StartWith(NewFiles.Count)
            .Subscribe(count => _workViewModel.EnableValidation = count > 0)
            ;
        // Each editing command runs through _form.StepAsync, so its whole effect becomes one
        // undoable step with the given description.
        InsertQuickInstrumentationCommand = ReactiveCommand.CreateFromTask<QuickInstrumentationViewModel>(
            input => _form.StepAsync(HistoryDescription.EditParts, () => InsertQuickInstrumentation(input))
        );
        ClearInstrumentationCommand = ReactiveCommand.CreateFromTask(
            () => _form.StepAsync(HistoryDescription.EditParts, ClearInstrumentation)
        );
        ClearWorkCommand = ReactiveCommand.CreateFromTask(
            () => _form.StepAsync(HistoryDescription.EditWorkDetails, ClearWork)
        );
        ClearWorkAndInstrumentationCommand = ReactiveCommand.CreateFromTask(
            () => _form.StepAsync(HistoryDescription.EditWorkDetails, ClearWorkAndInstrumentation)
        );

        // Generation needs all of these: initialisation done, no file-name build pending, at least
        // one loaded file, at least one tacet file, and valid work details. StartWith seeds the
        // validity so the command state is correct before the first validation change.
        IObservable<bool> generateTacetsCanExecute = this.WhenAnyValue(
                vm => vm.IsInitialised,
                vm => vm.IsBuildingFileNames,
                vm => vm.FilesContext.Files.Count,
                vm => vm.TacetFiles.Count,
                (ready, busy, fileCount, tacetCount) => ready && !busy && fileCount > 0 && tacetCount > 0
            )
            .CombineLatest(
                _workViewModel.ValidationContext.Valid
                    .StartWith(_workViewModel.ValidationContext.IsValid),
                (ready, workValid) => ready && workValid
            );
        GenerateTacetSheetsCommand = ReactiveCommand.CreateFromTask(
            _ => GenerateTacetSheetsAsync(Progress),
            generateTacetsCanExecute
        );
        UpdateSectionsCommand = ReactiveCommand.CreateFromTask<string>(UpdateSections);
        UpdateInstrumentationStringCommand =
            ReactiveCommand.CreateFromTask<SectionModel>(UpdateInstrumentationString);
        // A constructor cannot await, so initialisation is posted. The progress bar is seeded with
        // a report whose increment equals its maximum.
        QueueInitialisation();
        ((IProgress<ProgressReportModel>)Progress).Report(new ProgressReportModel
        {
            ProgressMax = 100,
            ProgressIncrement = 100
        });
    }

    /// <summary>
    /// Posting makes InitialiseAsync run on the UI thread after construction, and any exception
    /// goes through ExecuteUiFunctionWithErrorHandling instead of being lost.
    /// </summary>
    private void QueueInitialisation()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await ExecuteUiFunctionWithErrorHandling(InitialiseAsync);
        });
    }

    private void OnCurrentEnsembleChanged(object? sender, Guid id)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (IsInitialised && id != _ensembleId)
            {
                ChangeEnsembleCommand.Execute().Subscribe();
            }
        });
    }

    /// <summary>
    /// Used by property setters and subscriptions that cannot await.
    /// </summary>
    private void QueuePlayerRebuild()
    {
        Dispatcher.UIThread.Post(async () =>
        {
            await ExecuteUiFunctionWithErrorHandling(BuildPlayers);
        });
    }

    /// <summary>
    /// Reloads everything that depends on the ensemble (naming profile, sections, group numbering,
    /// abbreviations, quick instrumentations, parser state), keeps what the user entered per
    /// section id, and rebuilds the players.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        // Off the UI thread it calls itself on the UI thread. The lambda captures the returned
        // task, so the outer await waits for the whole initialisation and not just for it to be
        // dispatched.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            var initialisationTask = Task.CompletedTask;
            await Dispatcher.UIThread.InvokeAsync(() => { initialisationTask = InitialiseAsync(); });
            await initialisationTask;
            return;
        }
        // A second caller waits here and then runs a full initialisation of its own with fresh
        // data.
        await _initialisationGate.WaitAsync();
        try
        {
            // IsInitialised is cleared first, so any build triggered by the collection changes
            // below returns early. Any in-flight name build is invalidated.
            IsInitialised = false;
            InvalidateFileNamePreview();
            NewFiles.Clear();
            // Takes a snapshot of player counts, player assignments and overdub choice, keyed by
            // section id. It is restored onto the fresh section objects, so a reload such as a
            // culture change keeps the entries for sections that still exist.
            var currentSectionState =
                Sections.ToDictionary(
                    section => section.Id,
                    section => (
                        section.NumberOfPlayersInSection,
                        section.Players,
                        section.IncludeOverdubParts
                    )
                );
            var ensembleId = await _currentEnsemble.GetIdAsync();
            _ensembleId = ensembleId;
            var profile = await _fileNamingProfileService.GetForEnsembleAsync(ensembleId);
            var sections = _sectionsService.GetSections(ensembleId).ToArray();
            var overdubAbbreviation = profile.OverdubAbbreviation;
            // One doubling style instance is shared by all sections. It is built from the
            // profile's overdub abbreviation and the current culture's designation words.
            var designationWords = PartDesignationWordsFactory.Create(_translationSource.CurrentCulture);
            var daniels = new DanielsSlashDoublingStyle(overdubAbbreviation, designationWords);
            foreach (var section in sections)
                section.DoublingStyle = daniels;

            foreach (var section in sections)
            {
                // Sections with no id in the snapshot keep the default values the service
                // returned.
                if (!currentSectionState.TryGetValue(section.Id, out var state))
                    continue;
                section.NumberOfPlayersInSection = state.NumberOfPlayersInSection;
                section.Players = state.Players;
                section.IncludeOverdubParts = state.IncludeOverdubParts;
            }

            var groupSettings = await _sectionNamingGroupService.LoadAsync(ensembleId);
            var groupConfiguration = new SectionGroupNumberingConfiguration(groupSettings, profile.SubNumbers);
            var fileNameGenerationSettings = FileNameGenerationSettings.From(profile);
            var abbreviations = _instrumentsService.GetAbbreviations().ToArray();
            var sectionIds = await _instrumentsService.GetSectionIdsByInstrumentIdAsync();
            var instrumentCatalogue = new InstrumentCatalogue(
                abbreviations,
                sectionIds
            );

            // The player build settings combine the profile with instrument abbreviations,
            // translated designation patterns and the naming-group settings.
            var playerBuildSettings = profile.PlayerBuildSettings(
                abbreviations,
                new PartDesignationPatterns(_translationSource.GetStringWithLiteralArguments),
                groupSettings
            );
            var startNumber = profile.PlayerWithinOrchestraNumberStartNumber;

            var quickInstrumentations = await _quickInstrumentationService.GetQuickInstrumentationsAsync(
                true,
                ensembleId,
                designationWords
            );
            // All loads finish before any field is assigned. If a load throws, the only state
            // changes are those made by the catch block.
            _playerBuildSettings = playerBuildSettings;
            _instrumentCatalogue = instrumentCatalogue;
            _groupNumberingConfiguration = groupConfiguration;
            _fileNameGenerationSettings = fileNameGenerationSettings;
            _usesPlayerWithinSectionGroupNumber = fileNameGenerationSettings.UsesPlayerWithinSectionGroupNumber;
            IsPlayerWithinOrchestraNumberInUse = fileNameGenerationSettings.UsesPlayerWithinOrchestraNumber;

            // Replacing the contents of Sections drives the SectionViewModels pipeline, so the old
            // section views are disposed and new ones created.
            Sections.Clear();
            Sections.AddRange(sections);
            SetFilterFamilies(sections);
            // This view model owns the quick-instrumentation view models, so the old ones are
            // disposed before the list is cleared.
            foreach (var quickInstrumentation in _quickInstrumentations)
                quickInstrumentation.Dispose();
            _quickInstrumentations.Clear();
            _quickInstrumentations.AddRange(
                quickInstrumentations.Select(qi => new QuickInstrumentationViewModel(_translationSource, qi)));

            // The backing field is written directly because going through the setter would raise
            // Changing, which the history wrapper watches, and would also queue an extra rebuild.
            // The change is then announced by hand so the view updates.
            _playerWithinOrchestraNumberStartNumber = startNumber;
            this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberStartNumber));
            _instrumentationParsingService.Initialise(ensembleId, designationWords, overdubAbbreviation);
            HasTextNotation = await _instrumentationParsingService.HasTextNotationAsync();
            // Builds can run only from this point. Pending work details are applied, then players
            // are built once, which invalidates the preview and leads to the throttled file-name
            // build.
            IsInitialised = true;
            ApplyPendingSourceWork();
            await BuildPlayers();
        }
        catch
        {
            // On failure the view model stays uninitialised, so builds and generation stay
            // disabled. The preview is emptied and the busy flag dropped before the exception goes
            // back to the caller's error handler.
            IsInitialised = false;
            NewFiles.Clear();
            IsBuildingFileNames = false;
            this._fileNameGenerationSettings = null;
            throw;
        }
        finally { _initialisationGate.Release(); }
    }

    /// <summary>
    /// Consumes the pending file at most once. If its WorkDetails is still null it stays pending,
    /// and the WorkDetails subscription calls this again when the details arrive.
    /// </summary>
    private void ApplyPendingSourceWork()
    {
        if (!IsInitialised) return;
        if (_pendingWorkSource?.WorkDetails is null) return;
        var firstFile = _pendingWorkSource;
        _pendingWorkSource = null;
        SetWorkViewModelFromMetadata(firstFile);
    }

    /// <summary>
    /// Copies every work field inside one _form.Quietly() scope, which the using block closes even
    /// if a setter throws. Null strings become empty strings.
    /// </summary>
    public void SetWorkViewModelFromMetadata(IFile? file)
    {
        var work = file!.WorkDetails;
        if (work is null) return;
        using (_form.Quietly())
        {
            _workViewModel.ComposerFirstName = work.ComposerFirstName ?? string.Empty;
            _workViewModel.ComposerLastName = work.ComposerLastName ?? string.Empty;
            _workViewModel.ArrangerFirstName = work.ArrangerFirstName ?? string.Empty;
            _workViewModel.ArrangerLastName = work.ArrangerLastName ?? string.Empty;
            _workViewModel.OrchestratorFirstName = work.OrchestratorFirstName ?? string.Empty;
            _workViewModel.OrchestratorLastName = work.OrchestratorLastName ?? string.Empty;
            _workViewModel.Title = work.Title ?? string.Empty;
            _workViewModel.Edition = work.Edition ?? string.Empty;
            _workViewModel.HasArranger = work.HasArranger;
            _workViewModel.HasOrchestrator = work.HasOrchestrator;
        }
    }

    public bool IsInitialised
    {
        get => _isInitialised;
        private set => this.RaiseAndSetIfChanged(ref _isInitialised, value);
    }

    public bool IsBuildingFileNames
    {
        get => _isBuildingFileNames;
        private set => this.RaiseAndSetIfChanged(ref _isBuildingFileNames, value);
    }

    /// <summary>
    /// Bumps the version so any running build's result is discarded, and marks the preview busy.
    /// Callers do this before changing the inputs of a build.
    /// </summary>
    private void InvalidateFileNamePreview()
    {
        Interlocked.Increment(ref _filenameBuildVersion);
        IsBuildingFileNames = true;
    }

    public WorkViewModel WorkViewModel => _workViewModel;
    private string _instrumentation = "";

    public string Instrumentation
    {
        get => _instrumentation;
        set => this.RaiseAndSetIfChanged(ref _instrumentation, value);
    }

    private ObservableCollectionExtended<PlayerModel> _players;

    public ObservableCollectionExtended<PlayerModel> Players
    {
        get => _players;
        set => this.RaiseAndSetIfChanged(ref _players, value);
    }

    public ReadOnlyObservableCollection<SectionViewModel> SectionViewModels => _sectionViewModels;

    private readonly ReadOnlyObservableCollection<SectionViewModel> _sectionViewModels;

    private ObservableCollection<SectionModel> _sections;

    public ObservableCollection<SectionModel> Sections
    {
        get => _sections;
        set => this.RaiseAndSetIfChanged(ref _sections, value);
    }
    
    private ReadOnlyObservableCollection<PlayerModel> _filteredPlayers;

    public ReadOnlyObservableCollection<PlayerModel> FilteredPlayers 
    {
        get => _filteredPlayers;
        set => this.RaiseAndSetIfChanged(ref _filteredPlayers, value);
    }

    private ObservableCollection<Guid> _selectedFilters = new();

    public ObservableCollection<Guid> SelectedFilters
    {
        get => _selectedFilters;
        set => this.RaiseAndSetIfChanged(ref _selectedFilters, value);
    }

    private IReadOnlyList<FamilyModel> _filterFamilies = Array.Empty<FamilyModel>();

    public IReadOnlyList<FamilyModel> FilterFamilies
    {
        get => _filterFamilies;
        private set => this.RaiseAndSetIfChanged(ref _filterFamilies, value);
    }

    /// <summary>
    /// Recomputes the family options from the new sections and drops selections that are no longer
    /// offered, so the predicate does not keep filtering on a family that has gone.
    /// </summary>
    private void SetFilterFamilies(IEnumerable<SectionModel> sections)
    {
        FilterFamilies = FamilyFilter.Options(sections);
        SelectedFilters.Remove(FamilyFilter.Unavailable(SelectedFilters, FilterFamilies));
    }

    private ObservableCollection<FileNameAndMetadataModel> _newFiles = new();

    public ObservableCollection<FileNameAndMetadataModel> NewFiles => _newFiles;

    private readonly ReadOnlyObservableCollection<FileNameAndMetadataModel> _tacetFiles;

    public ReadOnlyObservableCollection<FileNameAndMetadataModel> TacetFiles => _tacetFiles;

    public IObservable<bool> HasTacetFiles { get; }

    private int _playerWithinOrchestraNumberStartNumber = 1;
    
    public int PlayerWithinOrchestraNumberStartNumber
    {
        get => _playerWithinOrchestraNumberStartNumber;
        set
        {
            // Every change queues a player rebuild, because player numbering is built from this
            // value.
            this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStartNumber, value);
            QueuePlayerRebuild();
        }
    }

    private bool _isPlayerWithinOrchestraNumberInUse;

    public bool IsPlayerWithinOrchestraNumberInUse
    {
        get => _isPlayerWithinOrchestraNumberInUse;
        set => this.RaiseAndSetIfChanged(ref _isPlayerWithinOrchestraNumberInUse, value);
    }

    private ObservableCollection<QuickInstrumentationViewModel> _quickInstrumentations = new();

    public ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations
    {
        get => _quickInstrumentations;
        set => _quickInstrumentations = value;
    }

    public ReactiveCommand<string, Unit> UpdateSectionsCommand { get; set; }
    private Task UpdateSections(string a) => UpdateSections();

    /// <summary>
    /// Parses the Instrumentation text into Sections and then rebuilds the players. The preview is
    /// invalidated before the awaited parse, so no build uses names from the old text in the
    /// meantime.
    /// </summary>
    private async Task UpdateSections()
    {
        if (!IsInitialised) return;
        InvalidateFileNamePreview();
        await _instrumentationParsingService.BuildSectionsList(
            Instrumentation,
            Sections);
        await BuildPlayers();
    }

    /// <summary>
    /// Each section view calls this on demand. It always reads the current fields, so the result
    /// reflects whatever settings were last loaded.
    /// </summary>
    private SectionFileNumbers FileNumbersOf(SectionModel section)
    {
        return SectionFileNumbering.Of(
            section,
            Sections,
            _playerBuildSettings,
            _fileNameGenerationSettings,
            _groupNumberingConfiguration,
            PlayerWithinOrchestraNumberStartNumber,
            _translationSource.CurrentCulture,
            _sectionGroupNumbering
        );
    }
    /// <summary>
    /// Runs synchronously. Players is refilled under SuspendNotifications, so downstream
    /// subscribers see one batched change instead of one per player.
    /// </summary>
    private Task BuildPlayers()
    {
        if (!IsInitialised || _playerBuildSettings is null) return Task.CompletedTask;
        InvalidateFileNamePreview();
        try
        {
            var players = _playerBuilder.Build(
                Sections,
                _playerBuildSettings,
                PlayerWithinOrchestraNumberStartNumber,
                _translationSource.CurrentCulture
            );
            using (Players.SuspendNotifications())
            {
                Players.Clear();
                foreach (var player in players)
                    Players.Add(player);
            }
            // With no players there is nothing to name, so the preview is emptied and marked ready
            // right away instead of waiting for the throttled build.
            if (players.Count == 0)
            {
                NewFiles.Clear();
                IsBuildingFileNames = false;
            }

            return Task.CompletedTask;
        }
        catch
        {
            // On failure the busy flag is cleared here, so it does not stay set and block
            // generation.
            NewFiles.Clear();
            IsBuildingFileNames = false;
            throw;
        }
    }
    
    public ReactiveCommand<SectionModel, Unit> UpdateInstrumentationStringCommand { get; set; }

    /// <summary>
    /// Copies the doublings and player count from the edited section onto every section with the
    /// same id. The instrumentation text is then regenerated from Sections, so the text and the
    /// sections stay consistent.
    /// </summary>
    private async Task UpdateInstrumentationString(SectionModel sectionModel)
    {
        Sections.Where(s => s.Id == sectionModel.Id)
            .ToList()
            .ForEach(s =>
            {
                s.InstrumentDoublings = sectionModel.InstrumentDoublings;
                s.NumberOfPlayersInSection = sectionModel.NumberOfPlayersInSection;
            });
        await UpdateInstrumentationString();
    }

    private async Task UpdateInstrumentationString()
    {
        Instrumentation = _instrumentationParsingService.BuildInstrumentationString(Sections);
        await BuildPlayers();
    }

    /// <summary>
    /// Builds the expected file names for the filtered players and flags the ones that have no
    /// loaded counterpart. Its result is published only if no invalidation happened while it ran.
    /// </summary>
    private Task BuildNewFileNamesAsync()
    {
        if (!IsInitialised) return Task.CompletedTask;
        var version = Interlocked.Read(ref _filenameBuildVersion);
        IsBuildingFileNames = true;
        try
        {
            var fileNameGenerationSettings = _fileNameGenerationSettings ?? throw new InvalidOperationException("Filename-generation settings have not been initialised.");
            var work = _workViewModel.GetWork();
            var players = Players.ToArray();
            var filteredPlayers = FilteredPlayers.ToArray();
            // Group numbers are applied across the full player list, while names are generated
            // only for the filtered players.
            if (_usesPlayerWithinSectionGroupNumber)
            {
                var groupConfiguration = _groupNumberingConfiguration ?? throw new InvalidOperationException("Naming-group configuration has not been initialised.");
                _sectionGroupNumbering.Apply(players, groupConfiguration);
            }
            // Loaded files are projected into the same model as the new names, so names and part
            // metadata can be compared directly.
            var existing = _filesContext.Files
                .Select(f => new FileNameAndMetadataModel
                {
                    FileName = f.FileName,
                    Metadata = TacetParts.ExistingPart(f)
                })
                .ToArray();
            var newFiles = _fileService.GetNewFiles(filteredPlayers, work, fileNameGenerationSettings);
            // Example: this build recorded version 4 and an edit moved the counter to 5. The
            // result is dropped, and the busy flag stays set until the version-5 build finishes.
            if (!IsInitialised || version != Interlocked.Read(ref _filenameBuildVersion))
                return Task.CompletedTask;
            // An expected file is tacet when no loaded file matches it by exact name or by the
            // same part metadata. Its name gets " - TACET" appended, so an expected name X becomes
            // "X - TACET".
            foreach (var newFile in newFiles)
                if (IsTacet(newFile, existing))
                {
                    newFile.Metadata.IsTacet = true;
                    newFile.FileName += " - TACET";
                }
            // The whole list is replaced in one go, and TacetFiles follows through its binding.
            NewFiles.Clear();
            NewFiles.AddRange(newFiles);
            return Task.CompletedTask;
        }
        catch
        {
            // A failure in an outdated build is swallowed because a newer build is pending. A
            // failure in the current build empties the preview and is rethrown.
            if (version != Interlocked.Read(ref _filenameBuildVersion)) return Task.CompletedTask;
            NewFiles.Clear();
            throw;
        }
        finally
        {
            // Only the latest build may clear the flag, so an outdated build finishing cannot
            // re-enable generation early.
            if (version == Interlocked.Read(ref _filenameBuildVersion))
                IsBuildingFileNames = false;
        }
    }

    /// <summary>
    /// When nothing is loaded, no existing file can match, so every expected file is tacet.
    /// </summary>
    private bool IsTacet(
        FileNameAndMetadataModel newFile,
        IEnumerable<FileNameAndMetadataModel> existingFiles
    ) => !existingFiles.Any(existing => IsMatch(existing, newFile));

    private bool IsMatch(FileNameAndMetadataModel existing, FileNameAndMetadataModel tacet)
    {
        // Exact, case-sensitive name equality settles a match before the metadata comparison is
        // tried.
        if (existing.FileName == tacet.FileName) return true;
        return TacetParts.IsSamePart(existing.Metadata, tacet.Metadata);
    }

    public ReactiveCommand<Unit, Unit> ClearInstrumentationCommand { get; }

    private async Task ClearInstrumentation()
    {
        // Sections are zeroed before the text is cleared, so the rebuild yields no players and the
        // preview is emptied.
        ResetSections();
        Instrumentation = string.Empty;
        await BuildPlayers();
    }

    /// <summary>
    /// Keeps the section objects and their ids and only empties counts and player assignments, so
    /// the section views survive.
    /// </summary>
    private void ResetSections() => Sections.ToList()
        .ForEach(s =>
        {
            s.NumberOfPlayersInSection = 0;
            s.Players = [];
        });

    public ReactiveCommand<Unit, Unit> ClearWorkCommand { get; }

    private async Task ClearWork()
    {
        _workViewModel.ArrangerFirstName = string.Empty;
        _workViewModel.ArrangerLastName = string.Empty;
        _workViewModel.ComposerFirstName = string.Empty;
        _workViewModel.ComposerLastName = string.Empty;
        _workViewModel.OrchestratorFirstName = string.Empty;
        _workViewModel.OrchestratorLastName = string.Empty;
        _workViewModel.Title = string.Empty;
        _workViewModel.Edition = string.Empty;
        await BuildPlayers();
    }

    public ReactiveCommand<Unit, Unit> ClearWorkAndInstrumentationCommand { get; }

    private async Task ClearWorkAndInstrumentation()
    {
        // Work details are cleared before the instrumentation, and each part is awaited in turn,
        // so both rebuilds run in order within the same history step.
        await ClearWork();
        await ClearInstrumentation();
    }

    public ReactiveCommand<Unit, Unit> ChangeEnsembleCommand { get; }
    private bool _hasTextNotation = true;

    public bool HasTextNotation
    {
        get => _hasTextNotation;
        private set => this.RaiseAndSetIfChanged(ref _hasTextNotation, value);
    }

    /// <summary>
    /// The text is cleared and sections are zeroed before reloading, so the id-keyed snapshot in
    /// InitialiseAsync carries zero counts into the new ensemble's sections.
    /// </summary>
    private async Task ChangeEnsembleAsync()
    {
        Instrumentation = "";
        ResetSections();
        await InitialiseAsync();
    }

    public ICommand InsertQuickInstrumentationCommand { get; }

    private async Task InsertQuickInstrumentation(QuickInstrumentationViewModel input)
    {
        // Sections are reset and the text replaced first. A pre-parsed structure is applied
        // directly; otherwise the text is parsed through UpdateSections, which does nothing before
        // initialisation and leaves only the text set.
        ResetSections();
        Instrumentation = input.Instrumentation;
        if (input.Structure is { } parsedInstrumentation && IsInitialised)
        {
            InvalidateFileNamePreview();
            _instrumentationParsingService.ApplyTo(parsedInstrumentation, Sections);
            await BuildPlayers();
        }
        else await UpdateSections(Instrumentation);
    }

    private Progress<ProgressReportModel> _progress = new();

    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    /// <summary>
    /// The report is sized by the number of loaded files and starts at zero.
    /// </summary>
    private ProgressReportModel InitialiseReport() => new ProgressReportModel
    {
        CurrentStage = "Initialising",
        ProgressMax = _filesContext.Files.Count,
        ProgressIncrement = 0
    };

    /// <summary>
    /// Runs on the context Progress captured, so the bound ProgressBarValue is updated there.
    /// </summary>
    private void OnProgressChanged(object? sender, ProgressReportModel e) =>
        ProgressBarValue = e.ProgressPercentage;

    private double _progressBarValue;

    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    public ReactiveCommand<Unit, Unit> GenerateTacetSheetsCommand { get; }

    /// <summary>
    /// Protected files are prepared first, and if that returns false nothing is generated.
    /// Otherwise generation runs as one recorded history step with error handling.
    /// </summary>
    private async Task GenerateTacetSheetsAsync(IProgress<ProgressReportModel> progress)
    {
        if (!await PrepareProtectedFilesAsync(FilesContext.Files)) return;
        await ExecuteStepWithErrorHandling(HistoryDescription.GenerateTacets, () => GenerateTacetSheetsImplAsync(progress));
    }

    private async Task GenerateTacetSheetsImplAsync(IProgress<ProgressReportModel> progress)
    {
        // Write access is checked for every loaded file before any sheet is produced.
        foreach (var file in FilesContext.Files)
            EnsureFileWriteAccess(file);
        var report = InitialiseReport();
        progress.Report(report);
        var firstFile = FilesContext.Files.FirstOrDefault();
        if (firstFile is null) throw new InvalidOperationException("Load a source file before generating tacet sheets.");
        var fullFileName = firstFile.FilePath;
        // The first file's path and first page size are passed as the source layout. The size is 0
        // when that file has no pages.
        var pageWidth = firstFile.PageModels.FirstOrDefault()?.Width ?? 0d;
        var pageHeight = firstFile.PageModels.FirstOrDefault()?.Height ?? 0d;
        var updatedFiles = await _pdfDocumentService.GenerateTacetSheetsAsync(
            FilesContext.Files,
            NewFiles.ToList(),
            fullFileName,
            pageWidth,
            pageHeight,
            report,
            progress
        );
        // A null result leaves the loaded files untouched. Otherwise the list is replaced on the
        // UI thread and a FilesAdded message carries the new names, and the changed file count
        // starts a player rebuild that compares the expected names against the new set.
        if (updatedFiles is not null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                FilesContext.Files.Clear();
                FilesContext.Files.AddRange(updatedFiles);
                UiMessages.Send(new FilesAddedPayload(updatedFiles.Select(f => f.FullFileName).ToList()), "FilesAdded");
            });
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Section views are disposed through the DisposeMany in _sectionsListed, and the
        // quick-instrumentation view models are owned here.
        if (disposing)
        {
            _sectionsListed.Dispose();
            _sourceWorkSubscription?.Dispose();
            _currentEnsemble.Changed -= OnCurrentEnsembleChanged;
            foreach (var quickInstrumentation in _quickInstrumentations)
                quickInstrumentation.Dispose();
        }
        base.Dispose(disposing);
    }
}
