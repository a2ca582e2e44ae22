/*
 * Runs a file-renaming tab. The user loads files and describes a work and an orchestral
 * instrumentation, and the view model expands these into players, one new file name per player,
 * and finally the renamed files. Files flow through a DynamicData pipeline into FileViewModels.
 * Sections are either parsed from the instrumentation string or used to regenerate it.
 * BuildPlayers expands the sections into Players, and the filtered, sorted FilteredPlayers
 * together with the work feed BuildNewFileNamesAsync. Renaming is enabled only when the file count
 * matches the new-name count and the work validates. The constructor binds its pipelines to the
 * collection instances it creates, so those collections are cleared and refilled rather than
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Sorting;
using rallezo.Lang;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.Settings;
using rallezo.Sorting;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using rallezo.Interactions;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using DynamicData.PLinq;
using FluentAvalonia.UI.Controls;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// The tab title and tooltip keys go to TabViewModelBase, which also supplies _translationSource
/// and the _icon field set in the constructor.
/// </summary>
public class FileNamingViewModel : TabViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IInstrumentationParsingService _instrumentationParsingService;
    private readonly ISectionsService _sectionsService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly IFileService _fileService;
    private readonly IFileNameComponentService _fileNameComponentService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IPdfInitialisationService _pdfInitialisationService;
    private readonly IServiceProvider _serviceProvider;
    
    private WorkViewModel _workViewModel;
    public WorkViewModel WorkViewModel
    {
        get => _workViewModel;
        set => this.RaiseAndSetIfChanged(ref _workViewModel, value);
    }
    
    /// <summary>
    /// Backing fields for the bindable properties below. The three star widths start at 3:3:6,
    /// which matches the 993–1200 px layout in SetPanelProperties.
    /// </summary>
    private bool _avEnabled;
    private DatabaseSearchViewModel _databaseSearchViewModel;
    private string _instrumentation;
    private FileOrder _fileSortOrder;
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
    private ObservableCollection<SectionFilter> _selectedFilters = [];
    private bool _isPlayerWithinOrchestraNumberInUse;
    private int _playerWithinOrchestraNumberStartNumber = 1;
    private ObservableCollection<QuickInstrumentationViewModel> _quickInstrumentations = [];
    private Rect _responsiveGridBounds;
    private GridLength _column0Width = new(3d, GridUnitType.Star);
    private GridLength _column1Width = new(3d, GridUnitType.Star);
    private GridLength _column2Width = new(6d, GridUnitType.Star);
    private int _workPanelColumnSpan = 1;
    private bool _workPanelSwitchViewButtonVisible;
    private int _instrumentationPanelColumn = 1;
    private bool _instrumentationPanelSwitchViewButtonVisible;
    private int _filesPanelColumn = 2;
    private int _filesPanelColumnSpan = 1;
    private bool _filesPanelSwitchViewButtonVisible;
    private bool _displayInstrumentationPanel;
    private bool _displayInstrumentationAndWorkPanel;
    private bool _workPanelVisible = true;
    private bool _instrumentationPanelVisible = true;
    private bool _filesPanelVisible = true;
    private string _togglePanelButtonIcon = "mdi-chevron-right";
    private Progress<ProgressReportModel> _progress;
    private double _progressBarValue;

    /// <summary>
    /// Splits a section's InstrumentDoublings into one part string per player slot. For example,
    /// "0.vn2" becomes "0" for the first slot and "vn2" for the second.
    /// </summary>
    private const string TertiarySeparator = ".";
    
    /// <summary>
    /// The only collection passed in from outside is injectedFiles. Files, NewFiles, Sections and
    /// Players are created here, and every reactive pipeline below is attached to these exact
    /// instances.
    /// </summary>
    public FileNamingViewModel(ObservableCollection<FileModel> injectedFiles,
        ISettingsService settingsService,
        IInstrumentationParsingService instrumentationParsingService, 
        ISectionsService sectionsService,
        IInstrumentsService instrumentsService,
        IFileService fileService,
        IFileNameComponentService fileNameComponentService,
        IQuickInstrumentationService quickInstrumentationService,
        IPdfInitialisationService pdfInitialisationService,
        DatabaseSearchViewModel databaseSearchViewModel,
        WorkViewModel workViewModel,
        TranslationSource translationSource,
        IServiceProvider serviceProvider) : base(translationSource, "NameFiles", "NameFilesToolTip")
    {
        _icon = "cus-name-files";
        
        _databaseSearchViewModel = databaseSearchViewModel;
        _workViewModel = workViewModel;
        _files = [];
        _injectedFiles = injectedFiles;
        _selectedFileViewModels = [];
        _newFiles = [];
        _sections = [];
        _players = new ObservableCollectionExtended<PlayerModel>();
        _progress = new Progress<ProgressReportModel>();
        
        _settingsService = settingsService;
        _instrumentationParsingService = instrumentationParsingService;
        _sectionsService = sectionsService;
        _instrumentsService = instrumentsService;
        _fileService = fileService;
        _fileNameComponentService = fileNameComponentService;
        _quickInstrumentationService = quickInstrumentationService;
        _pdfInitialisationService = pdfInitialisationService;
        _serviceProvider = serviceProvider;
        
        // Each FileModel added to Files gets a FileViewModel built through the service provider
        // with the file as a constructor argument, and its image render starts at once. The result
        // is bound on the UI thread. A change set larger than 25 items resets the bound collection
        // instead of applying item-by-item changes.
        _files
            .ToObservableChangeSet()
            .Transform((file, index) =>
            {
                var fileVm = ActivatorUtilities.CreateInstance<FileViewModel>(_serviceProvider, file);
                fileVm.StartImageRender();
                return fileVm;
            })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _fileViewModels, 25)
            .Subscribe();
        
        // Progress<T> raises ProgressChanged on the synchronization context captured when it was
        // created in this constructor, so OnProgressChanged updates ProgressBarValue on that
        // context.
        Progress.ProgressChanged += OnProgressChanged;

        InsertQuickInstrumentationCommand = ReactiveCommand.CreateFromTask<QuickInstrumentationViewModel>(InsertQuickInstrumentation);
        ClearInstrumentationCommand = ReactiveCommand.CreateFromTask(ClearInstrumentation);
        DeleteFileCommand = ReactiveCommand.Create(DeleteFile);
        // The command is enabled only while CanRenameFiles is true. Execution passes the shared
        // Progress instance so the progress bar follows the rename.
        RenameFilesCommand = ReactiveCommand.CreateFromTask(async _ => await RenameFilesAsync(Progress), this.WhenAnyValue(x => x.CanRenameFiles));
        ClearWorkCommand = ReactiveCommand.CreateFromTask(ClearWork);
        ClearFilesCommand = ReactiveCommand.Create(ClearFiles, this.WhenAnyValue(x => x.HasFiles));
        ClearAllCommand = ReactiveCommand.CreateFromTask(ClearAll);
        // The can-execute observable yields true once and completes, so duplicating stays enabled.
        DuplicateFileCommand = ReactiveCommand.CreateFromTask<FileModel>(DuplicateFileAsync, Observable.Start(() => true));
        UpdateSectionsCommand = ReactiveCommand.CreateFromTask<string>(UpdateSections);
        UpdateInstrumentationStringCommand = ReactiveCommand.CreateFromTask<SectionModel>(UpdateInstrumentationString);
        TogglePanelCommand = ReactiveCommand.Create(TogglePanel);
        
        // Renaming is allowed only when there is one new name per file and at least one file. For
        // example, 3 files with 3 names gives true, while 3 files with 4 names, or 0 and 0, gives
        // false. The work's validity is read at the moment one of these values changes; it is not
        // observed by itself.
        this.WhenAnyValue(x => x.Files.Count, y => y.NewFiles.Count, z => z.NewFiles)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x => { CanRenameFiles = x.Item1 == x.Item2 && x.Item1 != 0 && WorkViewModel!.ValidationContext!.IsValid; });
        
        // One count stream drives both FilesEmpty and HasFiles, so they are always opposites;
        // HasFiles also enables ClearFilesCommand.
        var filesEmpty = this.WhenAnyValue(x => x.Files.Count);
        filesEmpty.Subscribe(x => FilesEmpty = x == 0);
        filesEmpty.Subscribe(x => HasFiles = x != 0);

        var newFilesEmpty = this.WhenAnyValue(x => x.NewFiles.Count);
        newFilesEmpty.Subscribe(x => NewFilesEmpty = x == 0);
        
        // Builds the player filter from the selected section filters. An empty selection shows
        // every player. Otherwise the filters are ORed: a player passes if its section family
        // matches any selected filter, and a None or unrecognised filter lets every player
        // through. With Brass and Strings selected, a horn in the brass family passes, and a harp
        // player does not.
        Func<ObservableCollection<SectionFilter>, Func<PlayerModel, bool>> filterPredicate = filters =>
        {
            return playerModel =>
            {
                if (!filters.Any()) return true;

                var show = false;
                
                foreach (var filter in filters)
                {
                    show = filter switch
                    {
                        SectionFilter.Strings => playerModel.Section!.Family.Id == Families.StringsFamilyId,
                        SectionFilter.Woodwind => playerModel.Section!.Family.Id == Families.WoodwindFamilyId,
                        SectionFilter.Brass => playerModel.Section!.Family.Id == Families.BrassFamilyId,
                        SectionFilter.Percussion => playerModel.Section!.Family.Id == Families.PercussionFamilyId,
                        SectionFilter.Guitar => playerModel.Section!.Family.Id == Families.GuitarFamilyId,
                        SectionFilter.Harp => playerModel.Section!.Family.Id == Families.HarpFamilyId,
                        SectionFilter.Keyboard => playerModel.Section!.Family.Id == Families.KeyboardFamilyId,
                        SectionFilter.None => true,
                        _ => true
                    };

                    if (show)
                        return true;
                }
                return false;
            };
        };
        
        // The predicate is rebuilt when SelectedFilters is replaced or its Count changes. Adding
        // or removing a filter in place therefore refilters the players as well.
        var filterController = 
            this.WhenAnyValue(
                    x => x.SelectedFilters,
                    y => y.SelectedFilters.Count)
                .Select(items => items.Item1)
                .Select(filterPredicate);

        // AlphaNumeric selects the alphanumeric comparer, and any other FileOrder value selects
        // score order. Changing FileSortOrder re-sorts FilteredPlayers.
        var comparer = this
            .WhenAnyValue(x => x.FileSortOrder)
            .Select(x =>
                x == FileOrder.AlphaNumeric 
                    ? (IComparer<PlayerModel>)new PlayerModelAlphaNumericComparer() 
                    : new PlayerModelScoreOrderComparer());
        
        // This projection has no ObserveOn, so Sections should only be changed on the UI thread
        // for the bound SectionViewModels to update there.
        Sections
            .ToObservableChangeSet()
            .Transform(s => new SectionViewModel(s, _translationSource))
            .Bind(out _sectionViewModels)
            .Subscribe();

        // Part text is built with the current culture, so every culture change rebuilds the whole
        // player list.
        _translationSource
            .WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(async (_) =>
            {
                await BuildPlayers();
            });
        
        // Players are filtered, then sorted, and bound on the UI thread into FilteredPlayers. A
        // sort change set over 50 items resets the collection, and a bind change set over 25 does
        // the same. The pipeline is shared as a plain change signal, so the file-name rebuild
        // below and the binding use one subscription.
        var playersChanged = _players
            .ToObservableChangeSet()
            .Filter(filterController)
            .Sort(comparer, resetThreshold: 50)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out _filteredPlayers, 25)
            .Select(_ => Unit.Default)
            .Publish()
            .RefCount();

        // New file names are rebuilt after any work property change other than Instrumentation, or
        // after any change to FilteredPlayers. Switch drops the old work's stream when
        // WorkViewModel is replaced. A 150 ms throttle collapses bursts: a rebuild of 30 players
        // emits one signal after the last change, not 30. StartWith makes the names build once at
        // start-up.
        this.WhenAnyValue(vm => vm.WorkViewModel)
            .Where(w => w != null)
            .Select(w => w!.Changed.Where(e => e.PropertyName != "Instrumentation").Select(_ => Unit.Default))
            .Switch()
            .Merge(playersChanged)
            .Throttle(TimeSpan.FromMilliseconds(150), RxApp.MainThreadScheduler)
            .StartWith(Unit.Default)
            .Subscribe(async x => await BuildNewFileNamesAsync());

        // Work validation is switched on only once there is at least one new file name, so an
        // empty tab shows no validation errors.
        newFilesEmpty
            .Subscribe(x => WorkViewModel.EnableValidation = x > 0);
        
        // Any change to the grid width or to either toggle flag re-runs the layout. TogglePanel
        // works only by flipping those flags.
        this.WhenAnyValue(x => x.ResponsiveGridBounds.Width, y => y.DisplayInstrumentationPanel, z => z.DisplayInstrumentationAndWorkPanel)
            .Subscribe(x => SetPanelProperties(x.Item1, x.Item2, x.Item3));
        
        // Applying a search result copies the work's fields, then updates only the sections whose
        // Id appears in the result; other sections keep their values. The instrumentation string
        // and players are then regenerated from the sections.
        _databaseSearchViewModel.ApplySearchResultCommand
            .Subscribe(async w =>
            {
                if (w == null)
                    return;
                
                _workViewModel.Title = w.Work.Title;
                _workViewModel.Edition = w.Work.Edition;
                _workViewModel.ComposerLastName = w.Work.ComposerLastName;
                _workViewModel.ComposerFirstName= w.Work.ComposerFirstName;
                _workViewModel.ArrangerLastName = w.Work.ArrangerLastName;
                _workViewModel.ArrangerFirstName= w.Work.ArrangerFirstName;
                _workViewModel.OrchestratorLastName = w.Work.OrchestratorLastName;
                _workViewModel.OrchestratorFirstName= w.Work.OrchestratorFirstName;
                _workViewModel.HasArranger = w.Work.HasArranger;
                _workViewModel.HasOrchestrator= w.Work.HasOrchestrator;
                _workViewModel.HasBowings= w.Work.HasBowings;

                foreach (var section in Sections)
                {
                    var ws = w.Sections.FirstOrDefault(s => s.Id == section.Id);
                    if(ws != null)
                    {
                        section.InstrumentDoublings = ws.InstrumentDoublings;
                        section.NumberOfPlayersInSection = ws.NumberOfPlayersInSection;
                    }
                }
                await UpdateInstrumentationString();
            }
        );
        
        // A message carrying split file paths replaces the file list. Paths are sorted
        // alphanumerically, and each file's pages are initialised on the thread pool before it is
        // added. Because each step is awaited in turn, Files keeps the sorted order. The extension
        // test is lower-cased, so ".PDF" also produces a PDFFileModel.
        MessageBus.Current.Listen<List<string>>("AddSplitFiles").Subscribe(async paths =>
        {
            Files.Clear();
        
            paths = paths.OrderByAlphaNumeric(x => x).ToList();
        
            foreach (var path in paths)
            {
                if (Path.GetExtension(path).ToLower().Equals(".pdf"))
                {
                    var file = new PDFFileModel(path);
                    
                    await Task.Run(() =>
                    {
                        _pdfInitialisationService.InitialisePages(file);    
                    });
                    
                    Files.Add(file);
                }
                else
                {
                    var file = new FileModel(path);
                    await Task.Run(() =>
                    {
                        _pdfInitialisationService.InitialisePages(file);    
                    });
                    
                    Files.Add(file);
                }
            }
        });

        // Initialisation is queued on the UI thread and not awaited, so the constructor returns
        // before sections, settings and quick instrumentations are loaded.
        Dispatcher.UIThread.InvokeAsync(() => InitialiseAsync());
        ((IProgress<ProgressReportModel>)Progress).Report(new ProgressReportModel { ProgressMax = 100, ProgressIncrement = 100 });
    }
    
    /// <summary>
    /// Loads the data the tab needs: search data, the AV setting, the section list, the quick
    /// instrumentations and numbering settings. Sections and the quick instrumentations are cleared
    /// and refilled in place, so bindings made in the constructor stay attached.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        await _databaseSearchViewModel.Initialise();
        AvEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv");
        var sections = _sectionsService.GetSections();
        if (Sections.Count > 0)
            Sections.Clear();
        Sections.AddRange(sections);
        _instrumentationParsingService.Initialise();

        var quickInstrumentations = await _quickInstrumentationService.GetQuickInstrumentationsAsync(true);
        
        _quickInstrumentations.Clear();
        _quickInstrumentations.AddRange(quickInstrumentations.Select(qi => new QuickInstrumentationViewModel(_translationSource, qi)));
        // This writes the field directly and skips the property setter. Loading the setting
        // therefore does not trigger a player rebuild or a change notification.
        _playerWithinOrchestraNumberStartNumber = await _settingsService.ReadSettingAsync<int>("FileSettings.PlayerWithinOrchestraNumberStartNumber");
        
        IsPlayerWithinOrchestraNumberInUse = await _fileNameComponentService.IsPlayerWithinOrchestraNumberInUseAsync();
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

    /// <summary>
    /// FilteredPlayers is built from the instance created in the constructor. A collection assigned
    /// here later is not observed by that pipeline.
    /// </summary>
    public ObservableCollectionExtended<PlayerModel> Players
    {
        get => _players;
        set => this.RaiseAndSetIfChanged(ref _players, value);
    }

    /// <summary>
    /// Filled by the Sections projection set up in the constructor.
    /// </summary>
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

    /// <summary>
    /// Changes to this collection drive FileViewModels, FilesEmpty, HasFiles and CanRenameFiles.
    /// </summary>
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

    /// <summary>
    /// Private, because it exists only to feed the can-execute of RenameFilesCommand.
    /// </summary>
    private bool CanRenameFiles
    {
        get => _canRenameFiles;
        set => this.RaiseAndSetIfChanged(ref _canRenameFiles, value);
    }

    /// <summary>
    /// Replaced as a whole by BuildNewFileNamesAsync. The property notification re-evaluates the
    /// CanRenameFiles check, which watches both this property and its Count.
    /// </summary>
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

    public ObservableCollection<SectionFilter> SelectedFilters
    {
        get => _selectedFilters;
        set => this.RaiseAndSetIfChanged(ref _selectedFilters, value);
    }
    
    public int PlayerWithinOrchestraNumberStartNumber
    {
        get => _playerWithinOrchestraNumberStartNumber;
        set
        {
            this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStartNumber, value);
            // Changing the start number renumbers every player. The rebuild runs on the UI
            // thread and is not awaited.
            Dispatcher.UIThread.InvokeAsync(() => BuildPlayers());
        }
    }

    public bool IsPlayerWithinOrchestraNumberInUse
    {
        get => _isPlayerWithinOrchestraNumberInUse;
        set => this.RaiseAndSetIfChanged(ref _isPlayerWithinOrchestraNumberInUse, value);
    }

    public ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations
    {
        get => _quickInstrumentations;
        set => _quickInstrumentations = value;
    }

    public Rect ResponsiveGridBounds
    {
        get => _responsiveGridBounds;
        set => this.RaiseAndSetIfChanged(ref _responsiveGridBounds, value);
    }

    public GridLength Column0Width
    {
        get => _column0Width;
        set => this.RaiseAndSetIfChanged(ref _column0Width, value);
    }

    public GridLength Column1Width
    {
        get => _column1Width;
        set => this.RaiseAndSetIfChanged(ref _column1Width, value);
    }

    public GridLength Column2Width
    {
        get => _column2Width;
        set => this.RaiseAndSetIfChanged(ref _column2Width, value);
    }

    public int WorkPanelColumnSpan
    {
        get => _workPanelColumnSpan;
        set => this.RaiseAndSetIfChanged(ref _workPanelColumnSpan, value);
    }

    public int InstrumentationPanelColumn
    {
        get => _instrumentationPanelColumn;
        set => this.RaiseAndSetIfChanged(ref _instrumentationPanelColumn, value);
    }

    public int FilesPanelColumn
    {
        get => _filesPanelColumn;
        set => this.RaiseAndSetIfChanged(ref _filesPanelColumn, value);
    }

    public int FilesPanelColumnSpan
    {
        get => _filesPanelColumnSpan;
        set => this.RaiseAndSetIfChanged(ref _filesPanelColumnSpan, value);
    }

    public bool WorkPanelVisible
    {
        get => _workPanelVisible;
        set => this.RaiseAndSetIfChanged(ref _workPanelVisible, value);
    }

    public bool InstrumentationPanelVisible
    {
        get => _instrumentationPanelVisible;
        set => this.RaiseAndSetIfChanged(ref _instrumentationPanelVisible, value);
    }

    public bool FilesPanelVisible
    {
        get => _filesPanelVisible;
        set => this.RaiseAndSetIfChanged(ref _filesPanelVisible, value);
    }

    public bool WorkPanelSwitchViewButtonVisible
    {
        get => _workPanelSwitchViewButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _workPanelSwitchViewButtonVisible, value);
    }

    public bool InstrumentationPanelSwitchViewButtonVisible
    {
        get => _instrumentationPanelSwitchViewButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _instrumentationPanelSwitchViewButtonVisible, value);
    }

    public bool FilesPanelSwitchViewButtonVisible
    {
        get => _filesPanelSwitchViewButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _filesPanelSwitchViewButtonVisible, value);
    }

    public bool DisplayInstrumentationPanel
    {
        get => _displayInstrumentationPanel;
        set => this.RaiseAndSetIfChanged(ref _displayInstrumentationPanel, value);
    }

    public bool DisplayInstrumentationAndWorkPanel
    {
        get => _displayInstrumentationAndWorkPanel;
        set => this.RaiseAndSetIfChanged(ref _displayInstrumentationAndWorkPanel, value);
    }
    
    public string TogglePanelButtonIcon
    {
        get => _togglePanelButtonIcon;
        set => this.RaiseAndSetIfChanged(ref _togglePanelButtonIcon, value);
    }
    
    public ReactiveCommand<Unit, Unit> TogglePanelCommand { get; set; }

    /// <summary>
    /// When all three panels are visible (widths above 992) the toggle does nothing. With the files
    /// panel and one other panel visible (the 769–992 layout) it swaps work and instrumentation.
    /// Otherwise (the narrow layout) it swaps the files panel against the work and instrumentation
    /// pair. Each flip re-runs SetPanelProperties through the subscription in the constructor.
    /// </summary>
    private void TogglePanel()
    {
        if (WorkPanelVisible & InstrumentationPanelVisible & FilesPanelVisible)
        {
            return;
        }
            
        if (FilesPanelVisible & (WorkPanelVisible || InstrumentationPanelVisible))
            DisplayInstrumentationPanel = !DisplayInstrumentationPanel;
        else
            DisplayInstrumentationAndWorkPanel = !DisplayInstrumentationAndWorkPanel;
    }

    /// <summary>
    /// Picks one of three layouts from the grid width. Above 992 px all three panels sit side by
    /// side, and the star widths narrow the first two columns as the width grows, for example
    /// 2.25:2.25:7.5 above 1400. From 769 to 992 px, work or instrumentation shares column 0 and
    /// files spans columns 1–2. At 768 px and below, either files alone spans all three columns, or
    /// work spans two columns with instrumentation in column 2. The work panel's column itself is
    /// never set here.
    /// </summary>
    private void SetPanelProperties(double width, bool displayInstrumentationPanel, bool displayInstrumentationAndWorkPanel)
    {
        if (width > 992)
        {
            if (width > 1400)
            {
                Column0Width = new GridLength(2.25, GridUnitType.Star);
                Column1Width = new GridLength(2.25, GridUnitType.Star);
                Column2Width = new GridLength(7.5, GridUnitType.Star);
            }
            else if (width > 1200)
            {
                Column0Width = new GridLength(2.5, GridUnitType.Star);
                Column1Width = new GridLength(2.5, GridUnitType.Star);
                Column2Width = new GridLength(7.0, GridUnitType.Star);
            }
            else
            {
                Column0Width = new GridLength(3, GridUnitType.Star);
                Column1Width = new GridLength(3, GridUnitType.Star);
                Column2Width = new GridLength(6, GridUnitType.Star);
            }
            
            WorkPanelVisible = true;
            InstrumentationPanelVisible = true;
            FilesPanelVisible = true;
            
            FilesPanelSwitchViewButtonVisible = false;
            InstrumentationPanelSwitchViewButtonVisible = false;
            WorkPanelSwitchViewButtonVisible = false;
            
            WorkPanelColumnSpan = 1;
            InstrumentationPanelColumn = 1;
            FilesPanelColumn = 2;
            FilesPanelColumnSpan = 1;
        }
        else if (width > 768)
        {
            Column0Width = new GridLength(4, GridUnitType.Star);
            Column1Width = new GridLength(2, GridUnitType.Star);
            Column2Width = new GridLength(6, GridUnitType.Star);
            
            // In this layout only one of work or instrumentation is shown. The chevron points left
            // when the instrumentation panel is showing.
            if (displayInstrumentationPanel)
            {
                WorkPanelVisible = false;
                InstrumentationPanelVisible = true;
                TogglePanelButtonIcon = "mdi-chevron-left";
            }
            else
            {
                WorkPanelVisible = true;
                InstrumentationPanelVisible = false;
                TogglePanelButtonIcon = "mdi-chevron-right";
            }
            
            FilesPanelVisible = true;
            
            FilesPanelSwitchViewButtonVisible = false;
            InstrumentationPanelSwitchViewButtonVisible = true;
            WorkPanelSwitchViewButtonVisible = true;
            
            WorkPanelColumnSpan = 1;
            InstrumentationPanelColumn = 0;
            FilesPanelColumn = 1;
            FilesPanelColumnSpan = 2;
        }
        else
        {
            Column0Width = new GridLength(3, GridUnitType.Star);
            Column1Width = new GridLength(3, GridUnitType.Star);
            Column2Width = new GridLength(6, GridUnitType.Star);
            
            // At this width the files panel and the work and instrumentation pair are shown one at
            // a time, and the chevron points left while the pair is showing.
            if (displayInstrumentationAndWorkPanel)
            {
                WorkPanelVisible = true;
                InstrumentationPanelVisible = true;
                FilesPanelVisible = false;
                TogglePanelButtonIcon = "mdi-chevron-left";
            }
            else
            {
                WorkPanelVisible = false;
                InstrumentationPanelVisible = false;
                FilesPanelVisible = true;
                TogglePanelButtonIcon = "mdi-chevron-right";
            }
            
            FilesPanelSwitchViewButtonVisible = true;
            InstrumentationPanelSwitchViewButtonVisible = false;
            WorkPanelSwitchViewButtonVisible = true;
            
            WorkPanelColumnSpan = 2;
            InstrumentationPanelColumn = 2;
            FilesPanelColumn = 0;
            FilesPanelColumnSpan = 3;
        }
    }
    
    public ReactiveCommand<string, Unit> UpdateSectionsCommand { get; set; }

    /// <summary>
    /// A null string is stored as "". The text is then parsed into Sections, and the players are
    /// rebuilt from the result.
    /// </summary>
    private async Task UpdateSections(string instrumentation)
    {
        Instrumentation = instrumentation ?? "";
        await UpdateSections();
    }
    
    /// <summary>
    /// The order matters: BuildPlayers reads Sections, so the sections must be parsed from
    /// Instrumentation first.
    /// </summary>
    private async Task UpdateSections()
    {
        await _instrumentationParsingService.BuildSectionsList(Instrumentation, Sections);
        await BuildPlayers();
    }

    public ReactiveCommand<SectionModel, Unit> UpdateInstrumentationStringCommand { get; set; }

    /// <summary>
    /// Copies doublings and player count onto every section with the same Id, even when the
    /// argument is already that instance. The instrumentation string is then regenerated from all
    /// sections.
    /// </summary>
    private async Task UpdateInstrumentationString(SectionModel sectionModel)
    {
        Sections.Where(s => s.Id == sectionModel.Id).ToList().ForEach(s =>
        {
            s.InstrumentDoublings = sectionModel.InstrumentDoublings;
            s.NumberOfPlayersInSection = sectionModel.NumberOfPlayersInSection;
        });
        await UpdateInstrumentationString();
    }

    /// <summary>
    /// This is the reverse of UpdateSections: the string is derived from the sections. It then
    /// rebuilds the players the same way.
    /// </summary>
    private async Task UpdateInstrumentationString()
    {
        Instrumentation = _instrumentationParsingService.BuildInstrumentationString(Sections);
        await BuildPlayers();
    }
    
    /// <summary>
    /// Uses FilteredPlayers rather than Players, so the new names follow the current filter and
    /// sort order. Assigning a fresh collection raises the NewFiles notification that the rename
    /// check depends on.
    /// </summary>
    private async Task BuildNewFileNamesAsync()
    {
        var work = _workViewModel.GetWork();
        NewFiles = (await _fileService.GetNewFiles(FilteredPlayers, work)).ToObservableCollection();
    }

    /// <summary>
    /// Expands every section into players, with the orchestra number counting on from the start
    /// number across all sections. Settings are reread on each rebuild. Notifications are suspended
    /// until the method returns, so the clear and all adds reach the filter pipeline as one batch.
    /// Example: a violin section with 2 players, doublings "0.vn2" and NoFirstPlayer splits into
    /// "0" and "vn2". Slot 0 is skipped but still advances the within-section number. Slot 1 then
    /// becomes a single player numbered 2 in the section with part "vn2", and it takes the next
    /// orchestra number.
    /// </summary>
    private async Task BuildPlayers()
    {
        var doublingText = await _settingsService.ReadSettingAsync<string>("FileSettings.DoublingText");
        var instrumentAndNumberSeparator = await _settingsService.ReadSettingAsync<string>("FileSettings.InstrumentAndNumberSeparator");
        var useRomanPartNumbers = await _settingsService.ReadSettingAsync<bool>("FileSettings.UseRomanPartNumbers");
        var overdubAbbreviation = await _settingsService.ReadSettingAsync<string>("FileSettings.OverdubAbbreviation");

        using var _ = Players.SuspendNotifications();
        
        Players.Clear();
        var orchestraNumber = PlayerWithinOrchestraNumberStartNumber;
        var instrumentAbbreviations = _instrumentsService.GetAbbreviations();
        foreach (var section in Sections)
        {
            var partInstruments = BuildPartInstrumentsArray(section.InstrumentDoublings);
            var playerWithinSectionNumber = 0;
            for (var i = 0; i < section.NumberOfPlayersInSection; i++)
            {
                playerWithinSectionNumber++;
                // A skipped first player consumes a within-section number but not an orchestra
                // number.
                if (section.NoFirstPlayer && i == 0)
                    continue;

                var player = new PlayerModel(section, orchestraNumber, playerWithinSectionNumber);
                if (i < partInstruments.Length)
                {
                    // An overdub part reuses the previous player's within-section index and gets a
                    // letter suffix from its overdub number: 1 gives "a", 2 gives "b". It still
                    // takes a new orchestra number. The overdub marker is then stripped from the
                    // part text before the abbreviations are set.
                    if (TryGetOverdub(partInstruments[i], overdubAbbreviation, out var overdubNumber))
                    {
                        player.IsOverdub = true;
                        player.OverdubNumber = overdubNumber;
                        player.NumberingSuffix = ((char)('a' + overdubNumber - 1)).ToString();

                        playerWithinSectionNumber--;
                        player.PlayerWithinSectionIndex = playerWithinSectionNumber;

                        var overdubPattern = $@"{overdubAbbreviation}\s*(\d?)$";
                        partInstruments[i] = Regex.Replace(partInstruments[i], overdubPattern, "");
                    }

                    player.SetPartAbbreviationsAndInstruments(
                        partInstruments[i],
                        instrumentAbbreviations,
                        doublingText,
                        instrumentAndNumberSeparator,
                        useRomanPartNumbers,
                        overdubAbbreviation, 
                        _translationSource.CurrentCulture);
                }
                else if(string.IsNullOrWhiteSpace(section.InstrumentDoublings))
                {
                    player.SetPartAbbreviationsAndInstruments(
                        "",
                        instrumentAbbreviations,
                        doublingText,
                        instrumentAndNumberSeparator,
                        useRomanPartNumbers,
                        overdubAbbreviation,
                        _translationSource.CurrentCulture);
                }
                else if (section.InstrumentDoublings == "vn2")
                {
                    player.SetPartAbbreviationsAndInstruments(
                        "",
                        instrumentAbbreviations,
                        doublingText,
                        instrumentAndNumberSeparator,
                        useRomanPartNumbers,
                        overdubAbbreviation,
                        _translationSource.CurrentCulture);
                }
                
                Players.Add(player);
                orchestraNumber++;
            }
        }
    }

    /// <summary>
    /// Matches the overdub abbreviation at the end of the part text, optionally followed by spaces
    /// and at most one digit. If the abbreviation were "od", "fl od2" gives 2 and "fl od" gives 1
    /// (the empty digit fails to parse and falls back to 1). "fl od12" does not match, because only
    /// one digit may precede the end.
    /// </summary>
    private static bool TryGetOverdub(string input, string overdubAbbreviation, out int overdubNumber)
    {
        overdubNumber = 1;
        var pattern = $@"{overdubAbbreviation}\s*(\d?)$";
        var match = Regex.Match(input, pattern);
    
        if (match.Success)
        {
            if (int.TryParse(match.Groups[1].Value, out overdubNumber))
            {
                return true;
            }
            overdubNumber = 1;
            return true;
        }
    
        return false;
    }
    
    /// <summary>
    /// Blank doublings yield a single empty part, so slot 0 still goes through the part branch of
    /// BuildPlayers with "".
    /// </summary>
    private string[] BuildPartInstrumentsArray(string instrumentDoublings)
    {
        return string.IsNullOrWhiteSpace(instrumentDoublings) ? new[] { "" } : instrumentDoublings.Split(TertiarySeparator);
    }
    
    public ICommand InsertQuickInstrumentationCommand { get; }

    /// <summary>
    /// All sections are zeroed first, so counts from the previous instrumentation do not carry
    /// over. The five single-string presets set section values directly. Every other preset is
    /// parsed from its instrumentation text.
    /// </summary>
    private async Task InsertQuickInstrumentation(QuickInstrumentationViewModel input)
    {
        ResetSections();

        if (IsSingleStringsQuickInstrumentation(input))
        {
            await InsertQuickSingleStrings(input);        
        }
        else
        {
            Instrumentation = input.Instrumentation;
            await UpdateSections(Instrumentation);
        }
    }

    private bool IsSingleStringsQuickInstrumentation(QuickInstrumentationViewModel quickInstrumentation)
    {
        return (quickInstrumentation.Id == InstrumentationSettings.DefaultViolin1InstrumentationId ||
                quickInstrumentation.Id == InstrumentationSettings.DefaultViolin2InstrumentationId ||
                quickInstrumentation.Id == InstrumentationSettings.DefaultViolaInstrumentationId ||
                quickInstrumentation.Id == InstrumentationSettings.DefaultCelloInstrumentationId ||
                quickInstrumentation.Id == InstrumentationSettings.DefaultBassInstrumentationId);
    }

    /// <summary>
    /// Each preset fills only its own section and skips silently if that section is missing. Viola,
    /// cello and bass set a count of one and keep the empty doublings left by ResetSections. Second
    /// violin uses two slots with the first skipped, which yields one player numbered 2 in the
    /// section, as traced in BuildPlayers.
    /// </summary>
    private async Task InsertQuickSingleStrings(QuickInstrumentationViewModel input)
    {
        if (input.Id == InstrumentationSettings.DefaultViolin1InstrumentationId)
        {
            var section = Sections.FirstOrDefault(s => s.Id == rallezo.Services.Settings.Sections.ViolinSectionId);
            if (section != null)
            {
                section.NumberOfPlayersInSection = 1;
                section.InstrumentDoublings = "vn1";
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultViolin2InstrumentationId)
        {
            var section = Sections.FirstOrDefault(s => s.Id == rallezo.Services.Settings.Sections.ViolinSectionId);
            if (section != null)
            {
                section.NumberOfPlayersInSection = 2;
                section.InstrumentDoublings = "0.vn2";
                section.NoFirstPlayer = true;
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultViolaInstrumentationId)
        {
            var section = Sections.FirstOrDefault(s => s.Id == rallezo.Services.Settings.Sections.ViolaSectionId);
            if (section != null)
            {
                section.NumberOfPlayersInSection = 1;
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultCelloInstrumentationId)
        {
            var section = Sections.FirstOrDefault(s => s.Id == rallezo.Services.Settings.Sections.CelloSectionId);
            if (section != null)
            {
                section.NumberOfPlayersInSection = 1;
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultBassInstrumentationId)
        {
            var section = Sections.FirstOrDefault(s => s.Id == rallezo.Services.Settings.Sections.BassSectionId);
            if (section != null)
            {
                section.NumberOfPlayersInSection = 1;
            }
        }

        await UpdateInstrumentationString();
    }

    public ReactiveCommand<Unit, Unit> ClearInstrumentationCommand { get; }

    /// <summary>
    /// Sections are reset in place and not re-parsed from the empty string, then the players are
    /// rebuilt.
    /// </summary>
    private async Task ClearInstrumentation()
    {
        ResetSections();
        Instrumentation = "";
        await BuildPlayers();
    }
    
    public ReactiveCommand<Unit, Unit> ClearWorkCommand { get; }

    /// <summary>
    /// Clears the eight text fields of the work but leaves the arranger, orchestrator and bowings
    /// flags as they are. Each change also fires the work's Changed stream, which schedules a
    /// throttled file-name rebuild.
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
    /// Order: files first, then the work, then the instrumentation. The last two each rebuild the
    /// players.
    /// </summary>
    private async Task ClearAll()
    {
        ClearFiles();
        await ClearWork();
        await ClearInstrumentation();
    }

    /// <summary>
    /// Iterates over a snapshot of the list. Every section keeps its place but ends with no
    /// players, no doublings and NoFirstPlayer off.
    /// </summary>
    private void ResetSections()
    {
        Sections
            .ToList()
            .ForEach(s =>
            {
                s.NumberOfPlayersInSection = 0;
                s.InstrumentDoublings = "";
                s.NoFirstPlayer = false;
            });
    }

    public ICommand DeleteFileCommand { get; }
    /// <summary>
    /// Removes the model behind each selected file view model from Files. The Files pipeline then
    /// removes the matching FileViewModels.
    /// </summary>
    private void DeleteFile()
    {
        var fileModels = SelectedFileViewModels.Select(fvm => (FileModel)fvm.FileModel).ToArray();
        Files.Remove(fileModels);
    }

    public ReactiveCommand<FileModel, Unit> DuplicateFileCommand { get; }
    
    /// <summary>
    /// Failures are shown to the user and not rethrown, so the command's execution never ends in an
    /// error.
    /// </summary>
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
    
    /// <summary>
    /// Renames all files against NewFiles. First, if any file no longer exists, the user is told
    /// and nothing is renamed. On macOS, files needing Unix permission changes are fixed after the
    /// user confirms; declining stops the rename. The loop then renames from index onward. A
    /// FileNamingIOException asks the user what to do: Retry restarts at the failing file, Skip
    /// restarts at the next file, and Cancel undoes the renames up to the failing file. Any other
    /// exception ends the loop and is reported. A full run, or a skip past the last file, clears
    /// the tab through ClearAllCommand.
    /// </summary>
    private async Task RenameFilesAsync(IProgress<ProgressReportModel> progress)
    {
        var errors = new List<Exception>();
        var report = InitialiseReport();
        progress.Report(report);
        
        var nonExistantFiles = _fileService.CanRename(Files);
        if (nonExistantFiles.Count > 0)
        {
            await Notifier.NotifyNonExistantFiles(_translationSource, nonExistantFiles);
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            if (Files.Any(f => MacFileWriteHelper.NeedsUnixPermissionFixForEditing(f.FullFileName)))
            {
                var result = await Notifier.NotifyConfirm(_translationSource, _translationSource["FixMacOsFilePermissionsMessage"],
                    _translationSource["FixMacOsFilePermissionsTitle"]);
                if (result != ContentDialogResult.Primary)
                    return;

                foreach (var file in Files)
                    MacFileWriteHelper.TryFixUnixBitsForEditing(file.FullFileName);
            }
        }

        // A snapshot of InjectedFiles taken before renaming. On cancel it restores the collection,
        // because the service receives InjectedFiles and the list is re-sorted after a complete
        // run.
        var newInjectedFiles = new ObservableCollection<FileModel>(InjectedFiles);
        var completeRenaming = false;
        var clear = false;
        int index = 0;
        while (!completeRenaming)
        {
            try
            {
                await _fileService.RenameFilesAsync(Files, NewFiles, InjectedFiles, _workViewModel.GetWork(), progress, index);
                InjectedFiles.SortAlphaNumeric(x => x.FileNameExtension);
                completeRenaming = true;
                clear = true;
            }
            catch (FileNamingIOException e)
            {
                var fileIndex = e.FileIndex;
                var title = _translationSource["ErrorFileOpen"];
                var content = $"{Files[fileIndex].FullFileName}\r\n" +
                              $"{_translationSource["FileOpenMessage"]}\r\n\r\n" +
                              $"    • {_translationSource["Retry"]} - {_translationSource["RetryFileRename"]}\r\n" +
                              $"        {_translationSource["ManuallyClose"]}\r\n" +
                              $"    • {_translationSource["Skip"]} - {_translationSource["IgnoreThisFile"]}\r\n" +
                              $"    • {_translationSource["Cancel"]} - {_translationSource["UndoRenamingProcessed"]}";

                var duplicateFileDialogParams = new ContentDialogParamsModel<string>(
                    translationSource: _translationSource,
                    title: title,
                    message: content,
                    hasPrimaryText: true,
                    hasSecondaryText: true,
                    defaultPrimaryButton: ContentDialogButton.Primary,
                    primaryText: _translationSource["Retry"],
                    secondaryText: _translationSource["Skip"],
                    closeText: _translationSource["Cancel"]);

                var response = await Interactions.Interactions.ShowContentDialog.Handle(duplicateFileDialogParams);
                // The close button labelled Cancel returns None. That case restores the injected
                // files, undoes the renaming from fileIndex, and ends without clearing the tab.
                // Example with 5 files and a lock on index 2: Retry reruns from 2, Skip reruns
                // from 3, and Skip on index 4 finishes and clears.
                switch (response)
                {
                    case ContentDialogResult.None:
                        InjectedFiles.Clear();
                        foreach (var injectedFile in newInjectedFiles)
                            InjectedFiles.Add(injectedFile);
                        await _fileService.UndoFileRenamingAsync(Files, NewFiles, fileIndex, report, progress);
                        completeRenaming = true;
                        break;
                    case ContentDialogResult.Primary:
                        index = fileIndex;
                        break;
                    case ContentDialogResult.Secondary:
                        index = fileIndex + 1;
                        if (index >= Files.Count)
                        {
                            completeRenaming = true;
                            clear = true;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                errors.Add(e);
                completeRenaming = true;
            }
        }

        // Collected errors take precedence; clearing happens only when there were none and the run
        // finished or skipped past the end.
        if (errors.Count > 0)
        {
            await Notifier.NotifyGenericErrors(_translationSource, errors);
        }
        else if (clear)
        {
            // ClearAll runs through its command and is not awaited, so this method can return
            // before the tab is cleared.
            if (await ClearAllCommand.CanExecute.FirstAsync())
            {
                ClearAllCommand.Execute().Subscribe();
            }
        }
    }

    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    /// <summary>
    /// The first report sets the maximum to the number of files and the increment to zero, before
    /// any file is renamed.
    /// </summary>
    private ProgressReportModel InitialiseReport()
    {
        return new ProgressReportModel
        {
            CurrentStage = _translationSource["Initialising"],
            ProgressMax = Files.Count,
            ProgressIncrement = 0
        };
    }
    
    /// <summary>
    /// The bar takes whatever percentage the report model computes, so reports from the renaming
    /// service and the initial report in the constructor update the bar the same way.
    /// </summary>
    private void OnProgressChanged(object? sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }
    
    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }
}
