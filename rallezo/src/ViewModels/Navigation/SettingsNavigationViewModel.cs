/*
 * Hosts the settings area. It hands the ensemble tab's Ensembles collection to the other tabs,
 * keeps the tabs in display order, and keeps the title tied to the selected tab's header and
 * culture. The save command only runs CheckAllAsync, which shows every tab's problems in one error
 * notice. SaveSettingsAsync saves the ensemble and section tabs first, then the rest, and carries
 * on past failures to throw one SettingsNotSavedException. The ensemble tab gets both methods plus
 * a callback that reinitialises all tabs, reselects a copied ensemble and signals SavedInPlace.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.ViewModels.Settings;
using rallezo.ViewModels.Settings.Ensemble;
using rallezo.ViewModels.Settings.File;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Integrations;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.ViewModels.Settings.Printer;
using rallezo.ViewModels.Settings.Section;
using rallezo.ViewModels.Settings.Transfer;

namespace rallezo.ViewModels.Navigation;

public class SettingsNavigationViewModel : NavigationViewModelBase
{
    /// <summary>
    /// Watches SelectedTabViewModel so the title follows the selection; ended in Dispose.
    /// </summary>
    private readonly IDisposable _selectedTabSubscription;
    /// <summary>
    /// Subscription to the selected tab's header and culture, replaced on each selection so only
    /// one tab drives the title at a time.
    /// </summary>
    private IDisposable? disposable;
    /// <summary>
    /// Emits once the ensemble tab's in-place save callback has reinitialised the tabs and
    /// reselected the ensemble.
    /// </summary>
    private readonly Subject<Unit> _savedInPlace = new();
    private readonly TranslationSource _translationSource;
    private readonly ILogger<SettingsNavigationViewModel> _logger;

    private EnsembleSettingsViewModel _ensembleSettingsViewModel;
    private SectionSettingsViewModel _sectionSettingsViewModel;
    private PageTemplateSettingsViewModel _pageTemplateSettingsViewModel;
    private InstrumentSettingsViewModel _instrumentSettingsViewModel;
    private InstrumentationSettingsViewModel _instrumentationSettingsViewModel;
    /// <summary>
    /// Display order only; saving and initialising go through InDependencyOrder instead.
    /// </summary>
    private ObservableCollection<SettingsTabViewModelBase> _settingsTabViewModels;

    public SettingsNavigationViewModel(
        FileSettingsViewModel fileSettingsViewModel,
        SectionSettingsViewModel sectionSettingsViewModel,
        EnsembleSettingsViewModel ensembleSettingsViewModel,
        PageTemplateSettingsViewModel pageTemplateSettingsViewModel,
        ApisSettingsViewModel apisSettingsViewModel,
        InstrumentationSettingsViewModel instrumentationSettingsViewModel,
        PrintDefaultSettingsViewModel printDefaultSettingsViewModel,
        PrinterSettingsViewModel printerSettingsViewModel,
        InstrumentSettingsViewModel instrumentSettingsViewModel,
        PaginationSettingsViewModel paginationSettingsViewModel,
        SettingsTransferViewModel settingsTransferViewModel,
        TranslationSource translationSource,
        ILogger<SettingsNavigationViewModel> logger
    )
    {
        _translationSource = translationSource;
        _logger = logger;
        _sectionSettingsViewModel = sectionSettingsViewModel;
        _ensembleSettingsViewModel = ensembleSettingsViewModel;

        // Section, instrument, instrumentation and file tabs all receive the ensemble tab's
        // Ensembles collection; the instrument tab also gets the section tab.
        sectionSettingsViewModel.UseEnsembles(ensembleSettingsViewModel.Ensembles);

        instrumentSettingsViewModel.UseEnsembles(ensembleSettingsViewModel.Ensembles, sectionSettingsViewModel);
        instrumentationSettingsViewModel.UseEnsembles(ensembleSettingsViewModel.Ensembles);
        fileSettingsViewModel.UseEnsembles(ensembleSettingsViewModel.Ensembles);

        _instrumentationSettingsViewModel = instrumentationSettingsViewModel;
        _pageTemplateSettingsViewModel = pageTemplateSettingsViewModel;
        _instrumentSettingsViewModel = instrumentSettingsViewModel;
        _settingsTabViewModels =
        [
            fileSettingsViewModel,
            instrumentationSettingsViewModel,
            apisSettingsViewModel,
            pageTemplateSettingsViewModel,
            paginationSettingsViewModel,
            instrumentSettingsViewModel,
            ensembleSettingsViewModel,
            sectionSettingsViewModel,
            printDefaultSettingsViewModel,
            printerSettingsViewModel,
            settingsTransferViewModel
        ];
        // Set through the field, so the WhenAnyValue subscription below reads the file tab as its
        // first value and titles the screen at construction.
        _selectedTabViewModel = fileSettingsViewModel;

        // The print-default tab is handed the instrument tab's Instruments collection.
        printDefaultSettingsViewModel.FollowInstruments(instrumentSettingsViewModel.Instruments);

        // Yields true only when no tab reports errors; running it does not save anything.
        SaveSettingsCommand = ReactiveCommand.CreateFromTask<bool>(CheckAllAsync);
        CancelCommand = ReactiveCommand.Create(Cancel);

        // The ensemble tab receives the check, the full save and a callback taking the id of the
        // ensemble to reselect afterwards.
        ensembleSettingsViewModel.UseSaving(
            CheckAllAsync,
            SaveSettingsAsync,
            async copyId =>
            {
                // Reinitialise every tab, switch to the ensemble tab and select the copy, and only
                // then emit SavedInPlace, so listeners see the refreshed state.
                await InitialiseAsync();
                SelectedTabViewModel = _ensembleSettingsViewModel;
                _ensembleSettingsViewModel.Select(copyId);
                _savedInPlace.OnNext(Unit.Default);
            });


        _selectedTabSubscription = this.WhenAnyValue(x => x.SelectedTabViewModel)
            .Subscribe(SetTitle);
    }

    /// <summary>
    /// Null or non-tab values fail the IsAssignableFrom test and are ignored, so the previous title
    /// and its subscription stay.
    /// </summary>
    private void SetTitle(object selectedTabViewModel)
    {
        if (typeof(TabViewModelBase).IsAssignableFrom(selectedTabViewModel?.GetType()))
        {
            TabViewModelBase tab = (TabViewModelBase)selectedTabViewModel;
            // The old tab's subscription is dropped before subscribing to the new one; otherwise
            // both would keep writing the title.
            disposable?.Dispose();
            disposable = tab.WhenAnyValue(vm => vm.Header, vm => vm._translationSource.CurrentCulture)
                .Subscribe(change =>
                {
                    // Fires on a header change or a change of the tab translation source's
                    // culture; a null header gives an empty title, otherwise the header is
                    // formatted into the "SettingsTitle" text.
                    Title = change.Property1 == null ? "" : _translationSource.GetString("SettingsTitle", change.Property1);
                });
        }
    }

    public EnsembleSettingsViewModel EnsembleSettingsViewModel
    {
        get => _ensembleSettingsViewModel;
    }

    public SectionSettingsViewModel SectionSettingsViewModel
    {
        get => _sectionSettingsViewModel;
    }

    public PageTemplateSettingsViewModel PageTemplateSettingsViewModel
    {
        get => _pageTemplateSettingsViewModel;
    }

    public InstrumentSettingsViewModel InstrumentSettingsViewModel
    {
        get => _instrumentSettingsViewModel;
    }

    public InstrumentationSettingsViewModel InstrumentationSettingsViewModel
    {
        get => _instrumentationSettingsViewModel;
    }

    public ObservableCollection<SettingsTabViewModelBase> SettingsTabViewModels
    {
        get => _settingsTabViewModels;
        // Private setter raises a change notification; the constructor sets the field directly.
        private set => this.RaiseAndSetIfChanged(ref _settingsTabViewModels, value);
    }

    public ReactiveCommand<Unit, bool> SaveSettingsCommand { get; }

    public IObservable<Unit> SavedInPlace => _savedInPlace;

    /// <summary>
    /// Each problem becomes "header: problem", so a tab with two problems adds two lines; these
    /// follow the "SettingsFixBeforeSaving" text, joined by newlines into one notice passed with
    /// the "SettingsCantBeSavedYet" text.
    /// </summary>
    public async Task<bool> CheckAllAsync()
    {
        var errors = _settingsTabViewModels
            .Where(tab => tab.HasErrors)
            .SelectMany(tab => tab.Problems.Select(problem => tab.Header + ": " + problem))
            .ToList();
        // No errors means no notice and an immediate true.
        if (errors.Count == 0)
        {
            return true;
        }

        await Notifier.NotifyError(_translationSource, string.Join(Environment.NewLine, [
            _translationSource["SettingsFixBeforeSaving"],
            .. errors
        ]), _translationSource["SettingsCantBeSavedYet"]);
        return false;
    }

    /// <summary>
    /// A failing tab is logged and recorded without stopping the loop, so later tabs still save;
    /// tabs saved earlier are not undone here.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        // Section/Ensemble modify instrument name, so they must go first.
        var failures = new List<(SettingsTabViewModelBase tab, Exception ex)>();
        foreach (var tab in InDependencyOrder())
        {
            try
            {
                await tab.SaveData();
            }
            catch (Exception ex)
            {
                // Logs the untranslated HeaderPropertyName, not the displayed header.
                _logger.LogError(ex, "Could not save the {Tab} settings.", tab.HeaderPropertyName);
                failures.Add((tab, ex));
            }
        }

        // With two failures the summary is the "ErrorsOccurred" text, then one "header: reason"
        // line per failure in save order, joined by CR LF; the exceptions go into the inner
        // AggregateException in the same order.
        if (failures.Count > 0)
        {
            var messages = new List<string> { _translationSource["ErrorsOccurred"] };
            messages.AddRange(failures.Select(f => f.tab.Header + ": " + Reason(f.ex)));
            var summary = string.Join("\r\n", messages.ToArray());
            throw new SettingsNotSavedException(summary, failures.Select(f => f.ex).ToList());
        }
    }

    /// <summary>
    /// A ServiceException is turned into translated text; any other exception shows its raw
    /// Message.
    /// </summary>
    private string Reason(Exception ex) => ex is ServiceException se
        ? _translationSource.GetString(se)
        : ex.Message;

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private void Cancel()
    {
    }

    // Section/Ensemble modify instrument names on save, so they must save
    // before the tabs that depend on them.
    private IEnumerable<SettingsTabViewModelBase> InDependencyOrder() =>
        new SettingsTabViewModelBase[] { _ensembleSettingsViewModel, _sectionSettingsViewModel }
            .Concat(_settingsTabViewModels.Except([_ensembleSettingsViewModel, _sectionSettingsViewModel]));

    /// <summary>
    /// Awaits each tab in turn, in the same order as saving; an exception stops the loop and leaves
    /// the remaining tabs uninitialised.
    /// </summary>
    public async Task InitialiseAsync()
    {
        foreach (var tab in InDependencyOrder()) {
            await tab.InitialiseAsync();
        }
    }

    /// <summary>
    /// Matches on HeaderPropertyName; an unknown name selects null, which SetTitle ignores, so the
    /// title is unchanged.
    /// </summary>
    public void SetSelectedTab(string tabName) => SelectedTabViewModel = SettingsTabViewModels
        .Where(x => x.HeaderPropertyName == tabName).FirstOrDefault();

    /// <summary>
    /// The tabs are disposed here together with both subscriptions.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _selectedTabSubscription.Dispose();
            disposable?.Dispose();
            foreach (var item in _settingsTabViewModels)
            {
                item.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Message carries the readable per-tab summary, and InnerException is an AggregateException
/// holding each tab's original exception.
/// </summary>
public sealed class SettingsNotSavedException : Exception
{
    public SettingsNotSavedException(string message, IEnumerable<Exception> failures)
        : base(message, new AggregateException(failures))
    {
    }
}
