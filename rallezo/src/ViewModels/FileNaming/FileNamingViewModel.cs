/*
 * Drives the part-naming tab by turning what the user types into proposed file names and then
 * renaming the loaded files. Instrumentation text, a quick instrumentation or a search result
 * fills Sections. BuildPlayers turns Sections into Players, and a DynamicData pipeline filters and
 * sorts them into FilteredPlayers. Each rebuild, and each work edit, triggers a throttled
 * BuildNewFileNamesAsync that fills NewFiles. InitialiseAsync must succeed first, because it loads
 * the profile-derived settings that every build reads. The _fileNamingReady and _playersAreCurrent
 * flags and two version counters make stale or early builds drop their results, and together they
 * decide when renaming is allowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming;
using rallezo.Services.Helpers;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.Integrations;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Ensembles;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.Settings;
using rallezo.Sorting;
using rallezo.Utilities;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Sorting;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// Implements IReorderableItems so the file list can be reordered, with each reorder recorded as
/// one history step.
/// </summary>
public class FileNamingViewModel : TabViewModelBase, IReorderableItems
{
    private readonly ISettingsService _settingsService;
    private readonly IInstrumentationParsingService _instrumentationParsingService;
    private readonly IEnsembleService _ensembleService;
    private readonly ICurrentEnsemble _currentEnsemble;
    private readonly IFileNamingProfileService _fileNamingProfileService;
    private readonly ProtectedFileGate _protectedFileGate;
    private readonly ISectionsService _sectionsService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly IFileService _fileService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IPdfInitialisationService _pdfInitialisationService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISectionGroupNumberingService _sectionGroupNumbering;
    private readonly ISectionNamingGroupService _sectionNamingGroupService;
    private readonly IPlayerBuilder _playerBuilder;
    private readonly IHistoryContext _history;
    private readonly ILogger _logger;
    
    /// <summary>
    /// Null until InitialiseAsync succeeds, and set back to null when it fails.
    /// BuildNewFileNamesAsync throws if it is needed while null.
    /// </summary>
    private SectionGroupNumberingConfiguration? _groupNumberingConfiguration;
    private WorkViewModel _workViewModel;
    /// <summary>
    /// Allows one InitialiseAsync run at a time, so an ensemble change arriving during
    /// initialisation waits instead of interleaving its loads and writes.
    /// </summary>
    private readonly SemaphoreSlim _initialisationGate = new(1, 1);
    /// <summary>
    /// Null until initialisation. The section view-model contexts read this with the null-forgiving
    /// operator, so they must not ask for players before InitialiseAsync has run.
    /// </summary>
    private PlayerBuildSettings? _playerBuildSettings;
    private InstrumentCatalogue? _instrumentCatalogue;
    private FileNameGenerationSettings? _fileNameGenerationSettings;
    /// Whether the active profile uses a player-within-section-group number; refreshed at initialisation.
    private bool _usesPlayerWithinSectionGroupNumber;
    /// <summary>
    /// Records an edit as a history step. Every user-facing editing command below runs its action
    /// through _form.StepAsync.
    /// </summary>
    private readonly WorkAndPartsHistory _form;
    /// <summary>
    /// Kept only so Dispose can end the Sections-to-SectionViewModels subscription.
    /// </summary>
    private readonly IDisposable _sectionsListed;
    private bool _avEnabled;
    private DatabaseSearchViewModel _databaseSearchViewModel;
    private string _instrumentation;
    private FileOrder _fileSortOrder;
    /// <summary>
    /// The full, unfiltered result of the last player build. FilteredPlayers is derived from it.
    /// </summary>
    private ObservableCollectionExtended<PlayerModel> _players;
    private ReadOnlyObservableCollection<SectionViewModel> _sectionViewModels;
    private ObservableCollection<SectionModel> _sections;
    private ObservableCollection<FileModel> _injectedFiles;
    private ObservableCollection<FileModel> _files;
    private ReadOnlyObservableCollection<FileViewModel> _fileViewModels;
    private ObservableCollection<FileViewModel> _selectedFileViewModels;
    private bool _filesEmpty;
    private bool _hasFiles;
    private bool _canRenameFiles;
    private ObservableCollection<FileNameAndMetadataModel> _newFiles;
    private bool _newFilesEmpty;
    private ReadOnlyObservableCollection<PlayerModel> _filteredPlayers;
    private IReadOnlyList<FamilyModel> _filterFamilies = Array.Empty<FamilyModel>();
    /// <summary>
    /// Stays at 1 until InitialiseAsync copies the profile's start number in.
    /// </summary>
    private int _playerWithinOrchestraNumberStartNumber = 1;
    private bool _isPlayerWithinOrchestraNumberInUse;
    private ObservableCollection<QuickInstrumentationViewModel> _quickInstrumentations = new();
    private bool _hasTextNotation = true;
    private Progress<ProgressReportModel> _progress;
    private double _progressBarValue;

    public WorkViewModel WorkViewModel
    {
        get => _workViewModel;
        set => this.RaiseAndSetIfChanged(ref _workViewModel, value);
    }

    public FileNamingViewModel(ObservableCollection<FileModel> injectedFiles,
        IHistoryContext history,
        ISettingsService settingsService,
        IInstrumentationParsingService instrumentationParsingService,
        ISectionsService sectionsService,
        IInstrumentsService instrumentsService,
        IFileService fileService,
        IQuickInstrumentationService quickInstrumentationService,
        IPdfInitialisationService pdfInitialisationService,
        DatabaseSearchViewModel databaseSearchViewModel,
        WorkViewModel workViewModel,
        TranslationSource translationSource,
        IServiceProvider serviceProvider,
        ISectionGroupNumberingService sectionGroupNumbering,
        ISectionNamingGroupService sectionNamingGroupService,
        IPlayerBuilder playerBuilder,
        IEnsembleService ensembleService,
        ICurrentEnsemble currentEnsemble,
        IFileNamingProfileService fileNamingProfileService,
        ProtectedFileGate protectedFileGate)
        : base(translationSource, "NameFiles", "NameFilesToolTip")
    {
        _protectedFileGate = protectedFileGate;
        _ensembleService = ensembleService;
        _currentEnsemble = currentEnsemble;
        _fileNamingProfileService = fileNamingProfileService;
        ChangeEnsembleCommand = ReactiveCommand.CreateFromTask(ChangeEnsembleAsync);
        // The event may be raised from any thread, so the check runs on the UI thread. It skips
        // the change while initialisation has not finished or has failed, and when the id matches
        // the ensemble already loaded.
        _currentEnsemble.Changed += OnCurrentEnsembleChanged;
        _icon = "cus-name-files";
        _databaseSearchViewModel = databaseSearchViewModel;
        // Built lazily on each search, so searches always see the ensemble and doubling style that
        // were loaded last.
        _databaseSearchViewModel.SearchContext = () => new LibrarySearchContext(_ensembleId, _doublingStyle);
        _workViewModel = workViewModel;
        _files = new ObservableCollection<FileModel>();
        _injectedFiles = injectedFiles;
        _selectedFileViewModels = new ObservableCollection<FileViewModel>();
        _newFiles = new ObservableCollection<FileNameAndMetadataModel>();
        _sections = new ObservableCollection<SectionModel>();
        _players = new ObservableCollectionExtended<PlayerModel>();
        _progress = new Progress<ProgressReportModel>();
        _settingsService = settingsService;
        _instrumentationParsingService = instrumentationParsingService;
        _sectionsService = sectionsService;
        _instrumentsService = instrumentsService;
        _fileService = fileService;
        _quickInstrumentationService = quickInstrumentationService;
        _pdfInitialisationService = pdfInitialisationService;
        _serviceProvider = serviceProvider;
        _sectionGroupNumbering = sectionGroupNumbering;
        _sectionNamingGroupService = sectionNamingGroupService;
        _playerBuilder = playerBuilder;
        _history = history;
        // Falls back to a no-op logger when no typed logger is registered, so the logging calls
        // never need a null check.
        _logger =
            serviceProvider.GetService<ILogger<FileNamingViewModel>>() ??
            NullLogger<FileNamingViewModel>.Instance;

        // One history transaction covers the files, the typed instrumentation, and the work
        // fields together.
        history.Track(new HistoryState<IReadOnlyList<FileModel>>(
            () => Files.ToList(),
            files =>
            {
                // Restores the tracked list into the existing Files collection, which is get-only
                // and feeds the view-model pipeline.
                FileListChange.MakeList(Files, files);
                return Task.CompletedTask;
            },
            (a, b) => a.SequenceEqual(b)));
        // Gets the getters, setters and changing signals for the instrumentation text and the
        // start number, along with BuildPlayers as the rebuild action.
        _form = new WorkAndPartsHistory(
            history, _workViewModel, _sections,
            () => Instrumentation ?? "",
            value => Instrumentation = value,
            Changing.Where(e => e.PropertyName == nameof(Instrumentation))
                .Select(_ => Unit.Default),
            () => PlayerWithinOrchestraNumberStartNumber,
            number => PlayerWithinOrchestraNumberStartNumber = number,
            Changing.Where(e => e.PropertyName ==
                                nameof(PlayerWithinOrchestraNumberStartNumber))
                .Select(_ => Unit.Default),
            BuildPlayers);

        // Creates a FileViewModel for each FileModel through dependency injection, with the file
        // as its constructor argument, and starts its image render at once. Results are bound on
        // the main thread because the UI reads FileViewModels.
        Files.ToObservableChangeSet()
            .Transform((file, index) =>
            {
                var viewModel = ActivatorUtilities.CreateInstance<FileViewModel>(_serviceProvider, file);
                viewModel.StartImageRender();
                return viewModel;
            }, false)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _fileViewModels)
            .Subscribe();

        // Every report sent to Progress ends up in ProgressBarValue.
        Progress.ProgressChanged += OnProgressChanged;

        // Each editing command wraps its action in _form.StepAsync with a description, so the
        // whole action becomes one labelled history step.
        InsertQuickInstrumentationCommand = ReactiveCommand.CreateFromTask<QuickInstrumentationViewModel>(input =>
            _form.StepAsync(HistoryDescription.EditParts, () => InsertQuickInstrumentation(input)));
        ClearInstrumentationCommand = ReactiveCommand.CreateFromTask(() =>
            _form.StepAsync(HistoryDescription.EditParts, ClearInstrumentation));
        DeleteFileCommand = ReactiveCommand.CreateFromTask(() =>
            _form.StepAsync(HistoryDescription.RemoveFiles, () =>
            {
                DeleteFile();
                return Task.CompletedTask;
            }));
        // Enabled only while CanRenameFiles is true. Renaming uses the shared Progress instance so
        // the bar follows it.
        RenameFilesCommand = ReactiveCommand.CreateFromTask(x => RenameFilesAsync(Progress), this.WhenAnyValueUnsafe(x => x.CanRenameFiles));
        ClearWorkCommand = ReactiveCommand.CreateFromTask(() =>
            _form.StepAsync(HistoryDescription.EditWorkDetails, ClearWork));
        ClearFilesCommand = ReactiveCommand.CreateFromTask(() =>
            _form.StepAsync(HistoryDescription.RemoveFiles, () =>
            {
                ClearFiles();
                return Task.CompletedTask;
            }), this.WhenAnyValue(x => x.HasFiles));
        ClearAllCommand = ReactiveCommand.CreateFromTask(() =>
            _form.StepAsync(HistoryDescription.RemoveFiles, ClearAll));
        // The can-execute observable emits true once, so the command is always enabled.
        DuplicateFileCommand = ReactiveCommand.CreateFromTask<FileModel>(file =>
            _form.StepAsync(HistoryDescription.AddFiles, () => DuplicateFileAsync(file)),
            Observable.Start(() => true));
        DuplicateSelectedFilesCommand = ReactiveCommand.CreateFromTask(() =>
            _form.StepAsync(HistoryDescription.AddFiles, DuplicateSelectedFilesAsync));
        UpdateSectionsCommand = ReactiveCommand.CreateFromTask<string>(UpdateSections);
        UpdateInstrumentationStringCommand =
            ReactiveCommand.CreateFromTask<SectionModel>(UpdateInstrumentationString);
        // Wraps each section in a SectionViewModel. Its context reads the build settings and
        // catalogue lazily, which are valid only after initialisation. It routes section edits
        // back through UpdateInstrumentationStringCommand and asks FileNumbersOf for numbering.
        // DisposeMany disposes view models for removed sections.
        _sectionsListed = Sections.ToObservableChangeSet()
            .Transform(s => new SectionViewModel(
                s,
                _translationSource,
                new SectionPlayersContext(
                    () => _playerBuildSettings!,
                    () => _instrumentCatalogue!,
                    () => Sections.Select(section => section.Id).ToArray(),
                    viewModel =>
                    {
                        // Goes through the command, so the text regeneration and player rebuild
                        // happen as for any other section edit.
                        UpdateInstrumentationStringCommand.Execute(viewModel).Subscribe();
                    },
                    FileNumbersOf)), false)
            .DisposeMany()
            .Bind(out _sectionViewModels)
            .Subscribe();

        // Player labels are built with the current culture, so a language change queues a rebuild.
        _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(_ => QueuePlayerRebuild());
        
        // The filter predicate is rebuilt whenever SelectedFilters is replaced or its count
        // changes. The sort comparer follows FileSortOrder. Every change set that reaches
        // FilteredPlayers becomes a Unit signal, and Publish/RefCount lets the name-building
        // pipeline share one subscription. This signal is how a finished player build triggers
        // file naming.
        var playerRebuildCompleted = _players.ToObservableChangeSet()
            .Filter(this.WhenAnyValue(
                    x => x.SelectedFilters,
                    x => x.SelectedFilters.Count)
                .Select(items => FamilyFilter.Predicate(items.Property1.ToArray())),
                ListFilterPolicy.CalculateDiff)
            .Sort(
                this.WhenAnyValue(x => x.FileSortOrder).Select(x =>
                {
                    // AlphaNumeric sorts players by name. Every other FileOrder value uses score
                    // order.
                    if (x == FileOrder.Alphabetical) return new PlayerModelAlphaNumericComparer() as IComparer<PlayerModel>;
                    return new PlayerModelScoreOrderComparer();
                }),
                SortOptions.None,
                null,
                50)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _filteredPlayers)
            .Select(_ => Unit.Default)
            .Publish()
            .RefCount();
        
        // NewFiles is watched as an instance as well as by count, because a rebuild replaces the
        // collection and may keep the same count.
        this.WhenAnyValue(x => x.Files.Count, y => y.NewFiles.Count, z => z.NewFiles)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => UpdateCanRenameFiles());

        var filesCount = this.WhenAnyValue(x => x.Files.Count);

        filesCount.Subscribe(x => FilesEmpty = x == 0);
        filesCount.Subscribe(x => HasFiles = x != 0);
        var newFilesCount = this.WhenAnyValue(x => x.NewFiles.Count);
        newFilesCount.Subscribe(x => NewFilesEmpty = x == 0);
        
        // File names go stale when any work property changes, or when the filtered player list
        // changes. EnableValidation is excluded because the newFilesCount subscription sets it
        // after each build, which would otherwise trigger another build. Switch follows whichever
        // WorkViewModel is current.
        var fileNameInvalidation = Observable.Merge(
                Observable.Switch(this.WhenAnyValue(vm => vm.WorkViewModel)
                    .Where(w => w is not null)
                    .Select(w =>
                        w.Changed.Where(e =>
                                e.PropertyName != nameof(Instrumentation) &&
                                e.PropertyName != nameof(WorkViewModel.EnableValidation))
                            .Select(_ => Unit.Default))),
                playerRebuildCompleted)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Do(_ => InvalidateFileNames())
            .Throttle(TimeSpan.FromMilliseconds(150)).ObserveOn(RxSchedulers.MainThreadScheduler)
            .StartWith(Unit.Default);

        // BuildNewFileNamesAsync catches and reports its own build errors, and discards its result
        // when a newer build has started.
        fileNameInvalidation.Subscribe(async x => await BuildNewFileNamesAsync());

        // Validation of the work fields turns on only once there are proposed names, so an empty
        // form shows no errors.
        newFilesCount.Subscribe(x => { this.WorkViewModel.EnableValidation = x > 0; });
        
        // A null search result is ignored. Otherwise all the fields it fills are recorded as one
        // work-details step.
        _databaseSearchViewModel.ApplySearchResultCommand.Subscribe(async w =>
        {
            if (w is null) return;
            await _form.StepAsync(HistoryDescription.EditWorkDetails, () => ApplySearchResultAsync(w));
        });
        // Replaces the whole file list with the split files, sorted alphanumerically by path,
        // while holding one history step. The extension check is case-insensitive, so ".PDF" also
        // gets a PDFFileModel. Pages are initialised on a worker thread before each file is added.
        MessageBus.Current.Listen<List<string>>("AddSplitFiles").Subscribe(async paths =>
        {
            using var hold = _history.HoldStep();
            Files.Clear();
            paths = paths.OrderByAlphaNumeric(x => x).ToList();
            foreach (var path in paths)
            {
                if (Path.GetExtension(path).ToLower().Equals(".pdf"))
                {
                    var fileModel = new PDFFileModel(path);
                    await Task.Run(() => _pdfInitialisationService.InitialisePages(fileModel));
                    Files.Add(fileModel);
                    continue;
                }
                var file = new FileModel(path);
                await Task.Run(() => _pdfInitialisationService.InitialisePages(file));
                Files.Add(file);
            }
        });
        // Posted rather than awaited, because a constructor cannot await. Failures are reported by
        // QueueFileNamingInitialisation.
        QueueFileNamingInitialisation();
        // Sends an initial report in which the increment equals the maximum, 100 of 100.
        var report = new ProgressReportModel();
        report.ProgressMax = 100;
        report.ProgressIncrement = 100;
        ((IProgress<ProgressReportModel>)Progress).Report(report);
    }

    public override async Task InitialiseAsync()
    {
        // Off the UI thread, it re-enters itself on the UI thread. The lambda captures the inner
        // task so the caller awaits the whole initialisation, not just its dispatch.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            var initialisationTask = Task.CompletedTask;
            await Dispatcher.UIThread.InvokeAsync(() => initialisationTask = InitialiseAsync());
            await initialisationTask;
            return;
        }

        await _initialisationGate.WaitAsync();
        try
        {
            // Invalidates everything before loading. Bumping both version counters makes any
            // in-flight player or name build discard its result. With _fileNamingReady false, new
            // builds return early until loading finishes.
            _fileNamingReady = false;
            _playersAreCurrent = false;
            Interlocked.Increment(ref _playerBuildVersion);
            Interlocked.Increment(ref _filenameBuildVersion);
            IsBuildingFileNames = true;
            NewFiles.Clear();

            // Keeps each current section's player count, players and overdub flag by Id, so they
            // carry over to the freshly loaded sections. A section with no matching Id keeps its
            // loaded values.
            var currentSectionState = Sections.DistinctBy(section => section.Id).ToDictionary(
                section => section.Id,
                section => new { section.NumberOfPlayersInSection, section.Players, section.IncludeOverdubParts });
            await _databaseSearchViewModel.Initialise();
            var ensembleId = await _currentEnsemble.GetIdAsync();
            var profile = await _fileNamingProfileService.GetForEnsembleAsync(ensembleId);
            var groupSettings = await _sectionNamingGroupService.LoadAsync(ensembleId);
            var groupConfiguration = new SectionGroupNumberingConfiguration(
                groupSettings, profile.SubNumbers);
            var avEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv");
            var sections = _sectionsService.GetSections(ensembleId).ToArray();
            var overdubAbbreviation = profile.OverdubAbbreviation;
            var designationWords = PartDesignationWordsFactory.Create(_translationSource.CurrentCulture);
            var doublingStyle = new DanielsSlashDoublingStyle(overdubAbbreviation, designationWords);
            // The ensemble id and doubling style are stored here, before the remaining loads. A
            // later failure leaves them updated while the settings fields are set back to null.
            _ensembleId = ensembleId;
            _doublingStyle = doublingStyle;
            foreach (var section in sections)
            {
                section.DoublingStyle = doublingStyle;
            }
            foreach (var section in sections)
            {
                // Example: if section X had three players before an ensemble reload and the new
                // ensemble also has X, X keeps three players. A section unique to the new ensemble
                // is left as loaded.
                if (!currentSectionState.TryGetValue(section.Id, out var state)) continue;
                section.NumberOfPlayersInSection = state.NumberOfPlayersInSection;
                section.Players = state.Players;
                section.IncludeOverdubParts = state.IncludeOverdubParts;
            }
            var quickInstrumentations = await _quickInstrumentationService.GetQuickInstrumentationsAsync(
                true, ensembleId, designationWords);
            var startNumber = profile.PlayerWithinOrchestraNumberStartNumber;
            var fileNameGenerationSettings = FileNameGenerationSettings.From(profile);
            var orchestraNumberInUse = fileNameGenerationSettings.UsesPlayerWithinOrchestraNumber;
            var groupNumberInUse = fileNameGenerationSettings.UsesPlayerWithinSectionGroupNumber;
            var abbreviations = _instrumentsService.GetAbbreviations().ToArray();
            var playerBuildSettings = profile.PlayerBuildSettings(
                abbreviations,
                new PartDesignationPatterns(_translationSource.GetStringWithLiteralArguments),
                groupSettings);
            var instrumentCatalogue = new InstrumentCatalogue(abbreviations,
                await _instrumentsService.GetSectionIdsByInstrumentIdAsync());
            
            // The awaited loads are done except the text-notation check. From here the loaded
            // values are published to fields and bound collections on the UI thread.
            _playerBuildSettings = playerBuildSettings;
            _instrumentCatalogue = instrumentCatalogue;
            _fileNameGenerationSettings = fileNameGenerationSettings;
            _groupNumberingConfiguration = groupConfiguration;
            AvEnabled = avEnabled;
            // Replacing Sections rebuilds SectionViewModels through the pipeline. The filter
            // options are then recomputed from the new sections.
            Sections.Clear();
            Sections.AddRange(sections);
            SetFilterFamilies(sections);
            // The old quick-instrumentation view models are disposed before their replacements are
            // added.
            foreach (var quickInstrumentation in _quickInstrumentations)
            {
                quickInstrumentation.Dispose();
            }
            _quickInstrumentations.Clear();
            _quickInstrumentations.AddRange(quickInstrumentations
                .Select(quickInstrumentation => new QuickInstrumentationViewModel(_translationSource, quickInstrumentation)));
            // The backing field is set directly to avoid the setter's QueuePlayerRebuild, because
            // BuildPlayers runs at the end anyway. The change is then raised by hand.
            _playerWithinOrchestraNumberStartNumber = startNumber;
            this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberStartNumber));
            _usesPlayerWithinSectionGroupNumber = groupNumberInUse;
            IsPlayerWithinOrchestraNumberInUse = orchestraNumberInUse;
            _instrumentationParsingService.Initialise(ensembleId, designationWords, overdubAbbreviation);
            HasTextNotation = await _instrumentationParsingService.HasTextNotationAsync();
            // Must be set before BuildPlayers, which returns immediately while this flag is false.
            _fileNamingReady = true;
            await BuildPlayers();
        }
        catch
        {
            // A failed load leaves the view model not ready with null settings, so every later
            // build returns early until a reinitialisation succeeds. The exception is rethrown to
            // the caller.
            _fileNamingReady = false;
            _playersAreCurrent = false;
            _groupNumberingConfiguration = null;
            _fileNameGenerationSettings = null;
            _playerBuildSettings = null;
            NewFiles.Clear();
            IsBuildingFileNames = false;
            throw;
        }
        finally
        {
            _initialisationGate.Release();
        }
    }

    public bool AvEnabled
    {
        get => _avEnabled;
        set => this.RaiseAndSetIfChanged(ref _avEnabled, value);
    }
    
    public DatabaseSearchViewModel DatabaseSearchViewModel
    {
        get => _databaseSearchViewModel;
        set => this.RaiseAndSetIfChanged(ref _databaseSearchViewModel, value);
    }

    public string Instrumentation
    {
        get => _instrumentation;
        set => this.RaiseAndSetIfChanged(ref _instrumentation, value);
    }

    public FileOrder FileSortOrder
    {
        get => _fileSortOrder;
        set => this.RaiseAndSetIfChanged(ref _fileSortOrder, value);
    }

    public ObservableCollectionExtended<PlayerModel> Players
    {
        get => _players;
        set => this.RaiseAndSetIfChanged(ref _players, value);
    }
    
    public ReadOnlyObservableCollection<SectionViewModel> SectionViewModels => _sectionViewModels;

    public ObservableCollection<SectionModel> Sections
    {
        get => _sections;
        set => this.RaiseAndSetIfChanged(ref _sections, value);
    }
    
    public ObservableCollection<FileModel> InjectedFiles
    {
        get => _injectedFiles;
        set => _injectedFiles = value;
    }

    public ObservableCollection<FileModel> Files => _files;

    public ReadOnlyObservableCollection<FileViewModel> FileViewModels => _fileViewModels;

    public ObservableCollection<FileViewModel> SelectedFileViewModels
    {
        get => _selectedFileViewModels;
        set => _selectedFileViewModels = value;
    }

    public bool FilesEmpty
    {
        get => _filesEmpty;
        set => this.RaiseAndSetIfChanged(ref _filesEmpty, value);
    }

    public bool HasFiles
    {
        get => _hasFiles;
        set => this.RaiseAndSetIfChanged(ref _hasFiles, value);
    }

    private bool CanRenameFiles
    {
        get => _canRenameFiles;
        set => this.RaiseAndSetIfChanged(ref _canRenameFiles, value);
    }

    public ObservableCollection<FileNameAndMetadataModel> NewFiles
    {
        get => _newFiles;
        set => this.RaiseAndSetIfChanged(ref _newFiles, value);
    }

    public bool NewFilesEmpty
    {
        get => _newFilesEmpty;
        set => this.RaiseAndSetIfChanged(ref _newFilesEmpty, value);
    }
    
    public ReadOnlyObservableCollection<PlayerModel> FilteredPlayers
    {
        get => _filteredPlayers;
        set => this.RaiseAndSetIfChanged(ref _filteredPlayers, value);
    }

    public ObservableCollection<Guid> SelectedFilters
    {
        get => _selectedFilters;
        set => this.RaiseAndSetIfChanged(ref _selectedFilters, value);
    }
    
    private ObservableCollection<Guid> _selectedFilters = [];

    public IReadOnlyList<FamilyModel> FilterFamilies
    {
        get => _filterFamilies;
        private set => this.RaiseAndSetIfChanged(ref _filterFamilies, value);
    }

    // Rebuilds the family options from the sections, then drops selected filters whose
    // families are no longer available.
    private void SetFilterFamilies(IEnumerable<SectionModel> sections)
    {
        FilterFamilies = FamilyFilter.Options(sections);
        SelectedFilters.Remove(FamilyFilter.Unavailable(SelectedFilters, FilterFamilies));
    }

    public int PlayerWithinOrchestraNumberStartNumber
    {
        get => _playerWithinOrchestraNumberStartNumber;
        set
        {
            this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStartNumber, value);
            QueuePlayerRebuild();
        }
    }
    
    public bool IsPlayerWithinOrchestraNumberInUse
    {
        get => _isPlayerWithinOrchestraNumberInUse;
        set => this.RaiseAndSetIfChanged(ref _isPlayerWithinOrchestraNumberInUse, value);
    }

    /// The quick instrumentations offered for the current ensemble.
    public ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations
    {
        get => _quickInstrumentations;
        set => _quickInstrumentations = value;
    }
    
    public ReactiveCommand<Unit, Unit> ChangeEnsembleCommand { get; }

    public bool HasTextNotation
    {
        get => _hasTextNotation;
        private set => this.RaiseAndSetIfChanged(ref _hasTextNotation, value);
    }

    private Guid _ensembleId = BuiltInEnsembles.SymphonyOrchestraId;
    private IDoublingStyle _doublingStyle = new DanielsSlashDoublingStyle(null, null);

    /// <summary>
    /// Clears the text and every section's players first, so the carry-over in InitialiseAsync
    /// copies zero counts into the new ensemble's sections.
    /// </summary>
    private async Task ChangeEnsembleAsync()
    {
        Instrumentation = "";
        ResetSections();
        await InitialiseAsync();
    }

    private void OnCurrentEnsembleChanged(object? sender, Guid id)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_fileNamingReady && id != _ensembleId)
            {
                // Runs through the command, so the instrumentation is cleared and the sections
                // reset before reinitialising.
                ChangeEnsembleCommand.Execute().Subscribe();
            }
        });
    }

    public ReactiveCommand<string, Unit> UpdateSectionsCommand { get; set; }
    
    /// <summary>
    /// Command overload whose argument is ignored. The text is always read from Instrumentation.
    /// </summary>
    private Task UpdateSections(string _) => UpdateSections();
    
    /// <summary>
    /// Parses the current text into Sections, then rebuilds players from the result.
    /// </summary>
    private async Task UpdateSections()
    {
        await _instrumentationParsingService.BuildSectionsList(Instrumentation, Sections);
        await BuildPlayers();
    }

    public ReactiveCommand<SectionModel, Unit> UpdateInstrumentationStringCommand { get; set; }
    
    private async Task UpdateInstrumentationString(SectionModel sectionModel)
    {
        // Copies the edited doublings and player count onto every section with the same Id, then
        // regenerates the text from all sections.
        Sections.Where(s => s.Id == sectionModel.Id).ToList().ForEach(s =>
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
    /// True only between a successful InitialiseAsync and the next initialisation or failure.
    /// </summary>
    private bool _fileNamingReady;
    /// <summary>
    /// True once the latest player build has finished, and false while one runs or after it fails.
    /// Name builds and renaming both require it.
    /// </summary>
    private bool _playersAreCurrent;
    /// <summary>
    /// Each player build takes a new value. A build that fails reports its error only if no newer
    /// build has started since.
    /// </summary>
    private long _playerBuildVersion;
    /// <summary>
    /// Bumped by every invalidation and name build. A name build publishes NewFiles and clears
    /// IsBuildingFileNames only if the counter still holds its own value.
    /// </summary>
    private long _filenameBuildVersion;
    private bool _isBuildingFileNames;

    public bool IsBuildingFileNames
    {
        get => _isBuildingFileNames;
        private set
        {
            // CanRenameFiles depends on this flag, so it is recomputed on every change.
            this.RaiseAndSetIfChanged(ref _isBuildingFileNames, value);
            UpdateCanRenameFiles();
        }
    }

    private void InvalidateFileNames()
    {
        Interlocked.Increment(ref _filenameBuildVersion);
        IsBuildingFileNames = true;
    }

    /// <summary>
    /// All conditions must hold. Example: with three files and only two proposed names, Files.Count
    /// differs from NewFiles.Count, so renaming stays disabled.
    /// </summary>
    private void UpdateCanRenameFiles() => CanRenameFiles =
        _fileNamingReady &&
        _playersAreCurrent &&
        !IsBuildingFileNames &&
        Files.Count != 0 &&
        Files.Count == NewFiles.Count &&
        WorkViewModel.ValidationContext.IsValid;

    private void QueueFileNamingInitialisation()
    {
        // Initialisation failures are caught inside the posted callback and shown to the user, and
        // the naming state is left not-building with no names.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await InitialiseAsync();
            }
            catch (Exception exception)
            {
                _playersAreCurrent = false;
                NewFiles.Clear();
                IsBuildingFileNames = false;
                await Notifier.NotifyGenericErrors(_translationSource, exception);
            }
        });
    }

    private void QueuePlayerRebuild()
    {
        // Posted to the UI thread so the rebuild runs there even when it is triggered from
        // elsewhere.
        Dispatcher.UIThread.Post(async () => await BuildPlayers());
    }

    /// <summary>
    /// Reads the initialisation-time settings with the null-forgiving operator, so it is valid only
    /// after InitialiseAsync has succeeded.
    /// </summary>
    private SectionFileNumbers FileNumbersOf(SectionModel section) => SectionFileNumbering.Of(
        section, Sections, _playerBuildSettings!, _fileNameGenerationSettings!,
        _groupNumberingConfiguration!, PlayerWithinOrchestraNumberStartNumber,
        _translationSource.CurrentCulture, _sectionGroupNumbering);

    private async Task BuildPlayers()
    {
        // Before initialisation, the settings it needs do not exist yet.
        if (!_fileNamingReady) return;
        // Starting a player build also invalidates the names, so renaming is disabled until names
        // exist for the new players.
        var version = Interlocked.Increment(ref _playerBuildVersion);
        Interlocked.Increment(ref _filenameBuildVersion);
        _playersAreCurrent = false;
        IsBuildingFileNames = true;

        try
        {
            var playerBuildSettings = _playerBuildSettings
                ?? throw new InvalidOperationException("Player-building settings have not been initialised.");
            var buildResult = _playerBuilder.Build(
                Sections,
                playerBuildSettings,
                PlayerWithinOrchestraNumberStartNumber,
                _translationSource.CurrentCulture);

            // Marked current before Players is refilled, so the name build triggered by this
            // change passes its _playersAreCurrent check.
            _playersAreCurrent = true;
            using (Players.SuspendNotifications())
            {
                Players.Clear();
                foreach (var player in buildResult)
                {
                    Players.Add(player);
                }
            }
            // With no players there are no names to build, so the building flag is cleared here
            // instead of by a naming pass.
            if (buildResult.Count == 0)
            {
                NewFiles.Clear();
                IsBuildingFileNames = false;
            }
        }
        catch (Exception exception)
        {
            // A failure from a superseded build is dropped silently. Only the newest build clears
            // the state and notifies.
            if (version != _playerBuildVersion) return;
            _playersAreCurrent = false;
            NewFiles.Clear();
            IsBuildingFileNames = false;
            await Notifier.NotifyGenericErrors(_translationSource, exception);
        }
    }

    private async Task BuildNewFileNamesAsync()
    {
        // Names need a successful initialisation and the latest player list.
        if (!_fileNamingReady || !_playersAreCurrent) return;
        var version = Interlocked.Increment(ref _filenameBuildVersion);
        IsBuildingFileNames = true;
        // The work and both player lists are snapshotted before the build, so later edits do not
        // change this pass's inputs.
        var work = _workViewModel.GetWork();
        var allPlayers = Players.ToArray();
        var filteredPlayers = FilteredPlayers?.ToArray() ?? [];

        try
        {
            if (_usesPlayerWithinSectionGroupNumber)
            {
                var configuration = _groupNumberingConfiguration
                    ?? throw new InvalidOperationException("Naming-group configuration has not been initialised.");
                // Group numbers are assigned across all players, not just the filtered ones, so a
                // player's number stays the same whichever families are shown.
                _sectionGroupNumbering.Apply(allPlayers, configuration);
            }
            var settings = _fileNameGenerationSettings
                ?? throw new InvalidOperationException("Filename-generation settings have not been initialised.");
            var newFiles = _fileService.GetNewFiles(filteredPlayers, work, settings);
            // A newer invalidation or player rebuild during generation makes this result stale, so
            // it is discarded.
            if (version != _filenameBuildVersion || !_playersAreCurrent) return;
            NewFiles = newFiles.ToObservableCollection();
        }
        catch (Exception exception)
        {
            if (version != _filenameBuildVersion) return;
            NewFiles.Clear();
            await Notifier.NotifyGenericErrors(_translationSource, exception);
        }
        finally
        {
            // Only the newest build clears the flag. An older build finishing late leaves a newer
            // build's flag in place.
            if (version == _filenameBuildVersion) IsBuildingFileNames = false;
        }
    }

    private async Task ApplySearchResultAsync(FoundWorkModel w)
    {
        _workViewModel.Title = w.Work.Title;
        _workViewModel.Edition = w.Work.Edition;
        _workViewModel.ComposerLastName = w.Work.ComposerLastName;
        _workViewModel.ComposerFirstName = w.Work.ComposerFirstName;
        _workViewModel.ArrangerLastName = w.Work.ArrangerLastName;
        _workViewModel.ArrangerFirstName = w.Work.ArrangerFirstName;
        _workViewModel.OrchestratorLastName = w.Work.OrchestratorLastName;
        _workViewModel.OrchestratorFirstName = w.Work.OrchestratorFirstName;
        _workViewModel.HasArranger = w.Work.HasArranger;
        _workViewModel.HasOrchestrator = w.Work.HasOrchestrator;
        _workViewModel.HasBowings = w.Work.HasBowings;
        
        // A result with a structure replaces the section setup. Without one, doublings and player
        // counts are copied only onto sections whose Id appears in the result, and the rest stay
        // as they are.
        var structure = w.Structure;
        if (structure is not null)
        {
            ResetSections();
            _instrumentationParsingService.ApplyTo(structure, Sections);
        }
        else
        {
            foreach (var section in Sections)
            {
                var found = w.Sections.FirstOrDefault(s => s.Id == section.Id);
                if (found is null) continue;
                section.InstrumentDoublings = found.InstrumentDoublings;
                section.NumberOfPlayersInSection = found.NumberOfPlayersInSection;
            }
        }
        // Regenerates the text from the updated sections and rebuilds players.
        await UpdateInstrumentationString();
    }
    
    public ICommand InsertQuickInstrumentationCommand { get; }

    private async Task InsertQuickInstrumentation(QuickInstrumentationViewModel input)
    {
        // Sections are reset before the new text is set, so players from the previous setup do not
        // survive. A structure is applied directly. Otherwise the text is parsed.
        ResetSections();
        Instrumentation = input.Instrumentation;

        var structure = input.Structure;
        if (structure is not null)
        {
            _instrumentationParsingService.ApplyTo(structure, Sections);
            await BuildPlayers();
        }
        else await UpdateSections(Instrumentation);
    }
    public ReactiveCommand<Unit, Unit> ClearInstrumentationCommand { get; }

    private async Task ClearInstrumentation()
    {
        ResetSections();
        Instrumentation = "";
        await BuildPlayers();
    }
    public ReactiveCommand<Unit, Unit> ClearWorkCommand { get; }

    /// <summary>
    /// Clears only the name, title and edition fields. The arranger, orchestrator and bowings flags
    /// are left unchanged. The field changes also trigger a name rebuild through the work-change
    /// pipeline.
    /// </summary>
    private async Task ClearWork()
    {
        _workViewModel.ArrangerFirstName = "";
        _workViewModel.ArrangerLastName = "";
        _workViewModel.ComposerFirstName = "";
        _workViewModel.ComposerLastName = "";
        _workViewModel.OrchestratorFirstName = "";
        _workViewModel.OrchestratorLastName = "";
        _workViewModel.Title = "";
        _workViewModel.Edition = "";
        await BuildPlayers();
    }
    public ReactiveCommand<Unit, Unit> ClearFilesCommand { get; }

    private void ClearFiles()
    {
        Files.Clear();
    }
    public ReactiveCommand<Unit, Unit> ClearAllCommand { get; }

    /// <summary>
    /// Files go first, then the work fields, then the instrumentation, all inside the caller's
    /// single history step.
    /// </summary>
    private async Task ClearAll()
    {
        ClearFiles();
        await ClearWork();
        await ClearInstrumentation();
    }

    private void ResetSections()
    {
        // Zeroes each section's player count and empties its players. Doublings are not touched.
        Sections.ToList().ForEach(s =>
        {
            s.NumberOfPlayersInSection = 0;
            s.Players = [];
        });
    }

    /// Applies a reorder of the files as a single history step.
    public void ReorderItems(int[] newIndices)
    {
        // Reordering is refused while history is busy.
        if (!CanReorderItems) return;
        // Runs without being awaited. A failure is only logged.
        _form.StepAsync(HistoryDescription.ReorderFiles, () =>
        {
            // Example: PageMoves.SinglePageMoves turns the requested order into single moves,
            // which are applied in sequence to Files.
            foreach (var (oldIndex, newIndex) in PageMoves.SinglePageMoves(newIndices))
            {
                Files.Move(oldIndex, newIndex);
            }
            return Task.CompletedTask;
        }).ContinueWith(t => _logger.LogError(t.Exception, "Reordering the files failed"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public bool CanReorderItems => !_history.IsBusy;
    
    public async Task<T> AddFilesAsync<T>(Func<Task<T>> add)
    {
        // Returns the callback's result. If the step never runs the callback, the default value is
        // returned.
        var result = default(T)!;
        await _form.StepAsync(HistoryDescription.AddFiles, async () => result = await add());
        return result;
    }

    /// <summary>
    /// Maps a FileViewModel to its FileModel, so items keep their identity when view models are
    /// recreated. Any other item is its own key.
    /// </summary>
    public object KeyOf(object item) =>
        item is FileViewModel viewModel ? viewModel.FileModel : item;
    public ICommand DeleteFileCommand { get; }

    private void DeleteFile()
    {
        // Snapshots the selection into an array before removing, because removing files changes
        // the view models the selection refers to.
        var files = SelectedFileViewModels
            .Select(fvm => (FileModel)fvm.FileModel)
            .ToArray();
        Files.Remove(files);
    }

    public ICommand DuplicateSelectedFilesCommand { get; }

    private async Task DuplicateSelectedFilesAsync()
    {
        // Snapshots the selection and duplicates one file at a time. Each failure is reported by
        // DuplicateFileAsync, so the loop goes on to the next file.
        var filesToDuplicate = SelectedFileViewModels.Select(fvm => (FileModel)fvm.FileModel).ToArray();
        foreach (var file in filesToDuplicate)
        {
            await DuplicateFileAsync(file);
        }
    }

    public ReactiveCommand<FileModel, Unit> DuplicateFileCommand { get; }
    private async Task DuplicateFileAsync(FileModel fileModel)
    {
        try
        {
            await _fileService.DuplicateFileAsync(fileModel, Files);
        }
        catch (Exception e)
        {
            await Notifier.NotifyGenericErrors(_translationSource, e, $"Could not duplicate {fileModel.FullFileName}");
        }
    }

    public ICommand RenameFilesCommand { get; }

    private async Task RenameFilesAsync(IProgress<ProgressReportModel> progress)
    {
        var errors = new List<Exception>();
        var report = InitialiseReport();
        progress.Report(report);
        
        // The user can go on past missing files with the primary button. Any other answer ends the
        // rename with nothing changed.
        var filesMissing = _fileService.CanRename(Files);
        if (filesMissing.Count > 0)
        {
            var result = await Notifier.NotifyNonExistantFiles(_translationSource, filesMissing);

            if (result != FAContentDialogResult.Primary) return;
        }

        try
        {
            // The protection step may refuse, which ends the rename silently. An exception ends it
            // with a notification.
            if (!await _protectedFileGate.PrepareToChangeAsync([..Files]))
            {
                return;
            }
        }
        catch (Exception protectionException)
        {
            await Notifier.NotifyGenericErrors(
                _translationSource, protectionException, "CouldNotRemoveProtection");
            return;
        }

        // Only on macOS, and only when some file needs it, the user is asked to fix permission
        // bits. Declining ends the rename before any file is touched.
        if (OperatingSystem.IsMacOS()
            && Files.Any(f => MacFileWriteHelper.NeedsUnixPermissionFixForEditing(f.FullFileName)))
        {
            var fix = await Notifier.NotifyConfirm(
                _translationSource,
                _translationSource["FixMacOsFilePermissionsMessage"],
                _translationSource["FixMacOsFilePermissionsTitle"]);
            if (fix != FAContentDialogResult.Primary) return;
            foreach (var file in Files)
            {
                MacFileWriteHelper.TryFixUnixBitsForEditing(file.FullFileName);
            }
        }

        using var notesNotSavedOperation = DetailsNotSavedOperation.Begin();

        // Waits for pending history work so the rename step does not overlap another step.
        await _history.WaitTillIdleAsync();
        var createModificationSnapshot = _history.BeginStep(HistoryDescription.RenameFiles);
        var errorHandled = false;
        var keepStep = false;

        try
        {
            // A copy of InjectedFiles, restored if the user cancels and the renames are undone by
            // hand.
            var injectedFiles = new ObservableCollection<FileModel>(InjectedFiles);
            var injectedFilesReplaced = false;
            var injectedFilesRenamed = false;
            var startIndex = 0;
            var skippedIndices = new HashSet<int>();

            // Repeats the rename from startIndex until it finishes, is cancelled, or fails with an
            // error the dialog does not handle.
            while (!injectedFilesReplaced)
            {
                try
                {
                    await _fileService.RenameFilesAsync(Files, NewFiles, InjectedFiles,
                        _workViewModel.GetWork(), progress, startIndex);
                    InjectedFiles.SortAlphaNumeric(x => x.FileNameExtension);
                    injectedFilesReplaced = true;
                    injectedFilesRenamed = true;
                }
                catch (FileNamingIOException e)
                {
                    var errorIndex = e.FileIndex;
                    var lockedError = e.InnerException as LockedFileException;
                    var title = _translationSource[lockedError is null
                        ? "ErrorFileOpen"
                        : "ErrorFileLocked"];
                    var description = lockedError is null
                        ? Files[errorIndex].FullFileName + "\r\n" +
                          _translationSource["FileOpenMessage"]
                        : Notifier.LockedText(_translationSource, lockedError);
                    var retryDescription = lockedError is null
                        ? _translationSource["RetryFileRename"] + "\r\n            " +
                          _translationSource["ManuallyClose"]
                        : _translationSource["RetryLockedFileRename"];
                    var formattedDescription = $"{description}\n\n        • {_translationSource["Retry"]} - {retryDescription}\n        • {_translationSource["Skip"]} - {_translationSource["IgnoreThisFile"]}\n        • {_translationSource["Cancel"]} - {_translationSource["UndoRenamingProcessed"]}";
                    var result = await Interactions.Interactions.ShowContentDialog
                        .Handle(new ContentDialogParamsModel<string>(_translationSource, title,
                            formattedDescription, true,
                            true, FAContentDialogButton.Primary, _translationSource["Retry"],
                            _translationSource["Skip"], _translationSource["Cancel"]));

                    // Retry restarts at the failed file.
                    if (result == FAContentDialogResult.Primary)
                    {
                        startIndex = errorIndex;
                    }
                    else if (result == FAContentDialogResult.Secondary)
                    {
                        // Skip records the index and continues with the next file. Example: with
                        // five files, skipping index 4 gives startIndex 5, which is not less than
                        // 5, so the run ends as renamed.
                        skippedIndices.Add(errorIndex);
                        startIndex = errorIndex + 1;
                        if (startIndex >= Files.Count)
                        {
                            injectedFilesReplaced = true;
                            injectedFilesRenamed = true;
                        }
                    }
                    else
                    {
                        // Cancel. If the history step is still open, the renames are taken back
                        // through history after the step ends. Otherwise InjectedFiles is restored
                        // and the processed renames are undone up to errorIndex, leaving skipped
                        // indices out.
                        errorHandled = true;
                        if (createModificationSnapshot.IsOpen)
                        {
                            keepStep = true;
                        }
                        else
                        {
                            InjectedFiles.Clear();
                            foreach (var file in injectedFiles)
                            {
                                InjectedFiles.Add(file);
                            }
                            await _fileService.UndoFileRenamingAsync(
                                Files,
                                NewFiles,
                                errorIndex,
                                report,
                                progress,
                                skippedIndices);
                        }
                        injectedFilesReplaced = true;
                    }
                }
                catch (Exception e)
                {
                    // Any other error stops the loop. It is reported after the step ends, and the
                    // form is not cleared.
                    errors.Add(e);
                    injectedFilesReplaced = true;
                }
            }

            if (errors.Count == 0 && injectedFilesRenamed)
            {
                // After a complete rename the form is cleared inside the same history step.
                await ClearAll();
            }
        }
        finally
        {
            // The step is always ended, even when an exception escapes the loop.
            await createModificationSnapshot.EndAsync();
        }

        if (keepStep)
        {
            try
            {
                // Runs only after EndAsync, so the whole ended step is taken back. A failure here
                // joins the other errors.
                await _history.TakeBackAsync(createModificationSnapshot);
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        if (errors.Count > 0)
        {
            await Notifier.NotifyGenericErrors(_translationSource, errors);
        }
        // The details-not-saved notice is skipped when the user cancelled from the error dialog.
        if (!errorHandled)
        {
            await Notifier.NotifyDetailsNotSaved(_translationSource, notesNotSavedOperation);
        }
    }

    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    private ProgressReportModel InitialiseReport()
    {
        // Progress is counted in files, starting from an increment of zero.
        return new ProgressReportModel
        {
            CurrentStage = _translationSource["Initialising"],
            ProgressMax = Files.Count,
            ProgressIncrement = 0
        };
    }

    private void OnProgressChanged(object? sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }

    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Ends the section pipeline, which disposes the remaining section view models, and
            // disposes the quick-instrumentation view models before the base class cleans up.
            _currentEnsemble.Changed -= OnCurrentEnsembleChanged;
            _sectionsListed.Dispose();
            foreach (var quickInstrumentation in _quickInstrumentations)
            {
                quickInstrumentation.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}
