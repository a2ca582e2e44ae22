/*
 * Holds the fixed set of work tabs and the two footer entries, and tracks which tab is selected.
 * Each change of the selected tab feeds two separate subscriptions: the window Title follows that
 * tab's Header, and the shared history context records the tab's runtime type as its current view.
 * The history context calls back into ShowViewAsync, so undo and redo can switch back to the tab
 * where a change was made. A footer entry never becomes the selection; choosing one runs the
 * settings or accounts command instead. The cropping tab and the editor share one
 * ShownPagesDrawing instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using rallezo.Context;
using rallezo.Context.History;
using rallezo.Lang;
using rallezo.Services.Subscription;
using rallezo.ViewModels.Export;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Pages;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Splitting;
using rallezo.ViewModels.Tacet;
using ReactiveUI;

namespace rallezo.ViewModels.Navigation;

public class MainNavigationViewModel : NavigationViewModelBase
{
    private readonly SplittingViewModel _splittingViewModel;
    private readonly EditingViewModel _editingViewModel;
    private readonly CroppingViewModel _croppingViewModel;
    private readonly FileNamingViewModel _fileNamingViewModel;
    private readonly PrintingViewModel _printingViewModel;
    private readonly ISubscriptionService _subscriptionService;
    private readonly PaginationViewModel _paginationViewModel;
    private readonly TacetViewModel _tacetViewModel;
    private readonly ExportViewModel _exportViewModel;
    private TranslationSource _translationSource;
    private readonly IFilesContext _filesContext;
    private readonly SettingsFooterViewModel _settingsFooterViewModel;
    private readonly AccountFooterViewModel _accountsFooterViewModel;

    public SplittingViewModel SplittingViewModel => _splittingViewModel;
    public EditingViewModel EditingViewModel => _editingViewModel;
    public FileNamingViewModel FileNamingViewModel => _fileNamingViewModel;
    public PrintingViewModel PrintingViewModel => _printingViewModel;
    public ISubscriptionService SubscriptionService => _subscriptionService;
    public PaginationViewModel PaginationViewModel => _paginationViewModel;
    public TacetViewModel TacetViewModel => _tacetViewModel;
    public ExportViewModel ExportViewModel => _exportViewModel;

    private ObservableCollection<TabViewModelBase> _footerTabViewModels = [];
    public MainNavigationViewModel(
        ISubscriptionService subscriptionService,
        FileNamingViewModel fileNamingViewModel,
        CroppingViewModel croppingViewModel,
        PaginationViewModel paginationViewModel,
        EditingViewModel editingViewModel,
        PrintingViewModel printingViewModel,
        SplittingViewModel splittingViewModel,
        TacetViewModel tacetViewModel,
        ExportViewModel exportViewModel,
        SettingsFooterViewModel settingsFooterViewModel,
        AccountFooterViewModel accountsFooterViewModel,
        TranslationSource translationSource,
        IFilesContext filesContext)
    {
        _subscriptionService = subscriptionService;
        _settingsFooterViewModel = settingsFooterViewModel;
        _accountsFooterViewModel = accountsFooterViewModel;
        _editingViewModel = editingViewModel;
        _croppingViewModel = croppingViewModel;

        // One ShownPagesDrawing object is handed to both the cropping view model and the editor,
        // so both work against the same instance.
        ShownPagesDrawing shownPagesDrawing = new();
        croppingViewModel.ShownPagesDrawing = shownPagesDrawing;
        editingViewModel.EditorViewModel.ShownPagesDrawing = shownPagesDrawing;

        _splittingViewModel = splittingViewModel;
        _fileNamingViewModel = fileNamingViewModel;
        _printingViewModel = printingViewModel;
        _paginationViewModel = paginationViewModel;
        _tacetViewModel = tacetViewModel;
        _exportViewModel = exportViewModel;
        _translationSource = translationSource;
        _filesContext = filesContext;

        // This list sets the tab order, and ShowViewAsync looks tabs up here by exact runtime
        // type, taking the first match.
        _tabViewModels =
        [
            splittingViewModel,
            fileNamingViewModel,
            croppingViewModel,
            paginationViewModel,
            tacetViewModel,
            editingViewModel,
            printingViewModel,
            exportViewModel,
        ];

        // The backing field is set directly, so no change notification is raised here; the
        // WhenAnyValue subscriptions below still see this tab because WhenAnyValue emits the
        // current value when subscribed.
        _selectedTabViewModel = fileNamingViewModel;

        _footerTabViewModels =
        [
            _accountsFooterViewModel,
            _settingsFooterViewModel,
        ];

        // Both commands return their argument unchanged, so whatever observes their results
        // receives the key the setter passes ("File" or "UserProfile").
        OpenSettingsCommand = ReactiveCommand.Create<string, string>(OpenSettings);
        OpenAccountsCommand = ReactiveCommand.Create<string, string>(OpenAccounts);

        // Fires at once with the initial file naming tab, so Title is set before the user selects
        // anything.
        this.WhenAnyValue(static vm => vm.SelectedTabViewModel)
            .Subscribe(SetTitle);

        IHistoryContext history = _filesContext.HistoryContext;
        this.WhenAnyValue(static vm => vm.SelectedTabViewModel)
            .Subscribe(tab =>
            {
                // Stores the selected tab's runtime type, or null when nothing is selected;
                // ShowViewAsync later receives this type back from the history context.
                history.CurrentView = tab?.GetType();
            });
        // Lets the history context switch tabs itself, for example when undoing a change made on
        // another tab.
        history.ShowViewAsync = ShowViewAsync;

        UndoRedo = new UndoRedoViewModel(history, _editingViewModel.EditorViewModel, _translationSource);
    }

    public UndoRedoViewModel UndoRedo { get; }

    public async Task ForgetHistoryAsync()
    {
        // Waits until the history context reports idle, then clears it.
        IHistoryContext history = _filesContext.HistoryContext;
        await history.WaitTillIdleAsync();
        history.ClearHistory();
    }

    private async Task ShowViewAsync(Type view)
    {
        // Compares exact runtime types rather than assignability, so an unknown or base type finds
        // no tab and the method returns without switching.
        TabViewModelBase? tab = TabViewModels.FirstOrDefault(tab => tab.GetType() == view);
        if (tab is null || tab == SelectedTabViewModel)
        {
            return;
        }

        SelectedTabViewModel = tab;
        // Awaits an empty job queued at Background priority; because it runs only after queued
        // work of higher priority, the view bound to the new tab has had its turn before the
        // caller continues.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Holds the Header subscription of the currently selected tab; it is disposed on every switch,
    /// so only one tab drives Title at a time.
    /// </summary>
    IDisposable? disposable = null;
    private void SetTitle(object? selectedTabViewModel)
    {
        // Null and non-tab values are ignored, which keeps the previous header subscription and
        // Title in place.
        if (typeof(TabViewModelBase).IsAssignableFrom(selectedTabViewModel?.GetType()))
        {
            TabViewModelBase tabViewModel = (TabViewModelBase)selectedTabViewModel!;
            disposable?.Dispose();
            // Emits the current Header at once and again on every later change, so a header that
            // changes while its tab is open still updates Title.
            disposable = tabViewModel.WhenAnyValue(vm => vm.Header)
                .Subscribe(header =>
                {
                    Title = header;
                });
        }
    }
    public async Task Initialize()
    {
    }

    public void ReleaseKeptPages()
    {
        _croppingViewModel.ReleaseKeptPage();
        _editingViewModel.EditorViewModel.ReleaseKeptPage();
    }

    /// <summary>
    /// Overrides the base setter so that the two footer entries are turned into commands and never
    /// stored.
    /// </summary>
    public override object? SelectedTabViewModel
    {
        get => _selectedTabViewModel;
        set
        {
            if (value is SettingsFooterViewModel)
            {
                // Execute only runs the command once its result is subscribed to, hence the empty
                // Subscribe; the selection and Title stay unchanged.
                OpenSettingsCommand.Execute("File").Subscribe();
                return;
            }
            if (value is AccountFooterViewModel)
            {
                OpenAccountsCommand.Execute("UserProfile").Subscribe();
                return;
            }
            // Any other value that is not a tab, null included, is ignored.
            if (value is TabViewModelBase tabViewModel)
            {
                this.RaiseAndSetIfChanged(ref _selectedTabViewModel, tabViewModel);
            }
        }
    }

    private ObservableCollection<TabViewModelBase> _tabViewModels;
    public ObservableCollection<TabViewModelBase> TabViewModels
    {
        get => _tabViewModels;
        private set => this.RaiseAndSetIfChanged(ref _tabViewModels, value);
    }
    private ObservableCollection<TabViewModelBase> _mainTabViewModels;
    public ObservableCollection<TabViewModelBase> MainTabViewModels
    {
        get => _mainTabViewModels;
        set => _mainTabViewModels = value;
    }

    public ObservableCollection<TabViewModelBase> FooterTabViewModels
    {
        get => _footerTabViewModels;
        set => _footerTabViewModels = value;
    }

    public ReactiveCommand<string, string> OpenSettingsCommand { get; }

    /// <summary>
    /// The command's output is exactly the key it was executed with.
    /// </summary>
    private string OpenSettings(string input)
    {
        return input;
    }

    public ReactiveCommand<string, string> OpenAccountsCommand { get; }

    private string OpenAccounts(string input)
    {
        return input;
    }
}
