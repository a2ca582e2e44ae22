/*
 * Drives a catalogue search box: edits to the composer and title fields cancel any search in
 * flight, and once both fields are non-blank and have been still for 400 ms a search runs on the
 * main thread against the selected catalogue's service. Initialise must run first to build the
 * catalogue choices from settings and pick the default one; until a choice is selected, searches
 * do nothing. Each search owns a CancellationTokenSource held in a shared field, so a newer search
 * or edit can make an older one drop its results silently. Choosing a result fetches and caches
 * its full work details, then clears the results and closes the flyout.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using rallezo.Lang;
using rallezo.Services.Integrations;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Settings;
using Projektanker.Icons.Avalonia;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming;

public class DatabaseSearchViewModel : ViewModelBase
{
    private readonly LibraryDatabaseServiceFactory _libraryDatabaseServiceFactory;
    private readonly ISettingsService _settingsService;
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Source for the search currently running, or null when none is; DoSearch sets it and
    /// CancelSearch cancels, disposes and clears it.
    /// </summary>
    private CancellationTokenSource _searchCancellation;
    private ObservableCollection<LibraryDatabaseSelectionViewModel> _searchChoices = new();
    private LibraryDatabaseSelectionViewModel _selectedSearchChoice;
    private LibraryDatabaseType _resultsDatabaseType;
    private SearchLayout _searchLayout;
    private bool _enabled;
    private bool _flyoutOpen;
    private ObservableCollection<SearchResultModel> _searchResults = new();
    private SearchResultModel _selectedSearchResult;
    private string _message = "";
    private bool _isBusy;
    private string _searchComposer = "";
    private string _searchTitle = "";

    public DatabaseSearchViewModel(
        LibraryDatabaseServiceFactory libraryDatabaseServiceFactory,
        ISettingsService settingsService,
        TranslationSource translationSource)
    {
        _libraryDatabaseServiceFactory = libraryDatabaseServiceFactory;
        _settingsService = settingsService;
        _translationSource = translationSource;

        // When either search field changes, start the delay process
        var searchUpdates = this.WhenAnyValue(
            x => x.SearchComposer,
            y => y.SearchTitle
        ).Skip(1); // need to ignore initial value on construction

        // cancel any existing search
        searchUpdates
            .Subscribe(x =>
            {
                // Every edit cancels the running search; when both fields are filled a new search
                // will follow, so busy state and message are kept to avoid a flicker between
                // searches.
                CancelSearch(!string.IsNullOrWhiteSpace(x.Property1) & !string.IsNullOrWhiteSpace(x.Property2));
            });

        // search after a short delay once both fields are filled in
        searchUpdates
            .Where(x => !string.IsNullOrWhiteSpace(x.Property1) & !string.IsNullOrWhiteSpace(x.Property2))
            .Throttle(TimeSpan.FromMilliseconds(400))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(x => DoSearch((x.Property1, x.Property2)));

        // Follows Count on the collection through its change notifications, so clearing or
        // AddRange updates the empty-state binding.
        HasNoSearchResultsObservable = this.WhenAnyValue(x => x.SearchResults.Count).Select(x => x == 0);

        // The command can execute only while a result is selected; the selected result is passed
        // in as the parameter.
        ApplySearchResultCommand = ReactiveCommand.CreateFromTask<SearchResultModel, FoundWorkModel?>(ApplySearchResult,
            this.WhenAnyValue(x => x.SelectedSearchResult).Select(r => r != null));

        CancelSearchResultCommand = ReactiveCommand.Create(CancelSearchResult);

        HasMultipleSearchChoicesObservable = this.WhenAnyValue(vm => vm.SearchChoices.Count).Select(count => count > 1);
        HasSingleSearchChoiceObservable = this.WhenAnyValue(vm => vm.SearchChoices.Count).Select(count => count == 1);
    }

    /// <summary>
    /// Rebuilds the choices from scratch, so calling it again after settings change leaves no stale
    /// entries or selection.
    /// </summary>
    public async Task Initialise()
    {
        SelectedSearchChoice = null;
        SearchChoices.Clear();

        var avEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv");
        var danielsEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels");
        var zinfoniaEnabled = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasZinfonia");

        var defaultSearchProvider =
            await _settingsService.ReadSettingAsync<LibraryDatabaseType>("ApisSettings.DefaultSearchProvider");
        SearchLayout = await _settingsService.ReadSettingAsync<SearchLayout>("ApisSettings.SearchLayout");
        // Enabled stays false unless at least one catalogue is switched on in settings.
        Enabled = false;
        
        if (avEnabled)
        {
            var sc = new LibraryDatabaseSelectionViewModel(
                LibraryDatabaseType.ArtsVision,
                "ArtsVision",
                "avares://rallezo/Assets/Images/ArtsVision-SiteIcon.png");
            SearchChoices.Add(sc);
            Enabled = true;
        }

        if (danielsEnabled)
        {
            var sc = new LibraryDatabaseSelectionViewModel(
                LibraryDatabaseType.Daniels,
                "Daniels'",
                "avares://rallezo/Assets/Images/OM-logo-transparent-bg.png");
            SearchChoices.Add(sc);
            Enabled = true;
        }

        if (zinfoniaEnabled)
        {
            var sc = new LibraryDatabaseSelectionViewModel(
                LibraryDatabaseType.Zinfonia,
                "Zinfonia",
                "avares://rallezo/Assets/Images/Zinfonia-favicon.png");
            SearchChoices.Add(sc);
            Enabled = true;
        }

        // If the saved default is not among the enabled catalogues, the selection is null and
        // DoSearch will not search.
        SelectedSearchChoice = SearchChoices.FirstOrDefault(sc => sc.LibraryDatabaseType == defaultSearchProvider);
    }

    public IObservable<bool> HasMultipleSearchChoicesObservable { get; set; }

    public IObservable<bool> HasSingleSearchChoiceObservable { get; set; }

    public ObservableCollection<LibraryDatabaseSelectionViewModel> SearchChoices
    {
        get => _searchChoices;
        set => _searchChoices = value;
    }

    public LibraryDatabaseSelectionViewModel SelectedSearchChoice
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

    public bool FlyoutOpen
    {
        get => _flyoutOpen;
        set => this.RaiseAndSetIfChanged(ref _flyoutOpen, value);
    }

    public ObservableCollection<SearchResultModel> SearchResults
    {
        get => _searchResults;
        set => _searchResults = value;
    }

    public SearchResultModel SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => this.RaiseAndSetIfChanged(ref _selectedSearchResult, value);
    }

    public IObservable<bool> HasNoSearchResultsObservable { get; }

    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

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

    /// <summary>
    /// Does nothing when no search is running. With searchFollows false it also clears the busy
    /// flag and message.
    /// </summary>
    private void CancelSearch(bool searchFollows = false)
    {
        if (_searchCancellation == null)
        {
            return;
        }

        // Cancelling first lets the running DoSearch see the request on its own captured token
        // before the source is disposed and dropped.
        _searchCancellation.Cancel();
        _searchCancellation.Dispose();
        _searchCancellation = null;

        if (!searchFollows)
        {
            IsBusy = false;
            Message = "";
        }
    }

    /// <summary>
    /// The tuple comes from WhenAnyValue as (SearchComposer, SearchTitle), for example ("Brahms",
    /// "Symphony 4").
    /// </summary>
    private async void DoSearch((string composerName, string workTitle) input)
    {
        if (SelectedSearchChoice == null)
        {
            return;
        }

        // cancel any existing search
        CancelSearch();

        // set up the new cancellation token
        var cancellation = new CancellationTokenSource();
        // The token is taken from a local copy, so later checks still refer to this search after a
        // newer one replaces the field.
        _searchCancellation = cancellation;
        var cancellationToken = cancellation.Token;

        // search
        Message = _translationSource.GetStringWithLiteralArguments("SearchingDatabase",
            SelectedSearchChoice?.DatabaseName ?? "");
        IsBusy = true;
        FlyoutOpen = true;
        // Old results are cleared before the awaits, so the flyout shows only the message while
        // this search runs.
        SearchResults.Clear();

        // Allow the UI to update
        await Task.Delay(1);

        try
        {
            // The service is created for the catalogue selected at this moment. When no
            // SearchContext callback is set, the default context is used.
            var databaseType = SelectedSearchChoice.LibraryDatabaseType;
            var results = await _libraryDatabaseServiceFactory(databaseType)
                .SearchLibrary(input.composerName, input.workTitle, SearchContext?.Invoke() ?? LibrarySearchContext.Default,
                    cancellationToken);

            // ignore if cancelled
            if (cancellationToken.IsCancellationRequested)
            {
                // A newer edit or search cancelled this one. The fields now belong to the newer
                // search, so nothing here is touched.
                return;
            }

            _resultsDatabaseType = databaseType;
            SearchResults.AddRange(results);

            if (SearchResults.Count > 0)
            {
                // The first result is selected so the apply command can run right away.
                SelectedSearchResult = SearchResults.First();
                // clear message
                Message = "";
            }
            else
            {
                Message = _translationSource["NoResultsFound"];
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // cancelled - just silently finish.
            return;
        }
        catch (Exception e)
        {
            // check to see if internet is available
            var connected = await InternetConnection.IsConnectedToInternet();

            // ignore if cancelled
            if (cancellationToken.IsCancellationRequested)
            {
                // A newer search may have started during the connectivity check, so its message
                // must not be overwritten.
                return;
            }

            // Being online points to the catalogue as the failure; being offline gets its own
            // message.
            if (connected)
            {
                Message =
                    _translationSource.GetStringWithLiteralArguments("CouldNotConnectToDatabase",
                        SelectedSearchChoice?.DatabaseName ?? "");
            }
            else
            {
                Message = _translationSource["NoInternetConnectionDetected"];
            }
        }

        // we are done here..
        if (_searchCancellation == cancellation)
        {
            // The field is cleared only if no newer search has replaced it; either way this
            // search's own source is disposed.
            _searchCancellation = null;
        }

        cancellation.Dispose();
        // Only reached by a search that was not cancelled, so a newer search's busy state is never
        // reset here.
        IsBusy = false;
    }

    /// <summary>
    /// Optional callback that builds the search context on each search or fetch, so it reflects
    /// current state.
    /// </summary>
    public Func<LibrarySearchContext>? SearchContext { get; set; }

    public ReactiveCommand<SearchResultModel, FoundWorkModel?> ApplySearchResultCommand { get; }

    /// <summary>
    /// Returns null with no selection. A failed fetch leaves FoundWorkModel null, so null is
    /// returned after the error message is set.
    /// </summary>
    private async Task<FoundWorkModel?> ApplySearchResult(SearchResultModel? selectedSearchResult)
    {
        if (selectedSearchResult == null)
        {
            return null;
        }

        // Details are fetched once and cached on the result, so applying the same result again
        // makes no second request.
        if (selectedSearchResult.FoundWorkModel == null)
        {
            try
            {
                // Uses the catalogue that produced the results, even if another has been chosen
                // since.
                selectedSearchResult.FoundWorkModel = await _libraryDatabaseServiceFactory(
                        _resultsDatabaseType)
                    .GetWork(selectedSearchResult.Id, SearchContext?.Invoke() ?? LibrarySearchContext.Default);
            }
            catch (Exception)
            {
                Message = _translationSource["ErrorOccurred"];
            }
        }

        // The results are cleared and the flyout closed whether or not the fetch succeeded.
        SearchResults.Clear();
        FlyoutOpen = false;
        return selectedSearchResult.FoundWorkModel;
    }

    public ReactiveCommand<Unit, Unit> CancelSearchResultCommand { get; }

    /// <summary>
    /// Only the results and flyout are reset; the message, busy flag and search fields are left as
    /// they are.
    /// </summary>
    private void CancelSearchResult()
    {
        SearchResults.Clear();
        FlyoutOpen = false;
    }
}
