/*
 * Turns a typed or preset instrumentation into a list of players and works out the file names
 * those players would get. Any new name that no loaded file matches is marked as tacet, and the
 * PDF service is asked to generate sheets for them. Reactive pipelines drive the flow: a change in
 * the loaded file count, a culture change or a section edit rebuilds Players. Each Players change
 * set passes the family filter into FilteredPlayers and starts a file-name rebuild into NewFiles,
 * which filters into TacetFiles. Two semaphores keep player rebuilds and name rebuilds from
 * overlapping, because both clear and refill shared collections from background tasks.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI;
using Unit = System.Reactive.Unit;

namespace rallezo.ViewModels.Tacet;

/// <summary>
/// Commands edit Sections or Instrumentation and then call BuildPlayers, which starts the rebuild
/// chain described at the top.
/// </summary>
public class TacetViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    #region Fields

    private readonly IFileService _fileService;
    private readonly IInstrumentationParsingService _instrumentationParsingService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly ISettingsService _settingsService;
    private readonly ISectionsService _sectionsService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IPdfDocumentService _pdfDocumentService;
    private readonly IFileNameComponentService _fileNameComponentService;
    /// <summary>
    /// Its PropertyChanged is handled by OnWorkChanged, so any edit of the work details rebuilds
    /// the proposed file names.
    /// </summary>
    private WorkViewModel _workViewModel;
    private DynamicData.Binding.ObservableCollectionExtended<PlayerModel> _players;
    private ReadOnlyObservableCollection<SectionViewModel> _sectionViewModels;
    private ObservableCollection<SectionModel> _sections;
    private ReadOnlyObservableCollection<PlayerModel> _filteredPlayers;
    private ReadOnlyObservableCollection<FileNameAndMetadataModel> _tacetFiles;
    private bool _isPlayerWithinOrchestraNumberInUse;
    private double _progressBarValue;
    /// <summary>
    /// Allows one BuildPlayers at a time, because triggers from the setter, the file-count and
    /// culture pipelines and the commands can arrive together, and each run clears and refills
    /// Players.
    /// </summary>
    private readonly SemaphoreSlim _buildPlayersSemaphore = new(1, 1);
    /// <summary>
    /// Allows one BuildNewFileNamesAsync at a time, so two runs cannot interleave their Clear and
    /// AddRange on NewFiles.
    /// </summary>
    private readonly SemaphoreSlim _buildNewFileNamesSemaphore = new(1, 1);

    #endregion

    #region Properties

    public WorkViewModel WorkViewModel => _workViewModel;

    public ViewModelActivator Activator { get; } = new();

    private string _instrumentation = "";
    public string Instrumentation
    {
        get { return _instrumentation; }
        set { this.RaiseAndSetIfChanged(ref _instrumentation, value); }
    }

    public DynamicData.Binding.ObservableCollectionExtended<PlayerModel> Players
    {
        get { return _players; }
        set { this.RaiseAndSetIfChanged(ref _players, value); }
    }

    public ReadOnlyObservableCollection<SectionViewModel> SectionViewModels => _sectionViewModels;

    public ObservableCollection<SectionModel> Sections
    {
        get { return _sections; }
        set { this.RaiseAndSetIfChanged(ref _sections, value); }
    }

    public ReadOnlyObservableCollection<PlayerModel> FilteredPlayers
    {
        get { return _filteredPlayers; }
        set { this.RaiseAndSetIfChanged(ref _filteredPlayers, value); }
    }

    /// <summary>
    /// The filter pipeline watches both this reference and its Count, so both replacing the
    /// collection and adding or removing a filter re-run the player filter.
    /// </summary>
    private ObservableCollection<SectionFilter> _selectedFilters = new();
    public ObservableCollection<SectionFilter> SelectedFilters
    {
        get { return _selectedFilters; }
        set { this.RaiseAndSetIfChanged(ref _selectedFilters, value); }
    }

    private ObservableCollection<FileNameAndMetadataModel> _newFiles = new();
    public ObservableCollection<FileNameAndMetadataModel> NewFiles => _newFiles;

    public ReadOnlyObservableCollection<FileNameAndMetadataModel> TacetFiles => _tacetFiles;

    public IObservable<bool> HasTacetFiles { get; }

    /// <summary>
    /// Defaults to 1 until InitialiseAsync reads the saved setting; it writes the backing field
    /// directly, so loading the setting does not start a rebuild.
    /// </summary>
    private int _playerWithinOrchestraNumberStartNumber = 1;
    public int PlayerWithinOrchestraNumberStartNumber
    {
        get { return _playerWithinOrchestraNumberStartNumber; }
        set
        {
            this.RaiseAndSetIfChanged(ref _playerWithinOrchestraNumberStartNumber, value);
            // The rebuild runs on the thread pool without being awaited, so the setter returns at
            // once; the semaphore orders it against other rebuilds.
            Task.Run(BuildPlayers);
        }
    }

    public bool IsPlayerWithinOrchestraNumberInUse
    {
        get { return _isPlayerWithinOrchestraNumberInUse; }
        set { this.RaiseAndSetIfChanged(ref _isPlayerWithinOrchestraNumberInUse, value); }
    }

    /// <summary>
    /// InitialiseAsync clears and refills this same instance rather than assigning a new one.
    /// </summary>
    private ObservableCollection<QuickInstrumentationViewModel> _quickInstrumentations = new();
    public ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations
    {
        get => _quickInstrumentations;
        set => _quickInstrumentations = value;
    }

    #endregion

    #region Constructor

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
        IFileNameComponentService fileNameComponentService,
        WorkViewModel workViewModel,
        TranslationSource translationSource)
        : base(filesContext, logger, translationSource, "Tacet", "TacetToolTip")
    {
        _icon = "mdi-music-note-off";

        _fileService = fileService;
        _instrumentationParsingService = instrumentationParsingService;
        _instrumentsService = instrumentsService;
        _settingsService = settingsService;
        _sectionsService = sectionsService;
        _quickInstrumentationService = quickInstrumentationService;
        _pdfDocumentService = pdfDocumentService;
        _fileNameComponentService = fileNameComponentService;
        _workViewModel = workViewModel;
        // Every property change on the work view model goes to OnWorkChanged, which rebuilds the
        // file names.
        _workViewModel.PropertyChanged += OnWorkChanged;
        // Progress reports raised through this Progress instance update ProgressBarValue.
        Progress.ProgressChanged += OnProgressChanged;

        _sections = new ObservableCollection<SectionModel>();
        _players = new DynamicData.Binding.ObservableCollectionExtended<PlayerModel>();

        // Emits when SelectedFilters is replaced or its Count changes, mapping the current
        // collection to a new predicate; DynamicData's Filter re-evaluates every player when a new
        // predicate arrives.
        var filterPredicate = this.WhenAnyValue(x => x.SelectedFilters, x => x.SelectedFilters.Count)
            .Select(items => items.Item1)
            .Select(FilterPredicate);

        // Throttle waits for 100 ms without a further count change and then passes on only the
        // last count, so clearing and re-adding many files gives one rebuild instead of one per
        // file.
        this.WhenAnyValue(vm => vm.FilesContext.Files.Count)
            .Throttle(TimeSpan.FromMilliseconds(100))
            .Subscribe(async count =>
            {
                // With at least one file loaded, the work fields are copied from the first file,
                // and each assignment also fires OnWorkChanged. With no files, players are still
                // rebuilt.
                if (count > 0)
                {
                    // Use the work details from the first file as default values for the work view model
                    SetWorkViewModelFromMetadata(FilesContext.Files.First());
                }

                await BuildPlayers();
            });
        
        // Bind Sections to SectionViewModels
        _sections.ToObservableChangeSet()
            .Transform(s => new SectionViewModel(s, _translationSource))
            .Bind(out var sectionViewModels, 25)
            .Subscribe();
        // Bind with a reset threshold of 25 sends a single reset to the UI when a change set holds
        // more than 25 changes, instead of one notification per item.
        _sectionViewModels = sectionViewModels;
        
        // Use translations to trigger rebuilds for metadata
        // (Strings combobox etc. is automatically updated when re-selecting the tab
        _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(async _ =>
            {
                await BuildPlayers();
            });

        // Filtered Players
        _players.ToObservableChangeSet()
            .Filter(filterPredicate)
            .Bind(out _filteredPlayers, 25)
            .Subscribe(x =>
            {
                Task.Run(BuildNewFileNamesAsync);
            });

        // Tacet Files
        NewFiles.ToObservableChangeSet()
            .Filter(f => f.Metadata.IsTacet.GetValueOrDefault())
            .Bind(out _tacetFiles, 25)
            .Subscribe();
        HasTacetFiles = this.WhenAnyValue(vm => vm.TacetFiles.Count)
            .Select(c => c > 0);
        
        // Commands
        InsertQuickInstrumentationCommand = ReactiveCommand.CreateFromTask<QuickInstrumentationViewModel>(InsertQuickInstrumentation);
        ClearInstrumentationCommand = ReactiveCommand.CreateFromTask(ClearInstrumentation);
        ClearWorkCommand = ReactiveCommand.CreateFromTask(ClearWork);
        ClearWorkAndInstrumentationCommand = ReactiveCommand.CreateFromTask(ClearWorkAndInstrumentation);
        // Passes this view model's own Progress, so reports from generation reach
        // OnProgressChanged and the progress bar.
        GenerateTacetSheetsCommand = ReactiveCommand.CreateFromTask(_ => GenerateTacetSheetsAsync(Progress));
        UpdateSectionsCommand = ReactiveCommand.CreateFromTask<string>(UpdateSections);
        UpdateInstrumentationStringCommand = ReactiveCommand.CreateFromTask<SectionModel>(UpdateInstrumentationString);
        
        // Initialise ViewModel
        Task.Run(InitialiseAsync);
        
        // Report Progress
        var report = new ProgressReportModel() 
        { 
            ProgressMax = 100,
            ProgressIncrement = 100,
        };
        // Sends one report whose increment equals its maximum as soon as the view model is built.
        Progress.Report(report);
    }

    /// <summary>
    /// Builds a predicate that captures the filter collection and reads it each time a player is
    /// tested. An empty collection passes every player; otherwise a player passes if any filter
    /// matches. All, or a value the switch does not list, matches everyone. Example with filters
    /// {Brass, Harp}: a horn player in the brass family matches on the first filter and the loop
    /// breaks; a violin player fails both, so isMatch stays false.
    /// </summary>
    private static Func<PlayerModel, bool> FilterPredicate(ObservableCollection<SectionFilter> filters)
    {
        return player =>
        {
            if (!filters.Any())
            {
                return true;
            }

            var isMatch = false;
            foreach (var filter in filters)
            {
                isMatch = filter switch
                {
                    SectionFilter.Strings => player.Section.Family.Id == Families.StringsFamilyId,
                    SectionFilter.Woodwind => player.Section.Family.Id == Families.WoodwindFamilyId,
                    SectionFilter.Brass => player.Section.Family.Id == Families.BrassFamilyId,
                    SectionFilter.Percussion => player.Section.Family.Id == Families.PercussionFamilyId,
                    SectionFilter.Guitar => player.Section.Family.Id == Families.GuitarFamilyId,
                    SectionFilter.Harp => player.Section.Family.Id == Families.HarpFamilyId,
                    SectionFilter.Keyboard => player.Section.Family.Id == Families.KeyboardFamilyId,
                    SectionFilter.All => true,
                    _ => true
                };

                if (isMatch)
                {
                    break;
                }
            }

            return isMatch;
        };
    }

    /// <summary>
    /// Replaces the Sections contents with the service's list, prepares the parser and reloads the
    /// quick instrumentations as view models. It then loads the numbering start setting and asks
    /// whether the player-within-orchestra number appears in file names.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        var sections = _sectionsService.GetSections();
        if (Sections.Count > 0)
        {
            Sections.Clear();
        }
        Sections.AddRange(sections);

        _instrumentationParsingService.Initialise();
        var quickInstrumentations = await _quickInstrumentationService.GetQuickInstrumentationsAsync(true);
        _quickInstrumentations.Clear();
        _quickInstrumentations.AddRange(quickInstrumentations
            .Select(qi => new QuickInstrumentationViewModel(_translationSource, qi)));

        // Assigned to the field rather than the property, so the setter's BuildPlayers is not
        // triggered here.
        _playerWithinOrchestraNumberStartNumber = await _settingsService.ReadSettingAsync<int>(
            "FileSettings.PlayerWithinOrchestraNumberStartNumber");

        IsPlayerWithinOrchestraNumberInUse = await _fileNameComponentService.IsPlayerWithinOrchestraNumberInUseAsync();
    }

    #endregion

    #region Methods

    /// <summary>
    /// A file without WorkDetails blanks every work field. Each assignment can raise
    /// PropertyChanged on the work view model, which starts a name rebuild through OnWorkChanged.
    /// </summary>
    public void SetWorkViewModelFromMetadata(IFile file)
    {
        _workViewModel.ComposerFirstName = file.WorkDetails?.ComposerFirstName ?? "";
        _workViewModel.ComposerLastName = file.WorkDetails?.ComposerLastName ?? "";

        _workViewModel.ArrangerFirstName = file.WorkDetails?.ArrangerFirstName ?? "";
        _workViewModel.ArrangerLastName = file.WorkDetails?.ArrangerLastName ?? "";
        
        _workViewModel.OrchestratorFirstName = file.WorkDetails?.OrchestratorFirstName ?? "";
        _workViewModel.OrchestratorLastName = file.WorkDetails?.OrchestratorLastName ?? "";

        _workViewModel.Title = file.WorkDetails?.Title ?? "";

        _workViewModel.Edition = file.WorkDetails?.Edition ?? "";
    }

    /// <summary>
    /// An async void event handler. It skips a property named like this class's Instrumentation
    /// property; any other property name rebuilds the file names, with the semaphore ordering
    /// overlapping calls.
    /// </summary>
    public async void OnWorkChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Instrumentation))
        {
            return;
        }

        await BuildNewFileNamesAsync();
    }
    #endregion
    
    #region UpdateSections

    public ReactiveCommand<string, Unit> UpdateSectionsCommand { get; set; }

    /// <summary>
    /// A null argument is stored as an empty string before parsing.
    /// </summary>
    private async Task UpdateSections(string instrumentation)
    {
        Instrumentation = instrumentation ?? "";
        await UpdateSections();
    }
    
    /// <summary>
    /// Goes from string to sections: the parser updates Sections from Instrumentation, and the
    /// players are then rebuilt from the updated sections.
    /// </summary>
    private async Task UpdateSections()
    {
        await _instrumentationParsingService.BuildSectionsList(Instrumentation, Sections);
        await BuildPlayers();
    }

    #endregion

    #region UpdatePlayers

    /// <summary>
    /// Rebuilds Players from Sections. The orchestra counter runs across all sections from the
    /// start number, and the section counter restarts per section. With NoFirstPlayer, the first
    /// slot still advances the section counter but adds no player. Example: the Violin 2 preset
    /// sets 2 players, "0.vn2" and NoFirstPlayer. Slot 0 is skipped, and slot 1 becomes one player
    /// with section index 2, the start number as orchestra index, and part "vn2".
    /// </summary>
    private async Task BuildPlayers()
    {
        // Sections are empty until InitialiseAsync has loaded them, so there is nothing to build
        // yet.
        if (!Sections.Any())
        {
            return;
        }

        await _buildPlayersSemaphore.WaitAsync();
        // The disposable releases the semaphore when the method leaves scope, including when an
        // await inside throws.
        using var release = Disposable.Create(() => _buildPlayersSemaphore.Release());

        var doublingText = await _settingsService.ReadSettingAsync<string>("FileSettings.DoublingText");
        var instrumentAndNumberSeparator = await _settingsService.ReadSettingAsync<string>("FileSettings.InstrumentAndNumberSeparator");
        var useRomanPartNumbers = await _settingsService.ReadSettingAsync<bool>("FileSettings.UseRomanPartNumbers");
        var overdubAbbreviation = await _settingsService.ReadSettingAsync<string>("FileSettings.OverdubAbbreviation");

        // Disposing the suspension at the end of the method sends one notification for the whole
        // Clear-and-refill.
        using var _ = Players.SuspendNotifications();
        Players.Clear();

        var playerWithinOrchestraCounter = PlayerWithinOrchestraNumberStartNumber;
        var abbreviations = _instrumentsService.GetAbbreviations();
        
        foreach (var s in Sections)
        {
            var partInstruments = BuildPartInstrumentsArray(s.InstrumentDoublings);
            
            var playerWithinSectionCounter = 0;
            for (var i = 0; i < s.NumberOfPlayersInSection; i++)
            {
                playerWithinSectionCounter++;
                if (s.NoFirstPlayer && i == 0)
                {
                    continue;
                }
                
                var player = new PlayerModel(s, playerWithinOrchestraCounter, playerWithinSectionCounter);
                // Slots past the end of the split parts array get a part only when the doublings
                // are blank or exactly "vn2"; otherwise no part call is made for them.
                if (i < partInstruments.Length)
                {
                    // An overdub player takes the previous player's section index and a letter
                    // suffix from its number: 1 gives "a", 2 gives "b". It still advances the
                    // orchestra counter. Its part has the overdub marker and digit stripped before
                    // the part names are set.
                    if (TryGetOverdub(partInstruments[i], overdubAbbreviation, out var overdubNumber))
                    {
                        player.IsOverdub = true;
                        player.OverdubNumber = overdubNumber;
                        player.NumberingSuffix = ((char)('a' + overdubNumber - 1)).ToString();
                        playerWithinSectionCounter--;
                        player.PlayerWithinSectionIndex = playerWithinSectionCounter;
                        var pattern = overdubAbbreviation + "\\s*(\\d?)$";
                        partInstruments[i] = Regex.Replace(partInstruments[i], pattern, "");
                    } 
                    player.SetPartAbbreviationsAndInstruments(partInstruments[i], abbreviations, 
                        doublingText, instrumentAndNumberSeparator, 
                        useRomanPartNumbers, overdubAbbreviation, _translationSource.CurrentCulture);
                }
                else if (string.IsNullOrWhiteSpace(s.InstrumentDoublings))
                {
                    player.SetPartAbbreviationsAndInstruments("", abbreviations, 
                        doublingText, instrumentAndNumberSeparator, 
                        useRomanPartNumbers, overdubAbbreviation, _translationSource.CurrentCulture);
                }
                else if (s.InstrumentDoublings == "vn2")
                {
                    player.SetPartAbbreviationsAndInstruments("", abbreviations, 
                        doublingText, instrumentAndNumberSeparator, 
                        useRomanPartNumbers, overdubAbbreviation, _translationSource.CurrentCulture);
                }

                Players.Add(player);
                playerWithinOrchestraCounter++;
            }
        }
    }
    
    /// <summary>
    /// The pattern is the overdub abbreviation, optional whitespace and at most one digit, anchored
    /// at the end of the part. A match with a digit returns that digit; a match without one returns
    /// 1. A string that does not match returns false, and overdubNumber is left at 1.
    /// </summary>
    private static bool TryGetOverdub(string input, string overdubAbbreviation, out int overdubNumber)
    {
        overdubNumber = 1;

        var pattern = overdubAbbreviation + "\\s*(\\d?)$";
        var match = Regex.Match(input, pattern);

        if (!match.Success)
        {
            return false;
        }

        if (int.TryParse(match.Groups[1].Value, out overdubNumber))
        {
            return true;
        }

        overdubNumber = 1;
        return true;
    }
    
    /// <summary>
    /// Separates the per-player parts inside a section's doublings string, e.g. "fl.picc" gives
    /// "fl" for player 1 and "picc" for player 2.
    /// </summary>
    private static string TertiarySeparator = ".";
    
    private string[] BuildPartInstrumentsArray(string instrumentDoublings)
    {
        if (string.IsNullOrWhiteSpace(instrumentDoublings))
        {
            // Returning one empty part rather than an empty array lets the first player still go
            // through the part-setting branch in BuildPlayers.
            return [""];
        }

        return instrumentDoublings.Split(TertiarySeparator);
    }

    public ReactiveCommand<SectionModel, Unit> UpdateInstrumentationStringCommand { get; set; }

    /// <summary>
    /// Goes from sections to string: copies the edited doublings and player count onto every
    /// section with the same Id, regenerates Instrumentation from all sections, then rebuilds
    /// players.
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

    private async Task UpdateInstrumentationString()
    {
        Instrumentation = _instrumentationParsingService.BuildInstrumentationString(Sections);
        await BuildPlayers();
    }
    
    #endregion

    #region BuildNewFileNames

    /// <summary>
    /// The file service produces names for the filtered players and the current work. Loaded files
    /// are projected into the same model shape, and each new file that matches none of them is
    /// flagged as tacet with " - TACET" appended to its name. NewFiles is then replaced, and
    /// TacetFiles follows it through its filter.
    /// </summary>
    private async Task BuildNewFileNamesAsync()
    {
        await _buildNewFileNamesSemaphore.WaitAsync();
        using var release = Disposable.Create(() => _buildNewFileNamesSemaphore.Release());
        var work = _workViewModel.GetWork();
        var newFiles = await _fileService.GetNewFiles(FilteredPlayers, work);
        // A deferred query, so every IsTacet call projects the current Files again.
        var tacetModels = _filesContext.Files.Select(f => new FileNameAndMetadataModel
        {
            FileName = f.FileName,
            Metadata = new FileMetadataModel()
            {
                ComposerFirstName = f.WorkDetails?.ComposerFirstName,
                ComposerLastName = f.WorkDetails?.ComposerLastName,
                ArrangerFirstName = f.WorkDetails?.ArrangerFirstName,
                ArrangerLastName = f.WorkDetails?.ArrangerLastName,
                OrchestratorFirstName = f.WorkDetails?.OrchestratorFirstName,
                OrchestratorLastName = f.WorkDetails?.OrchestratorLastName,
                Title = f.WorkDetails?.Title,
                Edition = f.WorkDetails?.Edition,
                PartInstruments = f.PartInstruments,
                PartAbbreviations = f.PartAbbreviations,
                SectionWithinOrchestraIndex = f.SectionDetails?.SectionWithinOrchestraIndex,
                PlayerWithinOrchestraIndex = f.PlayerWithinOrchestraIndex,
                PlayerWithinSectionIndex = f.PlayerWithinSectionIndex,
                SectionId = f.SectionDetails?.Id
            }
        });

        foreach (var file in newFiles)
        { 
            if (IsTacet(file, tacetModels))
            {
                file.Metadata.IsTacet = true;
                file.FileName = file.FileName + " - TACET";
            }
        }
        
        NewFiles.Clear();
        NewFiles.AddRange(newFiles);
    }
    
    /// <summary>
    /// True when no loaded file matches, so with no files loaded every proposed file is tacet.
    /// </summary>
    private bool IsTacet(FileNameAndMetadataModel newFile, IEnumerable<FileNameAndMetadataModel> existingFiles)
    {
        return !existingFiles.Any(existing => IsMatch(existing, newFile));
    }

    
    /// <summary>
    /// An identical file name is a match on its own. Otherwise the work must match, and so must the
    /// section index within the orchestra and the player index within the section; the
    /// player-within-orchestra index is not compared. Example: a loaded file for section 3, player
    /// 2 of the same title and composer matches a new section 3, player 2 file even if the names
    /// differ.
    /// </summary>
    private bool IsMatch(FileNameAndMetadataModel existing, FileNameAndMetadataModel tacet)
    {
        if (existing.FileName == tacet.FileName)
        {
            return true;
        }
        
        if (!WorkPropertiesMatch(existing.Metadata, tacet.Metadata))
        {
            return false;
        }

        if (existing.Metadata.SectionWithinOrchestraIndex == tacet.Metadata.SectionWithinOrchestraIndex &&
            existing.Metadata.PlayerWithinSectionIndex == tacet.Metadata.PlayerWithinSectionIndex)
        {
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Only title and composer names are compared; arranger, orchestrator and edition may differ.
    /// String equality is ordinal and case-sensitive, and null equals only null.
    /// </summary>
    private bool WorkPropertiesMatch(FileMetadataModel existing, FileMetadataModel tacet)
    {
        if (existing.Title != tacet.Title)
        {
            return false;
        }

        if (existing.ComposerFirstName != tacet.ComposerFirstName)
        {
            return false;
        }

        if (existing.ComposerLastName != tacet.ComposerLastName)
        {
            return false;
        }

        return true;
    }

    #endregion
    
    #region ClearInstrumentation

    public ReactiveCommand<Unit, Unit> ClearInstrumentationCommand { get; }

    /// <summary>
    /// Sections stay in the list but drop to zero players, so BuildPlayers still runs and leaves
    /// Players empty, which in turn empties the file names.
    /// </summary>
    private async Task ClearInstrumentation()
    {
        ResetSections();
        Instrumentation = "";
        await BuildPlayers();
    }

    /// <summary>
    /// Keeps each section and its Id, zeroing only the player count, doublings and first-player
    /// flag.
    /// </summary>
    private void ResetSections()
    {
        Sections.ToList().ForEach(s =>
        {
            s.NumberOfPlayersInSection = 0;
            s.InstrumentDoublings = "";
            s.NoFirstPlayer = false;
        });
    }
    #endregion

    #region ClearWork

    public ReactiveCommand<Unit, Unit> ClearWorkCommand { get; }

    /// <summary>
    /// Each assignment can raise PropertyChanged and rebuild names through OnWorkChanged; the final
    /// BuildPlayers causes one more name rebuild through the Players pipeline.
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

    #endregion
    
    #region ClearWorkAndInstrumentation

    public ReactiveCommand<Unit, Unit> ClearWorkAndInstrumentationCommand { get; }

    private async Task ClearWorkAndInstrumentation()
    {
        // The work is cleared before the sections, so the rebuild started by ClearInstrumentation
        // runs with empty work details.
        await ClearWork();
        await ClearInstrumentation();
    }
    #endregion
    
    #region InsertQuickInstrumentation

    public System.Windows.Input.ICommand InsertQuickInstrumentationCommand { get; }

    /// <summary>
    /// All sections are zeroed first, so a preset replaces the current instrumentation rather than
    /// adding to it. Single-string presets set the sections directly and derive the string from
    /// them; all other presets set the string and parse it into sections.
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

    /// <summary>
    /// Matches the five single-string preset ids: violin 1, violin 2, viola, cello and bass.
    /// </summary>
    private bool IsSingleStringsQuickInstrumentation(QuickInstrumentationViewModel quickInstrumentation)
    {
        return quickInstrumentation.Id == InstrumentationSettings.DefaultViolin1InstrumentationId
               || quickInstrumentation.Id == InstrumentationSettings.DefaultViolin2InstrumentationId
               || quickInstrumentation.Id == InstrumentationSettings.DefaultViolaInstrumentationId
               || quickInstrumentation.Id == InstrumentationSettings.DefaultCelloInstrumentationId
               || quickInstrumentation.Id == InstrumentationSettings.DefaultBassInstrumentationId;
    }

    /// <summary>
    /// Sets only the section the preset names. Viola, cello and bass get one player and keep the
    /// blank doublings left by ResetSections. A missing section is skipped, and the instrumentation
    /// string is still rebuilt.
    /// </summary>
    private async Task InsertQuickSingleStrings(QuickInstrumentationViewModel input)
    {
        if (input.Id == InstrumentationSettings.DefaultViolin1InstrumentationId)
        {
            var violin = Sections.FirstOrDefault(s => s.Id == Services.Settings.Sections.ViolinSectionId);
            if (violin is not null)
            {
                violin.NumberOfPlayersInSection = 1;
                violin.InstrumentDoublings = "vn1";
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultViolin2InstrumentationId)
        {
            var violin = Sections.FirstOrDefault(s => s.Id == Services.Settings.Sections.ViolinSectionId);
            if (violin is not null)
            {
                violin.NumberOfPlayersInSection = 2;
                // The leading "0" fills the skipped first slot, so "vn2" lines up with the second
                // player.
                violin.InstrumentDoublings = "0.vn2";
                violin.NoFirstPlayer = true;
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultViolaInstrumentationId)
        {
            var viola = Sections.FirstOrDefault(s => s.Id == Services.Settings.Sections.ViolaSectionId);
            if (viola is not null)
            {
                viola.NumberOfPlayersInSection = 1;
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultCelloInstrumentationId)
        {
            var cello = Sections.FirstOrDefault(s => s.Id == Services.Settings.Sections.CelloSectionId);
            if (cello is not null)
            {
                cello.NumberOfPlayersInSection = 1;
            }
        }
        else if (input.Id == InstrumentationSettings.DefaultBassInstrumentationId)
        {
            var bass = Sections.FirstOrDefault(s => s.Id == Services.Settings.Sections.BassSectionId);
            if (bass is not null)
            {
                bass.NumberOfPlayersInSection = 1;
            }
        }

        await UpdateInstrumentationString();
    }

    #endregion

    #region Progress

    public Progress<ProgressReportModel> Progress
    {
        get { return _progress; }
        set { this.RaiseAndSetIfChanged(ref _progress, value); }
    }
    private Progress<ProgressReportModel> _progress = new Progress<ProgressReportModel>();

    /// <summary>
    /// The maximum is the number of loaded files and the increment starts at zero.
    /// </summary>
    private ProgressReportModel InitialiseReport()
    {
        return new ProgressReportModel()
        {
            CurrentStage = "Initialising",
            ProgressMax = _filesContext.Files.Count,
            ProgressIncrement = 0,
        };
    }
    /// <summary>
    /// Progress&lt;T&gt; raises this on the context captured when the Progress instance was
    /// created.
    /// </summary>
    private void OnProgressChanged(object sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }
    
    public double ProgressBarValue
    {
        get { return _progressBarValue; }
        set { this.RaiseAndSetIfChanged(ref _progressBarValue, value); }
    }

    #endregion
    
    #region GenerateOutputFile

    public ReactiveCommand<Unit, Unit> GenerateTacetSheetsCommand { get; }

    /// <summary>
    /// Runs generation through the base class's error handling.
    /// </summary>
    private async Task GenerateTacetSheetsAsync(IProgress<ProgressReportModel> progress)
    {
        await ExecuteFunctionWithErrorHandling(() => GenerateTacetSheetsImplAsync(progress));
    }

    private async Task GenerateTacetSheetsImplAsync(IProgress<ProgressReportModel> progress)
    {
        // Verify write access to all files prior to generating new files
        foreach (var file in FilesContext.Files)
        {
            // Every loaded file is passed to EnsureFileWriteAccess before anything is generated.
            EnsureFileWriteAccess(file);
        }

        var report = InitialiseReport();
        progress.Report(report);

        // Use first file as a source for the PDF generation (the files should be the same regardless as they are taken as inputs to the PDF)
        var existingFile = FilesContext.Files.FirstOrDefault();
        // The first loaded file supplies the output path and the page size; a file with no pages
        // gives a width and height of 0.
        var path = existingFile.FilePath;
        var width = existingFile.PageModels.FirstOrDefault()?.Width ?? 0;
        var height = existingFile.PageModels.FirstOrDefault()?.Height ?? 0;

        // The service receives all loaded files and every proposed file, including those not
        // marked tacet, together with the report and the progress sink.
        var updatedFiles = await _pdfDocumentService.GenerateTacetSheetsAsync(FilesContext.Files, NewFiles, path, width, height, report, progress);
        if (updatedFiles is not null)
        {
            // Files is bound to the UI and this method can run off the UI thread, so the
            // replacement is marshalled to Avalonia's UI dispatcher.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                FilesContext.Files.Clear();
                FilesContext.Files.AddRange(updatedFiles);
            });
        }
    }

    #endregion
}
