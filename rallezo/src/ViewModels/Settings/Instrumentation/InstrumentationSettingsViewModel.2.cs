/*
 * Backs the instrumentation settings tab. InitialiseAsync loads six string lists of separators,
 * brackets and doubling symbols from the settings service, plus the quick instrumentations and a
 * fixed list of icon codes, and SaveData writes the same lists and entries back under the same
 * keys. In between, the commands edit those collections in place: separators are added through a
 * dialog interaction and removed with a two-part parameter, and quick instrumentations are
 * inserted at the top or removed. Each quick instrumentation is wrapped in a
 * QuickInstrumentationViewModel whose name properties read and write a per-language dictionary
 * keyed by two-letter ISO code. Its validation rules and the tab's column settings follow the
 * translation source's current culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using FluentAvalonia.UI.Controls;
using rallezo.Interfaces;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.Settings;
using rallezo.ViewModels.Settings;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using Splat;

namespace rallezo.ViewModels.Settings.Instrumentation;

/// <summary>
/// The collections start empty in the constructor and receive stored values only when
/// InitialiseAsync runs. Edits meant to be saved must therefore target the instances that exist
/// after it completes.
/// </summary>
[Serializable]
public class InstrumentationSettingsViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private QuickInstrumentationViewModel _selectedQuickInstrumentation;
    /// <summary>
    /// InitialiseAsync fills this with the codes from GenerateHexNumbers, clearing it first so that
    /// a repeated initialisation does not duplicate entries.
    /// </summary>
    public ObservableCollection<string> Icons { get; set; } = new();

    private ObservableCollection<string> _primaryInstrumentationSeparators;
    private ObservableCollection<string> _secondaryInstrumentationSeparators;
    private ObservableCollection<string> _tertiaryInstrumentationSeparators;
    private ObservableCollection<string> _leftBrackets;
    private ObservableCollection<string> _rightBrackets;
    private ObservableCollection<string> _doublingSymbols;

    /// <summary>
    /// This collection is created once and refilled in place by InitialiseAsync, unlike the
    /// separator lists, which are replaced with new instances.
    /// </summary>
    private ObservableCollection<QuickInstrumentationViewModel> _quickInstrumentations = new();

    public InstrumentationSettingsViewModel(ISettingsService settingsService,
        IQuickInstrumentationService quickInstrumentationService, TranslationSource translationSource) : base(translationSource, "InstrumentationSettings", "InstrumentationSettingsToolTip")
    {
        _icon = "ins-clarinet";

        _settingsService = settingsService;
        _quickInstrumentationService = quickInstrumentationService;
        // The target collection is the command parameter, so this single command serves all six
        // string lists. It is async because it awaits the dialog interaction.
        AddSeparatorCommand = ReactiveCommand.CreateFromTask<ObservableCollection<string>>(AddSeparatorItem);
        // The parameter array must be [collection, item], as checked in RemoveSeparator.
        RemoveSeparatorCommand = ReactiveCommand.Create<object[]>(RemoveSeparator);
        AddQuickInstrumentationCommand = ReactiveCommand.Create(AddQuickInstrumentation);
        RemoveQuickInstrumentationCommand = ReactiveCommand.Create<QuickInstrumentationViewModel>(RemoveQuickInstrumentation);
        _primaryInstrumentationSeparators = new();
        _secondaryInstrumentationSeparators = new();
        _tertiaryInstrumentationSeparators = new();
        _leftBrackets = new();
        _rightBrackets = new();
        _doublingSymbols = new();


        // -------- language columns --------

        IsCurrentCultureVisible = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Select(c => c.TwoLetterISOLanguageName != "en");
        // Each of these observables re-emits whenever the translation source's CurrentCulture
        // changes. A column name is the translated "Name" label plus a language code: " (en)" is
        // fixed for the English column, and a German culture gives " (de)" for the other column.
        EnglishColumnName = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Select(c => _translationSource["Name"] + " (en)");
        CurrentCultureColumnName = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Select(c => _translationSource["Name"] + " (" + _translationSource.CurrentCulture.TwoLetterISOLanguageName + ")");
        // A width of 0 collapses the current-culture column in an English culture, where that
        // column would edit the same "en" entry as the English column. Any other language gets
        // 150.
        CurrentCultureColumnWidth = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Select(c => c.TwoLetterISOLanguageName == "en" ? 0  : 150);
    }

    public override async Task InitialiseAsync()
    {
        // Each list is read as a string array under its dotted key and assigned through the
        // property setter. The setter raises PropertyChanged, so bindings switch to the new
        // collection instance.
        var primarySeparators = await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.PrimaryInstrumentationSeparators");
        PrimaryInstrumentationSeparators = primarySeparators.ToObservableCollection();
        var secondarySeparators = await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.SecondaryInstrumentationSeparators");
        SecondaryInstrumentationSeparators = secondarySeparators.ToObservableCollection();
        var tertiarySeparators = await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.TertiaryInstrumentationSeparators");
        TertiaryInstrumentationSeparators = tertiarySeparators.ToObservableCollection();
        var leftBrackets = await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.LeftBrackets");
        LeftBrackets = leftBrackets.ToObservableCollection();
        var rightBrackets = await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.RightBrackets");
        RightBrackets = rightBrackets.ToObservableCollection();
        var doublingSymbols = await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.DoublingSymbols");
        DoublingSymbols = doublingSymbols.ToObservableCollection();
        // Existing wrappers are discarded. Each loaded model gets a fresh view model that shares
        // this tab's translation source.
        var qiModels = await _quickInstrumentationService.GetQuickInstrumentationsAsync(false);
        QuickInstrumentations.Clear();
        QuickInstrumentations.AddRange(qiModels.Select(qi => new QuickInstrumentationViewModel(_translationSource, qi)));
        var icons = GenerateHexNumbers();
        Icons.Clear();
        Icons.AddRange(icons);
    }

    public override async Task SaveData()
    {
        // ToArray snapshots each collection, so the stored value is a string array, the same type
        // InitialiseAsync reads back.
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.PrimaryInstrumentationSeparators", PrimaryInstrumentationSeparators.ToArray());
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.SecondaryInstrumentationSeparators", SecondaryInstrumentationSeparators.ToArray());
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.TertiaryInstrumentationSeparators", TertiaryInstrumentationSeparators.ToArray());
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.LeftBrackets", LeftBrackets.ToArray());
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.RightBrackets", RightBrackets.ToArray());
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.DoublingSymbols", DoublingSymbols.ToArray());

        // Persist quick-instrumentation names (we updated the underlying dictionary when user typed)
        await _quickInstrumentationService.UpdateQuickInstrumentationsAsync(QuickInstrumentations.Select(qi => qi.ToModel()));
    }

    /// <summary>
    /// Returns a new collection of four-digit uppercase hex strings, one for every value from
    /// 0xF100 to 0xF163 inclusive. That is 100 entries: "F100", "F101", up to "F163".
    /// </summary>
    public static ObservableCollection<string> GenerateHexNumbers()
    {
        var hexList = new ObservableCollection<string>();
        for (var i = Convert.ToInt32("F100", 16); i <= Convert.ToInt32("F163", 16); i++)
        {
            hexList.Add(i.ToString("X4"));
        }
        return hexList;
    }

    // -------- language columns --------

    public IObservable<bool> IsCurrentCultureVisible { get; }
    public IObservable<string> CurrentCultureColumnName { get; }
    public IObservable<string> EnglishColumnName { get; }
    public IObservable<int> CurrentCultureColumnWidth { get; }

    /// <summary>
    /// The setter exists, but InitialiseAsync and the commands shown only mutate the existing
    /// collection.
    /// </summary>
    public ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations
    {
        get => _quickInstrumentations;
        set => this.RaiseAndSetIfChanged(ref _quickInstrumentations, value);
    }

    public QuickInstrumentationViewModel SelectedQuickInstrumentation
    {
        get => _selectedQuickInstrumentation;
        set => this.RaiseAndSetIfChanged(ref _selectedQuickInstrumentation, value);
    }

    public ObservableCollection<string> PrimaryInstrumentationSeparators
    {
        get => _primaryInstrumentationSeparators;
        set => this.RaiseAndSetIfChanged(ref _primaryInstrumentationSeparators, value);
    }

    public ObservableCollection<string> SecondaryInstrumentationSeparators
    {
        get => _secondaryInstrumentationSeparators;
        set => this.RaiseAndSetIfChanged(ref _secondaryInstrumentationSeparators, value);
    }

    public ObservableCollection<string> TertiaryInstrumentationSeparators
    {
        get => _tertiaryInstrumentationSeparators;
        set => this.RaiseAndSetIfChanged(ref _tertiaryInstrumentationSeparators, value);
    }

    public ObservableCollection<string> LeftBrackets
    {
        get => _leftBrackets;
        set => this.RaiseAndSetIfChanged(ref _leftBrackets, value);
    }

    public ObservableCollection<string> RightBrackets
    {
        get => _rightBrackets;
        set => this.RaiseAndSetIfChanged(ref _rightBrackets, value);
    }
    public ObservableCollection<string> DoublingSymbols
    {
        get => _doublingSymbols;
        set => this.RaiseAndSetIfChanged(ref _doublingSymbols, value);
    }

    public ICommand AddQuickInstrumentationCommand { get; }

    /// <summary>
    /// New entries start in use, editable and not mandatory, with no names and an empty
    /// instrumentation string. Their validation rules therefore fail until the instrumentation and
    /// the English name are filled in, plus the current-culture name outside English. The icon
    /// "F12B" lies within the range GenerateHexNumbers produces.
    /// </summary>
    public void AddQuickInstrumentation()
    {
        var newEntry = new QuickInstrumentationModel
        {
            Id = Guid.NewGuid(),
            DisplayIndex = 0,
            DisplayNames = new Dictionary<string, string>(),
            Icon = "F12B",
            Instrumentation = "",
            InUse = true,
            IsMandatory = false,
            IsEditable = true,
        };
        // Inserting at the top and then renumbering keeps DisplayIndex equal to list position.
        // With three existing entries, the new one gets 0 and the old ones become 1, 2 and 3.
        QuickInstrumentations.Insert(0, new QuickInstrumentationViewModel(_translationSource, newEntry));
        for (int i = 0; i < QuickInstrumentations.Count; i++)
        {
            QuickInstrumentations[i].DisplayIndex = i;
        }
    }
    public ICommand RemoveQuickInstrumentationCommand { get; }

    /// <summary>
    /// The remaining entries keep their DisplayIndex values until the next add renumbers them, so
    /// after a removal the indices can skip a number.
    /// </summary>
    public void RemoveQuickInstrumentation(QuickInstrumentationViewModel quickInstrumentation)
    {
        QuickInstrumentations.Remove(quickInstrumentation);
    }

    public ReactiveCommand<ObservableCollection<string>, Unit> AddSeparatorCommand { get; }
    /// <summary>
    /// Shows the add-separator dialog through the ShowAddSeparatorDialog interaction, passing the
    /// translated "AddSeparator", "Save" and "Cancel" strings. It then appends the returned string
    /// to whichever collection was given as the parameter. A null result adds nothing, and the list
    /// is not checked for duplicates.
    /// </summary>
    private async Task AddSeparatorItem(ObservableCollection<string> separatorsList)
    {
        var dlg = new AddSeparatorDialogViewModel();

        var p = new ContentDialogParamsModel<AddSeparatorDialogViewModel>(_translationSource,
            _translationSource["AddSeparator"],
            dlg,
            true,
            false,
            ContentDialogButton.Primary,
            _translationSource["Save"],
            null,
            _translationSource["Cancel"]);
        var result = await Interactions.Interactions.ShowAddSeparatorDialog.Handle(p);
        if (result != null)
        {
            separatorsList.Add(result);
        }
    }

    public ReactiveCommand<object[], Unit> RemoveSeparatorCommand { get; }
    /// <summary>
    /// Expects exactly two parameters, the target collection and then the string to remove. Any
    /// other count, or either value of the wrong type, returns without change.
    /// ObservableCollection.Remove drops only the first equal item, so a separator stored twice
    /// needs one call per copy.
    /// </summary>
    private void RemoveSeparator(object[] parameters)
    {
        if (parameters.Length != 2)
            return;

        var list = parameters[0] as ObservableCollection<string>;
        if (list is null)
            return;

        var item = parameters[1] as string;
        if (item is null)
            return;

        list.Remove(item);
    }
}

/// <summary>
/// Editable wrapper around one QuickInstrumentationModel. It copies the model's fields in the
/// constructor, exposes names per language through the DisplayNames dictionary, validates them, and
/// builds a model again in ToModel.
/// </summary>
public class QuickInstrumentationViewModel : ReactiveValidationObject
{
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Id has no change notification. It is carried from the model to ToModel unchanged.
    /// </summary>
    public Guid Id { get; set; }
    public int DisplayIndex
    {
        get => _displayIndex;
        set { this.RaiseAndSetIfChanged(ref _displayIndex, value); }
    }
    private int _displayIndex;

    /// <summary>
    /// Holds names keyed by two-letter ISO language code, such as "en" and "de". The name
    /// properties below read and write this dictionary directly.
    /// </summary>
    public Dictionary<string, string> DisplayNames
    {
        get => _displayNames;
        set { this.RaiseAndSetIfChanged(ref _displayNames, value); }
    }
    private Dictionary<string, string> _displayNames = new();

    /// <summary>
    /// Reads the "en" entry, or "" when it is missing. The setter writes the entry and raises the
    /// change itself, because mutating the dictionary does not go through RaiseAndSetIfChanged.
    /// </summary>
    public string EnglishDisplayName
    {
        get
        {
            if (!_displayNames.TryGetValue("en", out var name))
            {
                return "";
            }
            return name;
        }
        set
        {
            _displayNames["en"] = value;
            this.RaisePropertyChanged(nameof(EnglishDisplayName));
        }
    }

    /// <summary>
    /// Works like EnglishDisplayName but is keyed by the current culture's two-letter code, so the
    /// key moves with the culture. In an English culture, both properties read and write the "en"
    /// entry.
    /// </summary>
    public string CurrentCultureDisplayName
    {
        get
        {
            if (!_displayNames.TryGetValue(_translationSource.CurrentCulture.TwoLetterISOLanguageName, out var name))
            {
                return "";
            }
            return name;
        }
        set
        {
            _displayNames[_translationSource.CurrentCulture.TwoLetterISOLanguageName] = value;
            this.RaisePropertyChanged(nameof(CurrentCultureDisplayName));
        }
    }

    /// <summary>
    /// The value is recomputed only when the culture changes: the culture's own name, else the
    /// English name, else "". Edits to DisplayNames do not re-emit it by themselves.
    /// </summary>
    public string CurrentCultureDisplayNameWithEnglishFallback => _currentCultureDisplayNameWithEnglishFallback.Value;
    public string Instrumentation
    {
        get => _instrumentation;
        set { this.RaiseAndSetIfChanged(ref _instrumentation, value); }
    }
    private string _instrumentation = string.Empty;

    /// <summary>
    /// IsMandatory and IsEditable are plain auto-properties without change notification; they are
    /// copied to and from the model unchanged.
    /// </summary>
    public bool IsMandatory { get; set; }
    public string Icon
    {
        get => _icon;
        set { this.RaiseAndSetIfChanged(ref _icon, value); }
    }
    private string _icon = string.Empty;

    public bool InUse
    {
        get => _inUse;
        set { this.RaiseAndSetIfChanged(ref _inUse, value); }
    }
    private bool _inUse;

    public bool IsEditable { get; set; }
    private ObservableAsPropertyHelper<string> _currentCultureDisplayNameWithEnglishFallback;

    public QuickInstrumentationViewModel(TranslationSource translationSource, QuickInstrumentationModel quickInstrumentationModel)
    {
        _translationSource = translationSource;

        // Raise language-dependent UI props when the culture changes
        this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Subscribe(_ =>
            {
                // After a culture switch, raising this change makes bindings re-read the name
                // under the new language key. It also lets the current-culture validation rule
                // check that name again.
                this.RaisePropertyChanged(nameof(CurrentCultureDisplayName));
            });
        Id = quickInstrumentationModel.Id;
        // This assigns the model's dictionary instance rather than a copy, so name edits also
        // change the dictionary of the model that was passed in.
        DisplayNames = quickInstrumentationModel.DisplayNames;
        DisplayIndex = quickInstrumentationModel.DisplayIndex;
        Instrumentation = quickInstrumentationModel.Instrumentation;
        IsMandatory = quickInstrumentationModel.IsMandatory;
        Icon = quickInstrumentationModel.Icon;
        InUse = quickInstrumentationModel.InUse;
        IsEditable = quickInstrumentationModel.IsEditable;
        // With culture "de" and names {en: "Flute"}, the German lookup misses and "Flute" is
        // shown. With no "en" entry either, the result is "".
        _currentCultureDisplayNameWithEnglishFallback = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
            .Select(c =>
            {
                if (DisplayNames.TryGetValue(c.TwoLetterISOLanguageName, out var name))
                    return name;
                return DisplayNames.TryGetValue("en", out var val) ? val : "";
            })
            .ToProperty(this, vm => vm.CurrentCultureDisplayNameWithEnglishFallback);

        // 1) Instrumentation is required (non-empty)
        this.ValidationRule(
            vm => vm.Instrumentation,
            name => !string.IsNullOrWhiteSpace(name),
            val => _translationSource.GetString("InstrumentationRequired"));

        // 2) Current-culture name is required ONLY when active culture is not English
        this.ValidationRule(
            vm => vm.CurrentCultureDisplayName,
            (string name) => _translationSource.CurrentCulture.TwoLetterISOLanguageName == "en"
                               || !string.IsNullOrWhiteSpace(name),
            val => _translationSource.GetString("NameRequired"));

        // 3) EN name is always required
        this.ValidationRule(
            vm => vm.EnglishDisplayName,
            (string name) => !string.IsNullOrWhiteSpace(name),
            val => _translationSource.GetString("NameRequired"));
    }

    /// <summary>
    /// Builds a new model from the current values. DisplayNames is passed as the same dictionary
    /// instance, so the model carries the names as edited through the name properties.
    /// </summary>
    public QuickInstrumentationModel ToModel()
    {
        return new QuickInstrumentationModel
        {
            Id = Id,
            DisplayIndex = DisplayIndex,
            DisplayNames = DisplayNames,
            Instrumentation = Instrumentation,
            IsMandatory = IsMandatory,
            Icon = Icon,
            InUse = InUse,
            IsEditable = IsEditable

        };

    }
}
