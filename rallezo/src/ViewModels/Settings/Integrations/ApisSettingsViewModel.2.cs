/*
 * Holds the editable integration settings for three library search providers and turns the chosen
 * providers into a selectable list. InitialiseAsync loads every value from the settings service,
 * and SaveData writes each one back under the same key. Setting any of the HasAv, HasDaniels or
 * HasZinfonia flags runs UpdateProviders, which rebuilds the provider cache; that cache is bound
 * to AvailableSearchProviders and also decides DefaultSearchProvider. The two separator commands
 * edit the AvDetailSeparators list, the add command through a dialog interaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DynamicData;
using rallezo.Interactions;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services.Integrations;
using rallezo.Services.Settings;
using rallezo.Utilities;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.Infrastructure.Extensions;
using rallezo.Validation;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Settings.Integrations;

[Serializable]
public class ApisSettingsViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsService _settingsService;
    [Reactive]
    private bool _hasAv;
    /// <summary>
    /// Each RequiredIf credential below is enforced only while its provider flag (HasAv or
    /// HasDaniels) is true, so clearing the flag lets these fields stay empty.
    /// </summary>
    [Reactive][property: RequiredIf(nameof(HasAv), true, ErrorMessageResourceName = "ApiKeyRequired", ErrorMessageResourceType = typeof(Resources))]
    private string _avApiKey = string.Empty;
    [Reactive][property: RequiredIf(nameof(HasAv), true, ErrorMessageResourceName = "EpicIdRequired", ErrorMessageResourceType = typeof(Resources))]
    private string _avEpicId = string.Empty;
    /// <summary>
    /// Besides being required, the base URL must match this https host pattern.
    /// </summary>
    [Reactive][property: RequiredIf(nameof(HasAv), true, ErrorMessageResourceName = "BaseUrlRequired", ErrorMessageResourceType = typeof(Resources)), Regex(@"^https:\/\/[a-zA-Z0-9-]+\.artsvision\.net$", ErrorMessageResourceName = "BaseUrlInvalid", ErrorMessageResourceType = typeof(Resources))]
    private string _avBaseUrl = string.Empty;
    [Reactive][property: RequiredIf(nameof(HasAv), true, ErrorMessageResourceName = "DetailSeparatorRequired", ErrorMessageResourceType = typeof(Resources))]
    private ObservableCollection<string> _avDetailSeparators =  new();
    [Reactive]
    private bool _avFallBackToMatchSectionByInstrumentName;
    [Reactive]
    private bool _hasDaniels;
    [Reactive][property: RequiredIf(nameof(HasDaniels), true, ErrorMessageResourceName = "ApiIdRequired", ErrorMessageResourceType = typeof(Resources))]
    private string _danielsApiId = string.Empty;
    [Reactive][property: RequiredIf(nameof(HasDaniels), true, ErrorMessageResourceName = "ApiTokenRequired", ErrorMessageResourceType = typeof(Resources))]
    private string _danielsApiToken = string.Empty;
    [Reactive]
    private bool _hasZinfonia;
    [Reactive]
    private SearchLayout _searchLayout;
    
    /// <summary>
    /// Holds one fixed instance per provider type, so rebuilding the cache re-adds the same objects
    /// rather than new ones.
    /// </summary>
    private readonly Dictionary<LibraryDatabaseType, LibraryDatabaseSelectionViewModel> _providerByType;
    /// <summary>
    /// Keyed by each item's LibraryDatabaseType, so adding a type already present replaces it
    /// instead of duplicating it.
    /// </summary>
    private readonly SourceCache<LibraryDatabaseSelectionViewModel, LibraryDatabaseType> _providers;
    
    [Reactive] 
    private LibraryDatabaseType _defaultSearchProvider;

    public ReadOnlyObservableCollection<LibraryDatabaseSelectionViewModel> _availableSearchProviders;
    public ReadOnlyObservableCollection<LibraryDatabaseSelectionViewModel> AvailableSearchProviders =>
        _availableSearchProviders;


    /// <summary>
    /// Syncs the cache to the enabled flags and keeps DefaultSearchProvider inside that set.
    /// Example: HasAv true and the others false gives {ArtsVision}, so None and Daniels are
    /// removed; a stored default of Daniels then becomes ArtsVision.
    /// </summary>
    private void UpdateProviders()
    {
        var availableProviders = new HashSet<LibraryDatabaseType>();

        if (HasAv) availableProviders.Add(LibraryDatabaseType.ArtsVision);
        if (HasDaniels) availableProviders.Add(LibraryDatabaseType.Daniels);
        if (HasZinfonia) availableProviders.Add(LibraryDatabaseType.Zinfonia);

        // With no provider enabled, None is the single entry, so the list is never empty and
        // First() below always has an element.
        if (availableProviders.Count == 0) availableProviders.Add(LibraryDatabaseType.None);

        // Adds first and removes afterward, inside one Edit, so subscribers see a single batched
        // change.
        _providers.Edit(view =>
        {
            foreach (var provider in availableProviders) view.AddOrUpdate(_providerByType[provider]);

            var removedKeys = view.Keys.Except(availableProviders).ToArray();
            view.RemoveKeys(removedKeys);
        });

        // An unavailable default is replaced by whichever type the set enumerates first. Otherwise
        // the unchanged value is re-announced so bindings re-read it against the rebuilt list.
        if (!availableProviders.Contains(DefaultSearchProvider))
            DefaultSearchProvider = availableProviders.First();
        else
            this.RaisePropertyChanged(nameof(DefaultSearchProvider));
    }

    public Bitmap AvLogo => ImageHelper.LoadFromResource(new Uri("avares://rallezo/Assets/Images/ArtsVision-SiteIcon.png"));
    public Bitmap DanielsLogo => ImageHelper.LoadFromResource(new Uri("avares://rallezo/Assets/Images/OM-logo-transparent-bg.png"));
    public Bitmap ZinfoniaLogo => ImageHelper.LoadFromResource(new Uri("avares://rallezo/Assets/Images/Zinfonia-favicon.png"));

    public ReactiveCommand<object[], Unit> RemoveSeparatorCommand { get; }

    /// <summary>
    /// Expects exactly [list, item]. Any other shape is ignored silently. Only the first equal
    /// string is removed, so one duplicate stays.
    /// </summary>
    private void RemoveSeparator(object[] parameters)
    {
        if (parameters.Length != 2)
            return;

        if (parameters[0] is not ObservableCollection<string> separatorsList || parameters[1] is not string item)
            return;

        separatorsList.Remove(item);
    }

    public ReactiveCommand<ObservableCollection<string>, Unit> AddSeparatorCommand { get; }

    /// <summary>
    /// A null dialog result, such as after a cancel, adds nothing. Duplicate separators are not
    /// rejected.
    /// </summary>
    private async Task AddSeparatorItem(ObservableCollection<string> separatorsList)
    {
        var addSeparatorDialogViewModel = new AddSeparatorDialogViewModel();
        var contentDialogParams  = new ContentDialogParamsModel<AddSeparatorDialogViewModel>(
            _translationSource,
            _translationSource["AddSeparator"],
            addSeparatorDialogViewModel,
            true,
            false,
            FluentAvalonia.UI.Controls.ContentDialogButton.Primary,
            _translationSource["Save"],
            null,
            _translationSource["Cancel"]
        );
        var dialogResult = await Interactions.Interactions.ShowAddSeparatorDialog.Handle(contentDialogParams);
        if (dialogResult is not null)
            separatorsList.Add(dialogResult);
    }
    
    /// <summary>
    /// The flags are read before DefaultSearchProvider, because each flag assignment runs
    /// UpdateProviders, which could replace the default. Reading the default last keeps the stored
    /// value.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        HasAv = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv");
        AvApiKey = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvApiKey");
        AvEpicId = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvEpicId");
        AvBaseUrl = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvBaseUrl");
        var avDetailSeparators = await _settingsService.ReadSettingAsync<string[]>("ApisSettings.AvDetailSeparators");
        // The stored array is wrapped in a new ObservableCollection, so the add and remove
        // commands can change it in place.
        AvDetailSeparators = avDetailSeparators.ToObservableCollection();
        AvFallBackToMatchSectionByInstrumentName = await _settingsService.ReadSettingAsync<bool>("ApisSettings.AvFallBackToMatchSectionByInstrumentName");
        HasDaniels = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels");
        DanielsApiId = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiId");
        DanielsApiToken = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiToken");
        HasZinfonia = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasZinfonia");
        SearchLayout = await _settingsService.ReadSettingAsync<SearchLayout>("ApisSettings.SearchLayout");
        DefaultSearchProvider = await _settingsService.ReadSettingAsync<LibraryDatabaseType>("ApisSettings.DefaultSearchProvider");
    }
    
    /// <summary>
    /// Uses the same keys as InitialiseAsync, and the separators are saved as a plain array.
    /// </summary>
    public override async Task SaveData()
    {
        await _settingsService.UpdateSettingAsync("ApisSettings.HasAv", HasAv);
        await _settingsService.UpdateSettingAsync("ApisSettings.AvApiKey", AvApiKey);
        await _settingsService.UpdateSettingAsync("ApisSettings.AvEpicId", AvEpicId);
        await _settingsService.UpdateSettingAsync("ApisSettings.AvBaseUrl", AvBaseUrl);
        await _settingsService.UpdateSettingAsync("ApisSettings.AvDetailSeparators", AvDetailSeparators.ToArray());
        await _settingsService.UpdateSettingAsync("ApisSettings.AvFallBackToMatchSectionByInstrumentName", AvFallBackToMatchSectionByInstrumentName);
        await _settingsService.UpdateSettingAsync("ApisSettings.HasDaniels", HasDaniels);
        await _settingsService.UpdateSettingAsync("ApisSettings.DanielsApiId", DanielsApiId);
        await _settingsService.UpdateSettingAsync("ApisSettings.DanielsApiToken", DanielsApiToken);
        await _settingsService.UpdateSettingAsync("ApisSettings.HasZinfonia", HasZinfonia);
        await _settingsService.UpdateSettingAsync("ApisSettings.SearchLayout", SearchLayout);
        await _settingsService.UpdateSettingAsync("ApisSettings.DefaultSearchProvider", DefaultSearchProvider);
    }

    public ApisSettingsViewModel(ISettingsService settingsService, TranslationSource translationSource)
        : base(translationSource, "ApisSettings", "ApisSettingsToolTip")
    {
        _settingsService = settingsService;
        _providerByType = new Dictionary<LibraryDatabaseType, LibraryDatabaseSelectionViewModel>
        {
            {
                LibraryDatabaseType.None,
                new LibraryDatabaseSelectionViewModel(
                    LibraryDatabaseType.None,
                    "None",
                    "")
            },
            {
                LibraryDatabaseType.ArtsVision,
                new LibraryDatabaseSelectionViewModel(
                    LibraryDatabaseType.ArtsVision,
                    "ArtsVision",
                    "avares://rallezo/Assets/Images/ArtsVision-SiteIcon.png")
            },
            {
                LibraryDatabaseType.Daniels,
                new LibraryDatabaseSelectionViewModel(
                    LibraryDatabaseType.Daniels,
                    "Daniels",
                    "avares://rallezo/Assets/Images/OM-logo-transparent-bg.png")
            },
            {
                LibraryDatabaseType.Zinfonia,
                new LibraryDatabaseSelectionViewModel(
                    LibraryDatabaseType.Zinfonia,
                    "Zinfonia",
                    "avares://rallezo/Assets/Images/Zinfonia-favicon.png")
            }
        };
        // Must exist before the WhenAnyValue subscription below, which fires at once and calls
        // UpdateProviders against this cache.
        _providers = new SourceCache<LibraryDatabaseSelectionViewModel, LibraryDatabaseType>(p => p.LibraryDatabaseType);
        _icon = "mdi-api";
        AddSeparatorCommand = ReactiveCommand.CreateFromTask<ObservableCollection<string>>(AddSeparatorItem);
        RemoveSeparatorCommand = ReactiveCommand.Create<object[]>(RemoveSeparator);
        
        // Changes are marshalled to the UI thread, then kept sorted in the read-only collection
        // that AvailableSearchProviders exposes.
        _providers.Connect()
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(out _availableSearchProviders)
            .Subscribe();

        // Fires once with the initial flag values and again on every change of any of the three.
        this.WhenAnyValue(vm => vm.HasAv, vm => vm.HasDaniels, vm => vm.HasZinfonia)
            .Subscribe(_ =>
            {
                UpdateProviders();
            });
    }
}
