/*
 * Backs the form that edits one ensemble's names and instrument shorthand, either as a new
 * ensemble through Create or as an existing one through Edit. Both entry points reset the title
 * keys, identity fields and names, then start loading the shorthand without waiting for it.
 * OKCommand is enabled only while the English name is not blank and the ensemble is not built in.
 * It may ask for confirmation through the replaceable Confirm delegate, then builds an
 * EnsembleDetails from the kept names plus the two edited ones. A culture subscription translates
 * the titles again on every language change and is released in Dispose.
 */
using System.Reactive;
using System.Reactive.Linq;
using DynamicData.Binding;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Ensembles.Models;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Microsoft.Extensions.Logging;

namespace rallezo.ViewModels.Settings.Ensemble;

public partial class EnsembleSettingsEditViewModel : rallezo.ViewModels.Navigation.NavigationViewModelBase
{
  private readonly TranslationSource _translationSource;
  private readonly ILogger<EnsembleSettingsEditViewModel> _logger;
  private readonly IDisposable _titles;

  private Guid _id;
  private int _displayIndex;
  /// <summary>
  /// Holds every name the ensemble had, in all cultures, so OK can keep the names of languages that
  /// have no field on the form.
  /// </summary>
  private Dictionary<string, string> _otherNames = new();
  private string _titleKey = "SettingsEditEnsemble";
  private string _cardTitleKey = "EditEnsemble";
  private bool _isReadOnly;

  [Reactive]
  private string _cardTitle = "";

  [Reactive]
  private string _englishName = "";

  [Reactive]
  private string _currentCultureName = "";

  public EnsembleSettingsEditViewModel(
    TranslationSource translationSource,
    ShorthandViewModel shorthand,
    ILogger<EnsembleSettingsEditViewModel> logger)
  {
    _translationSource = translationSource;
    _logger = logger;

    Shorthand = shorthand;

    Confirm = ConfirmInDialogAsync;

    var okEnabled = this.WhenAnyValue(
      vm => vm.EnglishName,
      vm => vm.IsReadOnly,
      (name, readOnly) =>
        !string.IsNullOrWhiteSpace(name)
        && !readOnly);

    OKCommand = ReactiveCommand.CreateFromTask(OKAsync, okEnabled);

    CancelCommand = ReactiveCommand.Create(() => { });

    // True when the UI language is not English, which is when a second name field for that
    // language is shown beside the English one.
    DisplayCurrentCulture = _translationSource.WhenAnyValue(t => t.CurrentCulture).Select(c => c.TwoLetterISOLanguageName != "en");

    // WhenAnyValue emits the current culture straight away and then on each change, so the keys
    // last chosen by Create or Edit are translated again in the new language.
    _titles = _translationSource.WhenAnyValue(t => t.CurrentCulture).Subscribe(_ => ShowTitles());
  }

  void ShowTitles()
  {
    Title = _translationSource[_titleKey];
    CardTitle = _translationSource[_cardTitleKey];
  }

  public TranslationSource TranslationSource => _translationSource;

  public ShorthandViewModel Shorthand { get; }

  public bool IsReadOnly
  {
    get => _isReadOnly;
    private set => this.RaiseAndSetIfChanged(ref _isReadOnly, value);
  }

  /// <summary>
  /// Settable so the dialog can be replaced, for example by a delegate that simply returns true.
  /// </summary>
  public Func<string, Task<bool>> Confirm { get; set; }

  private async Task<bool> ConfirmInDialogAsync(string message)
  {
    ContentDialogParamsModel<string> model = ContentDialogParamsModel<string>.Confirm(
      _translationSource,
      message,
      _translationSource["InstrumentationShorthand"],
      _translationSource["OK"],
      _translationSource["Cancel"]);
    return await Interactions.Interactions.ShowContentDialog.Handle(model) ==
           FluentAvalonia.UI.Controls.FAContentDialogResult.Primary;
  }

  string CurrentCulture => _translationSource.CurrentCulture.TwoLetterISOLanguageName;

  public void Create()
  {
    _titleKey = "SettingsNewEnsemble";
    _cardTitleKey = "NewEnsemble";
    ShowTitles();
    _id = Guid.NewGuid();
    // A new ensemble takes the largest possible display index.
    _displayIndex = int.MaxValue;
    _otherNames = new();
    EnglishName = "";
    CurrentCultureName = "";
    IsReadOnly = false;
    // Discarding the task lets Create return at once; LoadShorthandAsync catches and logs its own
    // failures.
    _ = LoadShorthandAsync(_id, isNew: true, pending: null);
  }

  public void Edit(EnsembleDetails ensemble, bool isNew = false, ShorthandChange? pendingShorthand = null)
  {
    _titleKey = "SettingsEditEnsemble";
    _cardTitleKey = "EditEnsemble";
    ShowTitles();
    _id = ensemble.Id;
    _displayIndex = ensemble.DisplayIndex;
    _otherNames = ensemble.Names.ToDictionary();
    // A culture with no stored name shows as an empty field.
    EnglishName = _otherNames.GetValueOrDefault("en") ?? "";
    CurrentCultureName = _otherNames.GetValueOrDefault(CurrentCulture) ?? "";
    IsReadOnly = ensemble.IsBuiltIn;
    _ = LoadShorthandAsync(ensemble.Id, isNew, pendingShorthand);
  }

  async Task LoadShorthandAsync(Guid id, bool isNew, ShorthandChange? pending)
  {
    try
    {
      await Shorthand.LoadAsync(id, isNew, pending);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Could not load the shorthand of ensemble {EnsembleId}.", id);
      // After a failure the editor is loaded again with no id, not as new and with no pending
      // change, in place of the ensemble that failed.
      await Shorthand.LoadAsync(null, isUnsaved: false, pending: null);
    }
  }

  public IObservable<bool> DisplayCurrentCulture { get; }

  public ReactiveCommand<Unit, EnsembleDetails> OKCommand { get; }

  public ReactiveCommand<Unit, Unit> CancelCommand { get; }

  async Task<EnsembleDetails?> OKAsync()
  {
    // Asks only when the edited shorthand would replace a saved one; if the user cancels, null is
    // returned and nothing is produced.
    if (Shorthand.ReplacesSaved && !await Confirm(_translationSource["ShorthandChangeConfirmation"]))
      return null;
    return OK();
  }

  EnsembleDetails? OK()
  {
    // Starts from all names kept by Edit and overwrites English with the trimmed field. Example:
    // names {en: "Band", de: "Kapelle"} with the UI in German and the German field cleared give
    // {en: "Band"}.
    var names = new Dictionary<string, string>(_otherNames)
    {
      ["en"] = EnglishName.Trim()
    };
    // With the UI in English there is no second field, because the English name already covers
    // that culture.
    if (CurrentCulture != "en")
    {
      if (string.IsNullOrWhiteSpace(CurrentCultureName))
        names.Remove(CurrentCulture);
      else
        names[CurrentCulture] = CurrentCultureName.Trim();
    }
    // Keeps the id and display index set by Create or Edit.
    return new(_id, false, _displayIndex, names);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      _titles.Dispose();
      Shorthand.Dispose();
    }
    base.Dispose(disposing);
  }
}
