/*
 * Holds the state of a settings tab that switches three score-library services on and off, keeps
 * their credentials, address and detail separators, and picks a search layout and default
 * provider. InitialiseAsync copies stored values into the properties, and SaveData writes them
 * back with strings trimmed. Each property setter raises change notifications that drive two
 * reactive paths built in the constructor: validation rules that only demand input while the
 * matching service is on, and UpdateProviders, which rebuilds the provider cache. That cache is
 * bound to AvailableSearchProviders for the view. The three service toggles also decide which
 * provider DefaultSearchProvider may hold.
 */
using Avalonia.Media.Imaging;
using DynamicData;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services.Integrations;
using rallezo.Services.Settings;
using rallezo.Utilities;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using rallezo.Infrastructure.Extensions;

namespace rallezo.ViewModels.Settings.Integrations
{
  [Serializable]
  public class ApisSettingsViewModel
    : SettingsTabViewModelBase, ISettingsTabViewModelBase
  {

    private readonly ISettingsService _settingsService;
    private bool _hasAv;
    private string _avApiKey = string.Empty;
    private string _avEpicId = string.Empty;
    private string _avBaseUrl = string.Empty;
    private ObservableCollection<string> _avDetailSeparators = new();
    private bool _avFallBackToMatchSectionByInstrumentName;
    private bool _hasDaniels;
    private string _danielsApiId = string.Empty;
    private string _danielsApiToken = string.Empty;
    private bool _hasZinfonia;
    private SearchLayout _searchLayout;
    private LibraryDatabaseType _defaultSearchProvider;
    /// <summary>
    /// Keyed by LibraryDatabaseType, so AddOrUpdate with a type already present replaces that entry
    /// rather than adding a second one.
    /// </summary>
    private readonly SourceCache<LibraryDatabaseSelectionViewModel, LibraryDatabaseType> _providers = new(p => p.LibraryDatabaseType);
    /// <summary>
    /// One fixed instance per provider type; UpdateProviders always reuses these, so a provider
    /// that is removed and added again comes back as the same object.
    /// </summary>
    private readonly Dictionary<LibraryDatabaseType, LibraryDatabaseSelectionViewModel> _providerByType = new()
    {
        { LibraryDatabaseType.None, new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.None, "None", "") },
        { LibraryDatabaseType.ArtsVision, new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.ArtsVision, "ArtsVision", "avares://rallezo/Assets/Images/ArtsVision-SiteIcon.png") },
        { LibraryDatabaseType.Daniels, new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.Daniels, "Daniels", "avares://rallezo/Assets/Images/OM-logo-transparent-bg.png") },
        { LibraryDatabaseType.Zinfonia, new LibraryDatabaseSelectionViewModel(LibraryDatabaseType.Zinfonia, "Zinfonia", "avares://rallezo/Assets/Images/Zinfonia-favicon.png") }
      
    };
    
    /// <summary>
    /// Assigned by SortAndBind in the constructor and refreshed on the main thread scheduler
    /// whenever _providers changes.
    /// </summary>
    public ReadOnlyObservableCollection<LibraryDatabaseSelectionViewModel> _availableSearchProviders;

    public ApisSettingsViewModel(
      ISettingsService settingsService,
      TranslationSource translationSource)
      : base(translationSource, "ApisSettings", "ApisSettingsToolTip")
    {
      _icon = "mdi-api";
      _settingsService = settingsService;

      // Both commands take the target separator list as their parameter instead of reading
      // AvDetailSeparators directly.
      AddSeparatorCommand = ReactiveCommand.CreateFromTask<ObservableCollection<string>>(AddSeparatorItem);
      RemoveSeparatorCommand = ReactiveCommand.Create<object[]>(RemoveSeparator);

      _providers.Connect()
        .ObserveOn(RxSchedulers.MainThreadScheduler)
        .SortAndBind(out _availableSearchProviders)
        .Subscribe();

      // WhenAnyValue emits the current values on subscription, so UpdateProviders runs once here,
      // while all toggles are false, and the list starts with only the None entry.
      this.WhenAnyValue(vm => vm.HasAv, vm => vm.HasDaniels, vm => vm.HasZinfonia)
        .Subscribe(_ => UpdateProviders());

      // These three rules only fail while HasAv is true; turning the service off clears their
      // errors.
      Required(vm => vm.AvApiKey, this.WhenAnyValue(vm => vm.HasAv), "ApiKeyRequired");
      Required(vm => vm.AvEpicId, this.WhenAnyValue(vm => vm.HasAv), "EpicIdRequired");
      Required(vm => vm.AvBaseUrl, this.WhenAnyValue(vm => vm.HasAv), "BaseUrlRequired");

      this.ValidationRule(vm => vm.AvBaseUrl,
          this.WhenAnyValue(vm => vm.HasAv, vm => vm.AvBaseUrl,
            (bool on, string url) => !on || string.IsNullOrEmpty(url) || IsArtsVisionAddress(url)),
          (bool valid) => valid,
          (bool _) => translationSource["BaseUrlInvalid"]);

      // The outer observable fires when HasAv changes or when the whole collection is replaced, as
      // InitialiseAsync does. Switch then drops the old collection's change stream and follows the
      // new one. StartWith gives a result before any item changes. For example, with HasAv on and
      // an empty list the rule is invalid, and adding one separator makes it valid.
      this.ValidationRule(vm => vm.AvDetailSeparators,
          Observable.Switch(this.WhenAnyValue(vm => vm.HasAv, vm => vm.AvDetailSeparators,
              (bool on, ObservableCollection<string> separators) => (on, separators))
            .Select(x => x.separators.ToObservableChangeSet()
              .Select(_ => !x.on || x.separators.Count > 0)
              .StartWith(!x.on || x.separators.Count > 0))),
          (bool valid) => valid,
          (bool _) => translationSource["DetailSeparatorRequired"]);

      Required(vm => vm.DanielsApiId, this.WhenAnyValue(vm => vm.HasDaniels), "ApiIdRequired");
      Required(vm => vm.DanielsApiToken, this.WhenAnyValue(vm => vm.HasDaniels), "ApiTokenRequired");
    }

    public bool HasAv
    {
      get => _hasAv;
      set => this.RaiseAndSetIfChanged(ref _hasAv, value);
    }

    public string AvApiKey
    {
      get => _avApiKey;
      set => this.RaiseAndSetIfChanged(ref _avApiKey, value);
    }

    public string AvEpicId
    {
      get => _avEpicId;
      set => this.RaiseAndSetIfChanged(ref _avEpicId, value);
    }

    /// <summary>
    /// Trims the input, then matches it case-insensitively against _artsVisionAddress.
    /// </summary>
    public static bool IsArtsVisionAddress(string url)
    {
      return _artsVisionAddress.IsMatch(url.Trim());
    }

    /// <summary>
    /// Adds a rule to the text property named by box. The rule is valid when the toggle is off or
    /// the text holds at least one non-whitespace character, so "   " fails while the service is
    /// on. The message key is looked up in _translationSource each time the message is produced.
    /// </summary>
    private void Required(Expression<Func<ApisSettingsViewModel, string>> box, IObservable<bool> on, string message)
    {
      this.ValidationRule(box,
          on.CombineLatest(this.WhenAnyValueUnsafe(box), (bool isOn, string text) => !isOn || !string.IsNullOrWhiteSpace(text)),
          (bool valid) => valid,
          (bool _) => _translationSource[message]);
    }

    public string AvBaseUrl
    {
      get => _avBaseUrl;
      set => this.RaiseAndSetIfChanged(ref _avBaseUrl, value);
    }

    public ObservableCollection<string> AvDetailSeparators
    {
      get => _avDetailSeparators;
      set => this.RaiseAndSetIfChanged(ref _avDetailSeparators, value);
    }

    public bool AvFallBackToMatchSectionByInstrumentName
    {
      get => _avFallBackToMatchSectionByInstrumentName;
      set => this.RaiseAndSetIfChanged(ref _avFallBackToMatchSectionByInstrumentName, value);
    }

    public bool HasDaniels
    {
      get => _hasDaniels;
      set => this.RaiseAndSetIfChanged(ref _hasDaniels, value);
    }

    public string DanielsApiId
    {
      get => _danielsApiId;
      set => this.RaiseAndSetIfChanged(ref _danielsApiId, value);
    }

    public string DanielsApiToken
    {
      get => _danielsApiToken;
      set => this.RaiseAndSetIfChanged(ref _danielsApiToken, value);
    }

    public bool HasZinfonia
    {
      get => _hasZinfonia;
      set => this.RaiseAndSetIfChanged(ref _hasZinfonia, value);
    }

    public SearchLayout SearchLayout
    {
      get => _searchLayout;
      set => this.RaiseAndSetIfChanged(ref _searchLayout, value);
    }

    public LibraryDatabaseType DefaultSearchProvider
    {
      get => _defaultSearchProvider;
      set => this.RaiseAndSetIfChanged(ref _defaultSearchProvider, value);
    }

    public ReadOnlyObservableCollection<LibraryDatabaseSelectionViewModel> AvailableSearchProviders
      => _availableSearchProviders;

    /// <summary>
    /// Builds a new bitmap from the embedded resource on every read.
    /// </summary>
    public Bitmap DanielsLogo
      => ImageHelper.LoadFromResource(
        new Uri("avares://rallezo/Assets/Images/OM-logo-transparent-bg.png")!);

    public ReactiveCommand<object[], Unit> RemoveSeparatorCommand { get; }

    private void RemoveSeparator(object[] parameters)
    {
      // Only a two-element array holding the list and then the string is acted on; any other
      // parameter shape is ignored.
      if (parameters is not [ObservableCollection<string> separatorsList, string separator])
        return;

      // Removes only the first matching entry, and does nothing if there is no match.
      separatorsList.Remove(separator);
    }

    public ReactiveCommand<ObservableCollection<string>, Unit> AddSeparatorCommand { get; }

    private async Task AddSeparatorItem(ObservableCollection<string> separatorsList)
    {
      // The dialog's view model uses the Integrations separator rule.
      var vm = new AddSeparatorDialogViewModel(SeparatorRule.Integrations);

      var dialog = new ContentDialogParamsModel<AddSeparatorDialogViewModel>(
        translationSource: _translationSource,
        title: _translationSource["AddSeparator"],
        content: vm,
        defaultButton: FAContentDialogButton.Primary,
        primaryButtonText: _translationSource["Save"],
        secondaryButtonText: null,
        closeButtonText: _translationSource["Cancel"],
        dialogType: DialogType.None);

      // Waits for whatever handler is registered on the interaction to return the entered text.
      var result = await Interactions.Interactions.ShowAddSeparatorDialog.Handle(dialog);

      // A null result leaves the list unchanged; any other string is appended, even one already in
      // the list.
      if (result is not null)
        separatorsList.Add(result);
    }

    /// <summary>
    /// Each property assignment fires its change reactions. Setting the toggles runs
    /// UpdateProviders, which may pick its own default. Because DefaultSearchProvider is read last,
    /// the stored value replaces that choice.
    /// </summary>
    public override async Task InitialiseAsync()
    {
      HasAv = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasAv");
      AvApiKey = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvApiKey");
      AvEpicId = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvEpicId");
      AvBaseUrl = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvBaseUrl");
      var separators = await _settingsService.ReadSettingAsync<string[]>("ApisSettings.AvDetailSeparators");
      // Replacing the collection, rather than filling the old one, makes the separator rule switch
      // to the new instance.
      AvDetailSeparators = separators.ToObservableCollection();
      AvFallBackToMatchSectionByInstrumentName = await _settingsService.ReadSettingAsync<bool>("ApisSettings.AvFallBackToMatchSectionByInstrumentName");
      HasDaniels = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels");
      DanielsApiId = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiId");
      DanielsApiToken = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiToken");
      HasZinfonia = await _settingsService.ReadSettingAsync<bool>("ApisSettings.HasZinfonia");
      SearchLayout = await _settingsService.ReadSettingAsync<SearchLayout>("ApisSettings.SearchLayout");
      DefaultSearchProvider = await _settingsService.ReadSettingAsync<LibraryDatabaseType>("ApisSettings.DefaultSearchProvider");
    }

    /// <summary>
    /// Works out the set of enabled providers, syncs the cache to exactly that set, and keeps
    /// DefaultSearchProvider inside it.
    /// </summary>
    private void UpdateProviders()
    {

      var availableProviders = new HashSet<LibraryDatabaseType>();

      if (HasAv)
        availableProviders.Add(LibraryDatabaseType.ArtsVision);

      if (HasDaniels)
        availableProviders.Add(LibraryDatabaseType.Daniels);

      if (HasZinfonia)
        availableProviders.Add(LibraryDatabaseType.Zinfonia);

      // None appears only when no service is enabled. For example, HasAv and HasZinfonia give
      // {ArtsVision, Zinfonia}, and None is removed from the cache.
      if (availableProviders.Count == 0)
        availableProviders.Add(LibraryDatabaseType.None);

      // Edit applies every addition and removal as one change set, so the bound list updates once.
      _providers.Edit(view =>
      {
        foreach (var type in availableProviders)
          view.AddOrUpdate(_providerByType[type]);

        // ToArray takes a copy of the keys before RemoveKeys changes the cache they come from.
        var toRemove = view.Keys
          .Except(availableProviders)
          .ToArray();

        view.RemoveKeys(toRemove);
      });

      // If the current default is no longer offered, it becomes the first element the set
      // enumerates. Otherwise a change notification is raised so bindings read the value again
      // against the rebuilt list.
      if (!availableProviders.Contains(DefaultSearchProvider))
        DefaultSearchProvider = availableProviders.First();
      else
        this.RaisePropertyChanged(nameof(DefaultSearchProvider));
    }

    /// <summary>
    /// Writes every key read by InitialiseAsync, trimming text values and storing the separators as
    /// an array. Validation state is not checked here.
    /// </summary>
    public override async Task SaveData()
    {
      await _settingsService.UpdateSettingAsync("ApisSettings.HasAv", HasAv);
      await _settingsService.UpdateSettingAsync("ApisSettings.AvApiKey", AvApiKey.Trim());
      await _settingsService.UpdateSettingAsync("ApisSettings.AvEpicId", AvEpicId.Trim());
      await _settingsService.UpdateSettingAsync("ApisSettings.AvBaseUrl", AvBaseUrl.Trim());
      await _settingsService.UpdateSettingAsync("ApisSettings.AvDetailSeparators", AvDetailSeparators.ToArray());
      await _settingsService.UpdateSettingAsync("ApisSettings.AvFallBackToMatchSectionByInstrumentName", AvFallBackToMatchSectionByInstrumentName);
      await _settingsService.UpdateSettingAsync("ApisSettings.HasDaniels", HasDaniels);
      await _settingsService.UpdateSettingAsync("ApisSettings.DanielsApiId", DanielsApiId.Trim());
      await _settingsService.UpdateSettingAsync("ApisSettings.DanielsApiToken", DanielsApiToken.Trim());
      await _settingsService.UpdateSettingAsync("ApisSettings.HasZinfonia", HasZinfonia);
      await _settingsService.UpdateSettingAsync("ApisSettings.SearchLayout", SearchLayout);
      await _settingsService.UpdateSettingAsync("ApisSettings.DefaultSearchProvider", DefaultSearchProvider);
    }

    /// <summary>
    /// Accepts only an https address whose host is one label of letters, digits or hyphens in front
    /// of the artsvision.net domain. No port, path or trailing slash is allowed, and letter case is
    /// ignored.
    /// </summary>
    private static readonly Regex _artsVisionAddress = new("^https:\\/\\/[a-zA-Z0-9-]+\\.artsvision\\.net$", RegexOptions.IgnoreCase);

  }
}
