/*
 * Drives the ensembles settings tab: InitialiseAsync loads a list of EnsembleViewModel rows, the
 * user edits them in memory, and SaveData writes all changes in one pass. Until then, renames,
 * additions, shorthand changes, deletions and the default choice live only in the rows, _loaded
 * and _deleted. Duplication differs because the source must already be stored, so it runs the
 * host's check and save delegates given through UseSaving, copies through the service and reloads
 * the display. Rows call back into MakeDefault and DeleteAsync, and are disposed when the list is
 * rebuilt or this view model is disposed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services.Ensembles;
using rallezo.Services.Ensembles.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.InstrumentationParsing.Shorthand;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Microsoft.Extensions.Logging;

namespace rallezo.ViewModels.Settings.Ensemble;

public partial class EnsembleSettingsViewModel : SettingsTabViewModelBase
{
  private readonly IEnsembleService _ensembleService;
  private readonly ICurrentEnsemble _currentEnsemble;
  private readonly IFileNamingProfileService _fileNamingProfileService;
  private readonly IShorthandService _shorthandService;
  private readonly ILogger<EnsembleSettingsViewModel> _logger;

  // The saved versions of what is shown, and what has been deleted. The
  // changes themselves are not made until the user saves.
  private Dictionary<Guid, EnsembleDetails> _loaded = new();
  /// <summary>
  /// Holds only ids of stored ensembles; a new ensemble removed before saving never reaches
  /// storage, so it is not listed here.
  /// </summary>
  private readonly List<Guid> _deleted = new();

  /// <summary>
  /// Until UseSaving is called, these defaults allow everything and do nothing, so duplication
  /// still runs.
  /// </summary>
  private Func<Task<bool>> _checkAll = () => Task.FromResult(true);
  private Func<Task> _saveAll = () => Task.CompletedTask;
  private Func<Guid, Task> _reloadShowing = _ => Task.CompletedTask;

  [Reactive]
  private EnsembleViewModel? _selectedEnsemble;

  public ObservableCollection<EnsembleViewModel> Ensembles { get; } = new();

  public EnsembleSettingsViewModel(
    IEnsembleService ensembleService,
    ICurrentEnsemble currentEnsemble,
    IFileNamingProfileService fileNamingProfileService,
    IShorthandService shorthandService,
    TranslationSource translationSource,
    ILogger<EnsembleSettingsViewModel> logger)
    : base(translationSource, "EnsembleSettings", "EnsembleSettingsToolTip")
  {
    _icon = "mdi-account-group";
    _ensembleService = ensembleService;
    _currentEnsemble = currentEnsemble;
    _fileNamingProfileService = fileNamingProfileService;
    _shorthandService = shorthandService;
    _logger = logger;

    DuplicateCommand = ReactiveCommand.CreateFromTask<EnsembleViewModel>(DuplicateAsync);

    Confirm = ConfirmInDialogAsync;
  }

  public ReactiveCommand<EnsembleViewModel, Unit> DuplicateCommand { get; }

  /// <summary>
  /// checkAll can stop a duplication, saveAll is awaited before copying, and reloadShowing receives
  /// the copy's id afterwards.
  /// </summary>
  public void UseSaving(
    Func<Task<bool>> checkAll,
    Func<Task> saveAll,
    Func<Guid, Task> reloadShowing)
  {
    _checkAll = checkAll;
    _saveAll = saveAll;
    _reloadShowing = reloadShowing;
  }

  public Func<string, Task<bool>> Confirm { get; set; }

  async Task<bool> ConfirmInDialogAsync(string message)
  {
    ContentDialogParamsModel<string> model = ContentDialogParamsModel<string>.Confirm(
      _translationSource,
      message,
      _translationSource["DuplicateEnsemble"],
      _translationSource["Duplicate"],
      _translationSource["Cancel"]);
    return await Interactions.Interactions.ShowContentDialog.Handle(model) ==
           FluentAvalonia.UI.Controls.FAContentDialogResult.Primary;
  }

  async Task DuplicateAsync(EnsembleViewModel source)
  {
    if (!await Confirm(_translationSource.GetStringWithLiteralArguments(
          "DuplicateEnsembleConfirmation", [source.Name])))
      return;

    // check and save everything before copying anything.
    if (!await _checkAll())
      return;
    try
    {
      // Saving first stores any pending edits, so the service copies the source as the user
      // currently sees it.
      await _saveAll();
      Guid copyId = Guid.NewGuid();
      await _ensembleService.DuplicateEnsembleAsync(
        source.Id, copyId, CopyNames(source.Names));
      // Reloads the display so the new copy appears.
      await _reloadShowing(copyId);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Could not duplicate ensemble {EnsembleId}.", source.Id);
      await Notifier.NotifyGenericErrors(
        _translationSource, ex,
        _translationSource.GetStringWithLiteralArguments("CouldNotDuplicateEnsemble", [source.Name]));
    }
  }

  /// <summary>
  /// Blank names are dropped, and each remaining name is formatted with the CopyOfName resource of
  /// its own culture, falling back to "{0} (copy)". Example: {en: "Band", fr: " "} gives {en: "Band
  /// (copy)"} when English uses that pattern. A key that is not a valid culture name makes
  /// GetCultureInfo throw, and DuplicateAsync logs and reports the error.
  /// </summary>
  public static IReadOnlyDictionary<string, string> CopyNames(IReadOnlyDictionary<string, string> names)
  {
    return names
      .Where(n => !string.IsNullOrWhiteSpace(n.Value))
      .ToDictionary(
        n => n.Key,
        n =>
        {
          CultureInfo culture = CultureInfo.GetCultureInfo(n.Key);
          string format = Resources.ResourceManager.GetString("CopyOfName", culture) ?? "{0} (copy)";
          return string.Format(culture, format, n.Value);
        });
  }

  public void Select(Guid ensembleId)
  {
    SelectedEnsemble = Ensembles.FirstOrDefault(e => e.Id == ensembleId);
  }

  public override async Task InitialiseAsync()
  {
    IReadOnlyList<EnsembleDetails> details = await _ensembleService.GetEnsembleDetailsAsync();
    Guid defaultId = await _ensembleService.GetDefaultEnsembleIdAsync();
    _loaded = details.ToDictionary(d => d.Id);
    _deleted.Clear();

    // Old rows are disposed before the list is cleared, because Clear only drops them.
    DisposeEnsembles();
    Ensembles.Clear();
    foreach (EnsembleDetails d in details)
      Ensembles.Add(new EnsembleViewModel(this, _translationSource, d, false, d.Id == defaultId));
  }

  public override async Task SaveData()
  {
    // Loops over a copy because ids are removed inside the loop. An id is removed only after its
    // delete succeeds, so if a later call throws, the remaining ids are tried again on the next
    // save.
    foreach (Guid id in _deleted.ToList())
    {
      await _ensembleService.DeleteEnsembleAsync(id);
      _deleted.Remove(id);
    }
    // Built-in ensembles are never created or renamed here.
    foreach (EnsembleViewModel ensemble in Ensembles.Where(e => !e.IsBuiltIn))
    {
      if (ensemble.IsNew)
      {
        await _ensembleService.CreateEnsembleAsync(ensemble.Id, ensemble.Names);
        // Every new ensemble gets a file naming profile, created with the current ensemble's id as
        // its second argument.
        await _fileNamingProfileService.CreateForEnsembleAsync(
          ensemble.Id, await _currentEnsemble.GetIdAsync());
        ensemble.Saved();
        // Recording the saved version makes later saves compare against it, so unchanged names are
        // not renamed again.
        _loaded[ensemble.Id] = ensemble.ToDetails();
      }
      else
      {
        if (_loaded.TryGetValue(ensemble.Id, out EnsembleDetails? saved) &&
            !SameNames(saved.Names, ensemble.Names))
        {
          // Every culture in either version is sent, and a removed culture is sent as an empty
          // string. Example: saved {en: "Band", de: "Kapelle"} and shown {en: "Group"} give {en:
          // "Group", de: ""}.
          Dictionary<string, string> changes = saved.Names
            .Select(n => n.Key)
            .Union(ensemble.Names.Select(n => n.Key))
            .ToDictionary(
              culture => culture,
              culture => ensemble.Names.GetValueOrDefault(culture) ?? "");
          await _ensembleService.RenameEnsembleAsync(ensemble.Id, changes);
          _loaded[ensemble.Id] = ensemble.ToDetails();
        }
      }
    }
    // Shorthand changes are written after names, for any row including built-in ones, and cleared
    // once stored.
    foreach (EnsembleViewModel ensemble in Ensembles.Where(e => e.PendingShorthand is not null))
    {
      ShorthandChange change = ensemble.PendingShorthand!;
      await _shorthandService.SetAsync(change.EnsembleId, change.CatalogueKey, change.Matches);
      ensemble.PendingShorthand = null;
    }
    // If no row is marked as default, the stored default is left unchanged.
    EnsembleViewModel? defaultEnsemble = Ensembles.FirstOrDefault(e => e.IsDefault);
    if (defaultEnsemble is not null)
      await _ensembleService.SetDefaultEnsembleAsync(defaultEnsemble.Id);
  }

  /// <summary>
  /// An existing row takes the new names and pending shorthand; an unknown id is added as a new,
  /// non-default row.
  /// </summary>
  public void AddOrUpdate(EnsembleDetails details, ShorthandChange? shorthand = null)
  {
    EnsembleViewModel? existing = Ensembles.FirstOrDefault(e => e.Id == details.Id);
    if (existing is not null)
    {
      existing.Names = details.Names;
      existing.PendingShorthand = shorthand;
    }
    else
    {
      EnsembleViewModel added = new EnsembleViewModel(this, _translationSource, details, isNew: true, isDefault: false);
      added.PendingShorthand = shorthand;
      Ensembles.Add(added);
    }
  }

  internal void MakeDefault(EnsembleViewModel ensemble)
  {
    foreach (EnsembleViewModel e in Ensembles)
      e.SetDefault(e == ensemble);
  }

  /// <summary>
  /// A deleted default passes the default to the built-in symphony orchestra, if that row is still
  /// in the list; otherwise no row is default.
  /// </summary>
  internal Task DeleteAsync(EnsembleViewModel ensemble)
  {
    if (!ensemble.IsNew)
      _deleted.Add(ensemble.Id);
    Ensembles.Remove(ensemble);
    ensemble.Dispose();
    if (ensemble.IsDefault)
    {
      EnsembleViewModel? standard = Ensembles.FirstOrDefault(
        e => e.Id == BuiltInEnsembles.SymphonyOrchestraId);
      if (standard is not null)
        MakeDefault(standard);
    }
    return Task.CompletedTask;
  }

  static bool SameNames(
    IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
  {
    // Equal counts plus every key of a having the same value in b mean the dictionaries are equal;
    // a key missing from b reads as null and so never matches.
    return a.Count == b.Count && a.All(n => b.GetValueOrDefault(n.Key) == n.Value);
  }

  void DisposeEnsembles()
  {
    foreach (EnsembleViewModel ensemble in Ensembles)
      ensemble.Dispose();
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
      DisposeEnsembles();
    base.Dispose(disposing);
  }
}
