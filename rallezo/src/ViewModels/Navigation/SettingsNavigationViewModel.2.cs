/*
 * Gathers the settings tabs into one navigation page, keeps the page title in step with the
 * selected tab's header and the current culture, and runs initialise and save across all tabs. The
 * tab list built in the constructor sets both the display order and the order in which
 * InitialiseAsync and SaveSettingsAsync visit the tabs, one at a time. Three of the tabs are also
 * exposed directly for views that bind to them.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using ReactiveUI;
using rallezo.Lang;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Settings;
using rallezo.ViewModels.Settings.File;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.Integrations;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.ViewModels.Settings.Printer;
using rallezo.ViewModels.Settings.Section;
using rallezo.ViewModels.Settings.Transfer;

namespace rallezo.ViewModels.Navigation;

public class SettingsNavigationViewModel : NavigationViewModelBase
{
    private IDisposable? disposable;
    private readonly TranslationSource _translationSource;
    
    private SectionSettingsViewModel _sectionSettingsViewModel;
    private PageTemplateSettingsViewModel _pageTemplateSettingsViewModel;
    private InstrumentSettingsViewModel _instrumentSettingsViewModel;
    
    private ObservableCollection<SettingsTabViewModelBase> _settingsTabViewModels;
    public SettingsNavigationViewModel(FileSettingsViewModel fileSettingsViewModel,
        SectionSettingsViewModel sectionSettingsViewModel,
        PageTemplateSettingsViewModel pageTemplateSettingsViewModel,
        ApisSettingsViewModel apisSettingsViewModel,
        InstrumentationSettingsViewModel instrumentationSettingsViewModel,
        PrintDefaultSettingsViewModel printDefaultSettingsViewModel,
        PrinterSettingsViewModel printerSettingsViewModel,
        InstrumentSettingsViewModel instrumentSettingsViewModel,
        PaginationSettingsViewModel paginationSettingsViewModel,
        SettingsTransferViewModel settingsTransferViewModel,
        TranslationSource translationSource)
    {
        _translationSource = translationSource;
        _sectionSettingsViewModel = sectionSettingsViewModel;
        _pageTemplateSettingsViewModel = pageTemplateSettingsViewModel;
        _instrumentSettingsViewModel = instrumentSettingsViewModel;
        
        // This is the order in which tabs are shown, initialised and saved.
        _settingsTabViewModels = new ObservableCollection<SettingsTabViewModelBase>()
        {
            fileSettingsViewModel,
            instrumentationSettingsViewModel,
            apisSettingsViewModel,
            pageTemplateSettingsViewModel,
            paginationSettingsViewModel,
            instrumentSettingsViewModel,
            sectionSettingsViewModel,
            printDefaultSettingsViewModel,
            printerSettingsViewModel,
            settingsTransferViewModel
        };
        // Set through the backing field, so no change notification fires here; the WhenAnyValue
        // subscription below still receives this first value at once and sets the initial title.
        _selectedTabViewModel = fileSettingsViewModel;
        SaveSettingsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(SaveSettings);
        CancelCommand = ReactiveUI.ReactiveCommand.Create(Cancel);
        this.WhenAnyValue(x => x.SelectedTabViewModel).Subscribe(SetTitle);
    }

    /// <summary>
    /// Only tab view models change the title; a null selection, such as from SetSelectedTab with an
    /// unknown name, leaves the title and its current subscription as they were.
    /// </summary>
    private void SetTitle(object? selectedTabViewModel)
    {
        if (typeof(TabViewModelBase).IsAssignableFrom(selectedTabViewModel?.GetType()))
        {
            var tabViewModel = (TabViewModelBase)selectedTabViewModel!;
            // Dropping the previous subscription stops an earlier tab's header from overwriting
            // the title of the tab now selected.
            disposable?.Dispose();
            // Rebuilds the title whenever the header or the culture changes, so switching language
            // re-translates it; a null header gives an empty title.
            disposable = tabViewModel.WhenAnyValue(vm => vm.Header, vm => vm._translationSource.CurrentCulture)
                .Subscribe(change => { Title = change.Item1 == null ? "" : _translationSource.GetString("SettingsTitle", change.Item1); });
           
        }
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

    public ObservableCollection<SettingsTabViewModelBase> SettingsTabViewModels
    {
        get => _settingsTabViewModels;
        private set => this.RaiseAndSetIfChanged(ref _settingsTabViewModels, value);
    }

    public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveSettingsCommand { get; }

    private async Task SaveSettings()
    {
    }

    /// <summary>
    /// Tabs save one after another in list order; if one throws, the exception ends the loop and
    /// later tabs are not saved.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        foreach (var stvmb in _settingsTabViewModels)
        {
            await stvmb.SaveData();
        }
    }
    
    public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    private void Cancel()
    {
    }

    /// <summary>
    /// Same sequential pass as saving, so each tab finishes initialising before the next one
    /// starts.
    /// </summary>
    public async Task InitialiseAsync()
    {
        foreach (var stvmb in _settingsTabViewModels)
        {
            await stvmb.InitialiseAsync();
        }
    }
    
    public void SetSelectedTab(string tabName)
    {
        // Picks the first tab whose HeaderPropertyName equals the given name, or null if none
        // does.
        SelectedTabViewModel = SettingsTabViewModels.Where(x => x.HeaderPropertyName == tabName).FirstOrDefault();
    }
}
