/*
 * Runs a debounced library-database search from a composer and title pair, then turns a chosen
 * result into a found work. Initialise reads the settings to build the list of enabled databases
 * and to pick the default one. Later edits to SearchComposer or SearchTitle feed DoSearch, which
 * fills SearchResults through the service that the factory returns for the selected database.
 * ApplySearchResultCommand then fetches the full work from the database the results came from,
 * while CancelSearchResultCommand discards the results; both clear the results and close the
 * flyout. A counter shared by these steps lets only the newest search write results, messages and
 * the busy flag.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using ReactiveUI;
using rallezo.Lang;
using rallezo.Services.Integrations;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Settings;
using rallezo.ViewModels.Settings.Integrations;

namespace rallezo.ViewModels.FileNaming;

public class DatabaseSearchViewModel : ViewModelBase
{
    private readonly LibraryDatabaseServiceFactory _libraryDatabaseServiceFactory;
    private readonly ISettingsService _settingsService;
    private readonly TranslationSource _translationSource;
    
    private ObservableCollection<LibraryDatabaseSelectionViewModel> _searchChoices = new();
    private LibraryDatabaseSelectionViewModel? _selectedSearchChoice;
    public IObservable<bool> HasMultipleSearchChoicesObservable { get; set; }
    public IObservable<bool> HasSingleSearchChoiceObservable { get; set; }
    
    private SearchLayout _searchLayout;
    private bool _enabled;
    /// <summary>
    /// Incremented by each search that starts; a search whose captured value no longer matches has
    /// been superseded and discards its outcome.
    /// </summary>
    private int _searchId;
    /// <summary>
    /// Database the current results came from, kept apart from SelectedSearchChoice so a result is
    /// fetched from its own source even if the user switches database after searching.
    /// </summary>
    private LibraryDatabaseType _resultsDatabaseType;

    public DatabaseSearchViewModel(LibraryDatabaseServiceFactory libraryDatabaseServiceFactory, ISettingsService settingsService,
        TranslationSource translationSource)
    {
        _libraryDatabaseServiceFactory = libraryDatabaseServiceFactory;
        _settingsService = settingsService;
        _translationSource = translationSource;
        
        // Searches only when both fields are non-blank, and only with the last pair after 400 ms
        // without further edits, so quickly typing a composer and then a title gives one search;
        // ObserveOn moves DoSearch onto the UI thread because it changes bound properties.
        this.WhenAnyValue(x => x.SearchComposer, y => y.SearchTitle)
            .Where(x => (!String.IsNullOrWhiteSpace(x.Item1) & !String.IsNullOrWhiteSpace(x.Item2)))
            .Throttle(TimeSpan.FromMilliseconds(400)).ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(DoSearch);
        
        // Emits true whenever the results collection is empty, following its Count as items are
        // added or cleared.
        HasNoSearchResultsObservable = this.WhenAnyValue(x => x.SearchResults.Count).Select(x => x==0);
        
        // The command can run only while a result is selected; its output is the found work, or
        // null when none could be loaded.
        ApplySearchResultCommand = ReactiveCommand.CreateFromTask<SearchResultModel,FoundWorkModel?>(ApplySearchResult, this.WhenAnyValue(x => x.SelectedSearchResult).Select(r => r!=null));
        CancelSearchResultCommand = ReactiveCommand.Create(CancelSearchResult);

        // With no enabled databases both observables give false; with one, only the single-choice
        // observable is true.
        HasMultipleSearchChoicesObservable = this.WhenAnyValue(vm => vm.SearchChoices.Count).Select(count => count > 1);
        HasSingleSearchChoiceObservable = this.WhenAnyValue(vm => vm.SearchChoices.Count).Select(count => count == 1);
    }

    /// <summary>
    /// Must run before searching, because DoSearch returns without doing anything until
    /// SelectedSearchChoice is set.
    /// </summary>
    public async Task Initialise()
    {
        SelectedSearchChoice = null;
        SearchChoices.Clear();

        var avEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv");
        var danielsEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels");
        var zinfoniaEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasZinfonia");
        var defaultSearchProvider = await _settingsService.ReadSettingAsync<LibraryDatabaseType>("ApisSettings.DefaultSearchProvider");
        SearchLayout = await _settingsService.ReadSettingAsync<SearchLayout>("ApisSettings.SearchLayout");
        
        // Enabled ends true only if at least one database setting is on; choices are added in a
        // fixed order whatever the default is.
        Enabled = false;
        if (avEnabled)
        {
            var av=new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.ArtsVision, "ArtsVision",
                "avares://rallezo/Assets/Images/ArtsVision-SiteIcon.png");
            SearchChoices.Add(av);
            Enabled = true;
        }
        if (danielsEnabled)
        {
            var dan=new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.Daniels, "Daniels'",
                "avares://rallezo/Assets/Images/OM-logo-transparent-bg.png");
            SearchChoices.Add(dan);
            Enabled = true;
        }
        if (zinfoniaEnabled)
        {
            var zin=new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.Zinfonia, "Zinfonia",
                "avares://rallezo/Assets/Images/Zinfonia-favicon.png");
            SearchChoices.Add(zin);
            Enabled = true;
        }

        // If the default provider is not among the enabled ones, the selection is left null; for
        // example, with only Daniels enabled and ArtsVision as default, no search runs until the
        // user picks a database.
        SelectedSearchChoice = SearchChoices.FirstOrDefault(sc => sc.LibraryDatabaseType == defaultSearchProvider);
    }
    
    public ObservableCollection<LibraryDatabaseSelectionViewModel> SearchChoices
    {
        get => _searchChoices;
        set => _searchChoices = value;
    }

    public LibraryDatabaseSelectionViewModel? SelectedSearchChoice
    {
        get => _selectedSearchChoice;
        set => this.RaiseAndSetIfChanged(ref _selectedSearchChoice, value);
    }

    public SearchLayout SearchLayout
    {
        get => _searchLayout;
        set => this.RaiseAndSetIfChanged(ref _searchLayout, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => this.RaiseAndSetIfChanged(ref _enabled, value);
    }
    
    private bool _flyoutOpen;

    public bool FlyoutOpen
    {
        get => _flyoutOpen;
        set => this.RaiseAndSetIfChanged(ref _flyoutOpen, value);
    }
    private ObservableCollection<SearchResultModel> _searchResults = new();
    public ObservableCollection<SearchResultModel> SearchResults
    {
        get => _searchResults;
        set => _searchResults = value;
    }

    private SearchResultModel? _selectedSearchResult;

    public SearchResultModel? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => this.RaiseAndSetIfChanged(ref _selectedSearchResult, value);
    }

    public IObservable<bool> HasNoSearchResultsObservable { get; }
    
    private string _message = "";

    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }
    
    
    private string _searchComposer = "";
    private string _searchTitle = "";

    public string SearchComposer
    {
        get => _searchComposer;
        set => this.RaiseAndSetIfChanged(ref _searchComposer, value);
    }
    public string SearchTitle
    {
        get => _searchTitle;
        set => this.RaiseAndSetIfChanged(ref _searchTitle, value);
    }
    
    private async void DoSearch((string composer, string title) input)
    {
        if (SelectedSearchChoice == null) return;
        // Example: if a first search takes id 1 and a second edit starts id 2 before the first
        // answers, the first search's results arrive with 1 != 2 and are dropped, leaving results,
        // message and busy flag to search 2.
        var searchId = ++_searchId;
        // Captured before any await so the search and _resultsDatabaseType use the database that
        // was selected when this search began.
        var databaseType = SelectedSearchChoice.LibraryDatabaseType;
        Message = _translationSource.GetString("SearchingDatabase", SelectedSearchChoice?.DatabaseName ?? "");
        IsBusy = true;
        FlyoutOpen = true;
        SearchResults.Clear();
        
        // Yields once so the method returns to its caller with the busy state and open flyout
        // already set before the database call starts.
        await Task.Delay(1);
        try
        {
            var results = await _libraryDatabaseServiceFactory(databaseType).SearchLibrary(input.composer, input.title);
            // Only the newest search may touch the results; an older one returns here and leaves
            // IsBusy to the newer search.
            if (searchId != _searchId) return;
            _resultsDatabaseType = databaseType;
            SearchResults.AddRange(results);
            if (SearchResults.Count>0)
            {
                // The first result is preselected, which also enables ApplySearchResultCommand.
                SelectedSearchResult = SearchResults.First();
                Message = "";
            }
            else
            {
                Message = _translationSource["NoResultsFound"];
            }
        }
        catch (Exception)
        {
            // Any failure is reported by probing the connection: a working connection means the
            // database call itself failed, otherwise the message points to the network. The
            // staleness check is repeated after this await.
            var connected = await InternetConnection.IsConnectedToInternet();
            if (searchId != _searchId) return;
            if (connected)
                Message = _translationSource.GetString("CouldNotConnectToDatabase", SelectedSearchChoice?.DatabaseName ?? "");
            else
                Message = _translationSource["NoInternetConnectionDetected"];
        }
        
        if (searchId == _searchId) IsBusy = false;
        
    }
    public ReactiveUI.ReactiveCommand<SearchResultModel, FoundWorkModel?> ApplySearchResultCommand { get; }
    private async Task<FoundWorkModel?> ApplySearchResult(SearchResultModel selectedSearchResult)
    {
        if (selectedSearchResult == null) return null;
        // The full work is fetched only once per result and stored on it, so applying the same
        // result again skips the call; if the fetch throws, the message is set and null is
        // returned.
        if (selectedSearchResult.FoundWorkModel == null)
        {
            try
            {
                selectedSearchResult.FoundWorkModel = await _libraryDatabaseServiceFactory(_resultsDatabaseType).GetWork(selectedSearchResult.Id);
            }
            catch (Exception)
            {
                Message = _translationSource["ErrorOccurred"];
            }
        }
        // Results are cleared and the flyout is closed whether or not the fetch succeeded.
        SearchResults.Clear();
        FlyoutOpen = false;
        return selectedSearchResult.FoundWorkModel;
    }

    public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelSearchResultCommand { get; }
    private void CancelSearchResult()
    {
        SearchResults.Clear();
        FlyoutOpen = false;
    }
}
