/*
 * Backs the instrumentation settings tab. It loads six symbol lists and every quick
 * instrumentation preset through services, lets the user edit them, and writes them back in
 * SaveData. _allQuickInstrumentations holds every preset. QuickInstrumentations holds only the
 * selected ensemble's presets, rebuilt by ShowSelectedEnsemble in display-index order. Ensemble
 * details are loaded once per ensemble id and supply each preset's summary and text-notation flag,
 * and summaries are recomputed whenever the culture changes. Ensembles passed to UseEnsembles
 * before InitialiseAsync get their details loaded; ensembles added later fall back to
 * QuickInstrumentationEnsemble.Unknown.
 */
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Interfaces;
using rallezo.Services.Ensembles;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using FluentAvalonia.UI.Controls;
using System.Reactive;
using rallezo.Infrastructure.Extensions;
using DynamicData;
using rallezo.Lang;
using rallezo.Services.Pdf;
using rallezo.ViewModels.Settings.Ensemble;
using ContentDialogButton = FluentAvalonia.UI.Controls.FAContentDialogButton;

namespace rallezo.ViewModels.Settings.Instrumentation;

/// <summary>
/// Implements IReorderableItems through ReorderItems, which reorders only the presets currently
/// shown.
/// </summary>
[Serializable]
public class InstrumentationSettingsViewModel : SettingsTabViewModelBase, ISettingsTabViewModelBase, ITabViewModelBase, IReorderableItems
{
    private readonly ISettingsService _settingsService;
    private readonly IQuickInstrumentationService _quickInstrumentationService;
    private readonly IQuickInstrumentationEditing _editing;
    private readonly IDisposable _summariesFollowing;
    /// <summary>
    /// Every preset across all ensembles. This list owns the view models, disposes them, and is
    /// what SaveData writes.
    /// </summary>
    private readonly List<QuickInstrumentationViewModel> _allQuickInstrumentations = [];
    /// <summary>
    /// Keyed by ensemble id and filled in InitialiseAsync; it is read only through DetailsOf.
    /// </summary>
    private readonly Dictionary<Guid, QuickInstrumentationEnsemble> _ensembleDetails = new();
    private EnsembleViewModel? _selectedEnsemble;
    private ObservableCollection<EnsembleViewModel> _ensembles = [];
    private NotifyCollectionChangedEventHandler? _ensemblesChanged;
    private readonly ICurrentEnsemble? _currentEnsemble;
    /// <summary>
    /// Stays null when no ICurrentEnsemble was given; otherwise it is preferred when the default
    /// ensemble is chosen.
    /// </summary>
    private Guid? _currentEnsembleId;
    private QuickInstrumentationViewModel? _selectedQuickInstrumentation;
    public ObservableCollection<string> Icons { get; set; } = new();

    /// <summary>
    /// The presets of the selected ensemble, or all presets when no ensemble is selected.
    /// </summary>
    private ObservableCollection<QuickInstrumentationViewModel> _quickInstrumentations = [];

    private ObservableCollection<string>
        _primaryInstrumentationSeparators, _secondaryInstrumentationSeparators, _tertiaryInstrumentationSeparators, _leftBrackets, _rightBrackets, _doublingSymbols;

    public InstrumentationSettingsViewModel(ISettingsService settingsService,
        IQuickInstrumentationService
            quickInstrumentationService, IQuickInstrumentationEditing editing,
        TranslationSource translationSource,
        ICurrentEnsemble? currentEnsemble = null)
        : base(translationSource, "InstrumentationSettings", "InstrumentationSettingsToolTip")
    {
        _icon = "ins-clarinet";
        _settingsService = settingsService;
        _quickInstrumentationService = quickInstrumentationService;
        _editing = editing;
        _currentEnsemble = currentEnsemble;
        // The target list is the command parameter, and RuleFor picks the dialog's rule from which
        // list instance it is.
        AddSeparatorCommand =
            ReactiveCommand.CreateFromTask<ObservableCollection<string>>(AddSeparatorItem);
        // Expects a two-element array of the list and the item to remove; other shapes do nothing.
        RemoveSeparatorCommand = ReactiveCommand.Create<object[]>(RemoveSeparator);
        RemoveQuickInstrumentationCommand = ReactiveCommand.Create<QuickInstrumentationViewModel>(RemoveQuickInstrumentation);

        _primaryInstrumentationSeparators = [];
        _secondaryInstrumentationSeparators = [];
        _tertiaryInstrumentationSeparators = [];
        _leftBrackets = [];
        _rightBrackets = [];
        _doublingSymbols = [];

        // English names already have their own column, so the current-culture column is hidden
        // when the culture is English.
        IsCurrentCultureVisible = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => c.TwoLetterISOLanguageName != "en");

        EnglishColumnName = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => _translationSource["Name"] + " (en)");

        CurrentCultureColumnName = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => _translationSource["Name"] + " (" +
                         _translationSource.CurrentCulture.TwoLetterISOLanguageName + ")");

        // Width 0 hides the column; for example, culture "de" gives 150 and "en" gives 0.
        CurrentCultureColumnWidth = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => new Avalonia.Controls.GridLength(c.TwoLetterISOLanguageName == "en" ? 0 : 150));

        // WhenAnyValue emits the current culture at once, so this runs once here while the list is
        // still empty. The subscription is kept so that Dispose can end it.
        _summariesFollowing = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(_ => RefreshSummaries());
    }
    
    public void UseEnsembles(ObservableCollection<EnsembleViewModel> ensembles)
    {
        _ensembles.CollectionChanged -= _ensemblesChanged;
        Ensembles = ensembles;
        // ShowEnsembleSelector depends on the count, so it is re-raised on every kind of change.
        ensembles.CollectionChanged += _ensemblesChanged = (_, e1) =>
        {
            this.RaisePropertyChanged(nameof(ShowEnsembleSelector));
            // When the shown ensemble is gone, select another one.
            if ((e1.Action == NotifyCollectionChangedAction.Remove ||
                 e1.Action == NotifyCollectionChangedAction.Reset)
                && _selectedEnsemble != null
                && !ensembles.Contains(_selectedEnsemble))
            {
                // Clearing first stops the setter from comparing against the removed ensemble. If
                // no ensembles remain, SelectDefaultEnsemble yields null, which the setter
                // ignores.
                _selectedEnsemble = null;
                SelectDefaultEnsemble();
            }
        };
    }
    
    public ObservableCollection<EnsembleViewModel> Ensembles
    {
        get => _ensembles;
        private set => this.RaiseAndSetIfChanged(ref _ensembles, value);
    }

    /// <summary>
    /// With zero or one ensemble there is nothing to choose between, and EnsembleNameFor then
    /// returns null.
    /// </summary>
    public bool ShowEnsembleSelector => Ensembles.Count > 1;

    public EnsembleViewModel? SelectedEnsemble
    {
        get => _selectedEnsemble;
        set
        {
            // Null is ignored, so a binding cannot clear the selection. Reselecting the same id
            // does not rebuild the shown list.
            if (value == null || value.Id == _selectedEnsemble?.Id)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _selectedEnsemble, value);
            ShowSelectedEnsemble();
        }
    }

    private void SelectDefaultEnsemble()
    {
        // Tries the current ensemble, then the one marked default, then the first. For example,
        // with no current id and [A, B(default)], B is chosen; an empty list gives null.
        var selected = Ensembles.FirstOrDefault(e => e.Id == _currentEnsembleId)
                       ?? Ensembles.FirstOrDefault(e => e.IsDefault)
                       ?? Ensembles.FirstOrDefault();
        SelectedEnsemble = selected;
    }

    private void ShowSelectedEnsemble()
    {
        // Rebuilds in place rather than replacing the collection, so bound views keep the same
        // instance.
        QuickInstrumentations.Clear();
        QuickInstrumentations.AddRange(_allQuickInstrumentations
            .Where(qi => _selectedEnsemble == null || qi.EnsembleId == _selectedEnsemble.Id)
            .OrderBy(qi => qi.DisplayIndex));
    }

    /// <summary>
    /// Falls back to QuickInstrumentationEnsemble.Unknown so that Describe never deals with a
    /// missing entry.
    /// </summary>
    private QuickInstrumentationEnsemble DetailsOf(Guid ensembleId) =>
        _ensembleDetails.GetValueOrDefault(ensembleId) ?? QuickInstrumentationEnsemble.Unknown;

    /// <summary>
    /// Sets the preset's text-notation flag and its localized summary from the details of its
    /// ensemble, using the current culture.
    /// </summary>
    private void Describe(QuickInstrumentationViewModel quickInstrumentation)
    {
        var details = DetailsOf(quickInstrumentation.EnsembleId);
        quickInstrumentation.HasTextNotation = details.HasTextNotation;
        quickInstrumentation.Summary =
            details.Summarise(quickInstrumentation.Structure, _translationSource.CurrentCulture);
    }

    private void RefreshSummaries()
    {
        foreach (var quickInstrumentation in _allQuickInstrumentations)
        {
            Describe(quickInstrumentation);
        }
    }

    /// <summary>
    /// Reads everything fresh and may run more than once. The view models from an earlier call are
    /// disposed before new ones are built.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        if (_currentEnsemble != null)
        {
            _currentEnsembleId = await _currentEnsemble.GetIdAsync();
        }

        // Each setting is read as a string array and assigned as a new collection, which raises
        // the property change for the bound list.
        var primarySeparators =
            await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.PrimaryInstrumentationSeparators");
        PrimaryInstrumentationSeparators = primarySeparators.ToObservableCollection();

        var secondarySeparators =
            await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.SecondaryInstrumentationSeparators");
        SecondaryInstrumentationSeparators = secondarySeparators.ToObservableCollection();

        var tertiarySeparators =
            await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.TertiaryInstrumentationSeparators");
        TertiaryInstrumentationSeparators = tertiarySeparators.ToObservableCollection();

        var leftBrackets =
            await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.LeftBrackets");
        LeftBrackets = leftBrackets.ToObservableCollection();

        var rightBrackets =
            await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.RightBrackets");
        RightBrackets = rightBrackets.ToObservableCollection();

        var doublingSymbols =
            await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.DoublingSymbols");
        DoublingSymbols = doublingSymbols.ToObservableCollection();

        // A null ensembleId asks for the presets of all ensembles, in use or not, and part
        // designation words follow the current culture.
        var quickInstrumentations = await _quickInstrumentationService.GetQuickInstrumentationsAsync(
            inUseOnly: false,
            ensembleId: null,
            PartDesignationWordsFactory.Create(_translationSource.CurrentCulture));
        DisposeQuickInstrumentations();
        _allQuickInstrumentations.Clear();
        _allQuickInstrumentations.AddRange(quickInstrumentations
            .Select(qi => new QuickInstrumentationViewModel(_translationSource, qi)));

        _ensembleDetails.Clear();
        // Takes the union of the ensembles used by presets and the listed ensembles, each loaded
        // once. For example, presets in A and B with Ensembles [A, C] load A, B and C.
        foreach (var ensembleId in _allQuickInstrumentations.Select(qi => qi.EnsembleId)
                     .Concat(Ensembles.Select(e => e.Id))
                     .Distinct())
        {
            _ensembleDetails[ensembleId] = await _editing.LoadEnsembleAsync(ensembleId);
        }
        // Runs only after all details are loaded, so no summary is built from Unknown for a known
        // ensemble.
        RefreshSummaries();

        // Resetting lets the setter accept an ensemble with the same id as before. The explicit
        // ShowSelectedEnsemble covers an empty Ensembles, where nothing is selected and every
        // preset is shown.
        _selectedEnsemble = null;
        SelectDefaultEnsemble();
        ShowSelectedEnsemble();

        // Refilled rather than replaced, so bindings to Icons keep working across repeated
        // initialisation.
        var hexNumbers = GenerateHexNumbers();
        Icons.Clear();
        Icons.AddRange(hexNumbers);
    }

    /// <summary>
    /// Writes under the same keys InitialiseAsync reads, so a save followed by a reload round-trips
    /// each list.
    /// </summary>
    public override async Task SaveData()
    {
        // Save user settings.
        await _settingsService.UpdateSettingAsync(
            "InstrumentationSettings.PrimaryInstrumentationSeparators",
            PrimaryInstrumentationSeparators.ToArray());

        await _settingsService.UpdateSettingAsync(
            "InstrumentationSettings.SecondaryInstrumentationSeparators",
            SecondaryInstrumentationSeparators.ToArray());

        await _settingsService.UpdateSettingAsync(
            "InstrumentationSettings.TertiaryInstrumentationSeparators",
            TertiaryInstrumentationSeparators.ToArray());

        await _settingsService.UpdateSettingAsync(
            "InstrumentationSettings.LeftBrackets", LeftBrackets.ToArray());

        await _settingsService.UpdateSettingAsync(
            "InstrumentationSettings.RightBrackets", RightBrackets.ToArray());

        await _settingsService.UpdateSettingAsync(
            "InstrumentationSettings.DoublingSymbols", DoublingSymbols.ToArray());
        
        // Presets whose ensemble is no longer listed are left out of the update. When Ensembles is
        // empty, every preset is written.
        var ensembleIds = Ensembles.Select(e => e.Id).ToHashSet();

        // Save quick instrumentations.
        await _quickInstrumentationService.UpdateQuickInstrumentationsAsync(
            _allQuickInstrumentations
                .Where(qi => ensembleIds.Count == 0 || ensembleIds.Contains(qi.EnsembleId))
                .Select(qi => qi.ToModel()));
    }

    /// <summary>
    /// Counts from 0xF100 to 0xF163 inclusive, giving 100 strings from "F100" to "F163", in a new
    /// collection on each call.
    /// </summary>
    public static ObservableCollection<String> GenerateHexNumbers()
    {
        var list = new ObservableCollection<string>();

        for (int i = 0xF100; i <= 0xF163; i++)
        {
            list.Add(i.ToString("X4")); // "X4" formats to 4 hex digits (uppercase).
        }

        return list;
    }
    
    public IObservable<bool> IsCurrentCultureVisible { get; }

    public IObservable<string> CurrentCultureColumnName { get; }

    public IObservable<string> EnglishColumnName { get; }

    public IObservable<Avalonia.Controls.GridLength> CurrentCultureColumnWidth { get; }

    public ObservableCollection<QuickInstrumentationViewModel> QuickInstrumentations
    {
        get => _quickInstrumentations;
        set => this.RaiseAndSetIfChanged(ref _quickInstrumentations, value);
    }

    /// <summary>
    /// Applies the moves in the order yielded, then renumbers the shown presets from zero. For
    /// example, moving the third of three to the top gives display indices 0, 1 and 2 in the new
    /// order. Presets of other ensembles keep their indices.
    /// </summary>
    public void ReorderItems(int[] newIndices)
    {
        foreach (var (oldIndex, newIndex) in PageMoves.SinglePageMoves(newIndices))
        {
            QuickInstrumentations.Move(oldIndex, newIndex);
        }

        // Renumber the shown quick instrumentations.
        for (int i = 0; i < QuickInstrumentations.Count; i++)
        {
            QuickInstrumentations[i].DisplayIndex = i;
        }
    }

    public QuickInstrumentationViewModel? SelectedQuickInstrumentation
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

    /// <summary>
    /// A new preset goes to the selected ensemble, or to the built-in symphony orchestra when none
    /// is selected.
    /// </summary>
    public Guid NewPresetEnsembleId => _selectedEnsemble?.Id ?? BuiltInEnsembles.SymphonyOrchestraId;

    /// <summary>
    /// Returns null while the selector is hidden, and also for an id not in Ensembles.
    /// </summary>
    public string? EnsembleNameFor(Guid ensembleId) =>
        ShowEnsembleSelector ? Ensembles.FirstOrDefault(e => e.Id == ensembleId)?.Name : null;

    /// <summary>
    /// Matches on Id. An unknown Id creates an editable, in-use, non-mandatory preset with no
    /// display names, and then the edit and a fresh summary are applied to either the new or the
    /// existing preset.
    /// </summary>
    public void AddOrUpdate(QuickInstrumentationEdit edit)
    {
        var existing = _allQuickInstrumentations.FirstOrDefault(qi => qi.Id == edit.Id);
        if (existing == null)
        {
            existing = new QuickInstrumentationViewModel(_translationSource, new QuickInstrumentationModel
            {
                Id = edit.Id,
                EnsembleId = edit.EnsembleId,
                DisplayNames = new Dictionary<string, string>(),
                InUse = true,
                IsMandatory = false,
                IsEditable = true
            });
            _allQuickInstrumentations.Add(existing);
            // New presets go to the top. For example, shown indices 0, 1, 2 become 0 for the new
            // one and 1, 2, 3 for the others.
            QuickInstrumentations.Insert(0, existing);
            for (int i = 0; i < QuickInstrumentations.Count; i++)
            {
                QuickInstrumentations[i].DisplayIndex = i;
            }
        }
        existing.ApplyEdit(edit.DisplayNames, edit.Icon, edit.Structure, edit.Text);
        Describe(existing);
    }

    public ICommand RemoveQuickInstrumentationCommand { get; }

    /// <summary>
    /// Removes the preset from both lists before disposing it, so neither view shows a disposed
    /// item. SaveData then no longer passes it to the service.
    /// </summary>
    public void RemoveQuickInstrumentation(QuickInstrumentationViewModel quickInstrumentation)
    {
        _allQuickInstrumentations.Remove(quickInstrumentation);
        QuickInstrumentations.Remove(quickInstrumentation);
        quickInstrumentation.Dispose();
    }

    public ReactiveCommand<ObservableCollection<string>, Unit> AddSeparatorCommand { get; }

    /// <summary>
    /// A null dialog result leaves the list unchanged; duplicates are not checked here.
    /// </summary>
    private async Task AddSeparatorItem(ObservableCollection<string> separatorsList)
    {
        var rule = RuleFor(separatorsList);

        var vm = new AddSeparatorDialogViewModel(rule);

        var paramsModel = new ContentDialogParamsModel<AddSeparatorDialogViewModel>(
            _translationSource,
            _translationSource["AddSeparator"],
            vm,
            isPrimaryButtonEnabled: true,
            isSecondaryButtonEnabled: false,
            ContentDialogButton.Primary,
            _translationSource["Save"],
            null,
            _translationSource["Cancel"],
            dialogType: DialogType.None);

        var result = await Interactions.Interactions.ShowAddSeparatorDialog.Handle(paramsModel);

        if (result != null) separatorsList.Add(result);
    }

    /// <summary>
    /// Compares by reference, so the list passed in must be the instance the property currently
    /// holds.
    /// </summary>
    private SeparatorRule RuleFor(ObservableCollection<string> list)
    {
        if (ReferenceEquals(list, LeftBrackets) || ReferenceEquals(list, RightBrackets))
            return SeparatorRule.Bracket;

        if (ReferenceEquals(list, DoublingSymbols))
            return SeparatorRule.DoublingSymbol;

        return SeparatorRule.Separator;
    }

    public ReactiveCommand<object[], Unit> RemoveSeparatorCommand { get; }

    /// <summary>
    /// Collection Remove drops only the first matching entry, so one duplicate symbol stays.
    /// </summary>
    private void RemoveSeparator(object[] parameters)
    {
        if (parameters.Length == 2 && parameters[0] is ObservableCollection<string> list && parameters[1] is string item)
        {
            list.Remove(item);
        }
    }

    /// <summary>
    /// Only disposes; callers clear _allQuickInstrumentations themselves where needed.
    /// </summary>
    private void DisposeQuickInstrumentations()
    {
        foreach (var quickInstrumentation in _allQuickInstrumentations)
        {
            quickInstrumentation.Dispose();
        }
    }

    /// <summary>
    /// Ends the culture subscription before disposing the presets, so RefreshSummaries cannot run
    /// on disposed view models.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _summariesFollowing.Dispose();
            _ensembles.CollectionChanged -= _ensemblesChanged;
            DisposeQuickInstrumentations();
        }

        base.Dispose(disposing);
    }
}
