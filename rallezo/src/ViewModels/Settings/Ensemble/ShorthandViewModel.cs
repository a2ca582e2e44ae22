/*
 * Drives the shorthand card. A load fetches the ensemble's saved shorthand, builds the section and
 * choice lists, selects the saved pick and shows one slot per shorthand step with its matched
 * section. Changing the pick, matching a slot or resetting rebuilds the slots through the
 * shorthand service, then recomputes the unused sections, the changed flag and the try lines.
 * Every load, choice and reset takes a new number from _generation and drops its result if a newer
 * one started while it awaited. The try box does the same with its own counter. A culture change
 * waits for the last started task and reloads, carrying any unsaved pick over as pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.BuiltInSchemes;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Shorthand;
using rallezo.Services.InstrumentsAndSections;
using ReactiveUI;
using Splat;

namespace rallezo.ViewModels.Settings.Ensemble;

/// <summary>The Ensemble tab's shorthand card (§6).
///
/// The picker, one read slot per matched step. <see cref="Change"/> carries an edited pick out to be
/// saved. Any edit raises <see cref="IsChanged"/>, which is what flips the first-use prompt.</summary>
public sealed class ShorthandViewModel : ReactiveObject, IDisposable
{
    private readonly IShorthandService _shorthandService;
    private readonly ISectionsService _sectionsService;
    private readonly TranslationSource _translationSource;
    private readonly ILogger<ShorthandViewModel> _logger;
    private readonly IDisposable _relabelling;

    /// <summary>
    /// Set only when a load shows the card; later choices, suggestions and try calls all read it.
    /// </summary>
    private Guid _ensembleId;
    /// <summary>
    /// The last fetched shorthand: the baseline UpdateChanged compares against, and the source of
    /// the own entry's and the saved key's slots.
    /// </summary>
    private EnsembleShorthand? _saved;
    /// <summary>
    /// True while a load sets SelectedChoice itself, so the setter does not start ChooseAsync for
    /// slots the load fills in on its own.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Raised by every load, choice, reset and Dispose; an async step that finds it has moved on
    /// after an await throws its result away.
    /// </summary>
    private int _generation;

    //The try box keeps its own generation. A card shared across ensembles must throw away a stale reply from
    //the ensemble it no longer shows, and the box, as one tab-wide panel, does the same.
    private int _tryGeneration;
    private bool _isShown;
    private bool _isUnsaved;
    private bool _canChoose;
    private bool _canMatch;
    private ShorthandChoice? _selectedChoice;
    private bool _isChanged;

    //Never faulted: a faulted task awaited by a relabel would rethrow there.
    private Task _busy = Task.CompletedTask;

    public ObservableCollection<ShorthandChoice> Choices { get; } = [];
    public ObservableCollection<ShorthandSlotViewModel> Slots { get; } = [];
    /// <summary>
    /// Rebuilt on each load with NotUsed first; slots, the unused line and try names all look
    /// sections up here.
    /// </summary>
    public IReadOnlyList<ShorthandSectionChoice> SectionChoices { get; private set; } = [];

    private string _unusedSections = "";

    public ObservableCollection<ShorthandTryLine> TryLines { get; } = [];

    public ShorthandViewModel(IShorthandService shorthandService, ISectionsService sectionsService, TranslationSource translationSource, ILogger<ShorthandViewModel> logger)
    {
        _shorthandService = shorthandService;
        _sectionsService = sectionsService;
        _translationSource = translationSource;
        _logger = logger;
        // A first label, so bindings have a value before any load; each load replaces it in the
        // current language.
        NotUsed = new ShorthandSectionChoice(Guid.Empty, translationSource["ShorthandNotUsed"]);

        //Everything the Settings screen holds is static XAML, so only strings this class builds -- keys
        //from the language files, section names -- need re-reading, by the path that first built them.
        _relabelling = translationSource.WhenAnyValue(t => t.CurrentCulture).Skip(1).ObserveOn(RxSchedulers.MainThreadScheduler)
                                        .Subscribe(async void (_) => await RelabelAsync());

        //A rebuild first, as a choice, and a detached task, so its Reset does not throw out reentry.
        ResetMatchesCommand = ReactiveCommand.CreateFromTask(() => Started(ResetMatchesAsync(++_generation)), this.WhenAnyValue(vm => vm.CanMatch));

        //TryText is raised per keystroke, so it passes through RefreshTryAsync's generation check. Throttle
        //keeps a rebuild from firing for keys still being typed.
        this.WhenAnyValue(vm => vm.TryText)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async void (_) => await RefreshTryAsync());
    }

    /// <summary>The section choice for a slot left unmatched.</summary>
    public ShorthandSectionChoice NotUsed { get; private set; }

    /// <summary>
    /// True only for a saved ensemble; the try box and relabelling do nothing while it is false.
    /// </summary>
    public bool IsShown
    {
        get => _isShown;
        private set => this.RaiseAndSetIfChanged(ref _isShown, value);
    }

    /// <summary>An ensemble not saved yet: the card stays hidden until it is.</summary>
    public bool IsUnsaved
    {
        get => _isUnsaved;
        private set => this.RaiseAndSetIfChanged(ref _isUnsaved, value);
    }

    /// <summary>
    /// Copied from the saved shorthand on each load; while false, Change stays null and a pending
    /// pick is not put back.
    /// </summary>
    public bool CanChoose
    {
        get => _canChoose;
        private set => this.RaiseAndSetIfChanged(ref _canChoose, value);
    }

    /// <summary>
    /// Enables ResetMatchesCommand; set from the saved shorthand on load, and on a later choice
    /// only when CanChoose holds and the catalogue entry is choosable.
    /// </summary>
    public bool CanMatch
    {
        get => _canMatch;
        private set => this.RaiseAndSetIfChanged(ref _canMatch, value);
    }

    public ShorthandChoice? SelectedChoice
    {
        get => _selectedChoice;
        set
        {
            // Null and the current pick are ignored, so clearing the picker or picking the same
            // entry starts no rebuild; the two computed properties are raised by hand.
            if (value == null || value == _selectedChoice) return;
            this.RaiseAndSetIfChanged(ref _selectedChoice, value);
            this.RaisePropertyChanged(nameof(HasShorthand));
            this.RaisePropertyChanged(nameof(Example));
            // A fresh generation, so a slower earlier load or choice drops its slots in favour of
            // this one.
            if (!_loading) Started(ChooseAsync(++_generation, value));
        }
    }

    //A catalogue choice, or the saved ensemble's own, is a shorthand; None is not.
    public bool HasShorthand => SelectedChoice?.Key != null || (SelectedChoice?.IsOwn ?? false);

    /// <summary>The chosen shorthand's example, worded for the card; empty when it has none.</summary>
    public string Example
    {
        get
        {
            if (SelectedChoice is { Example.Length: > 0 } c) return _translationSource.GetStringWithLiteralArguments("ShorthandExample", c.Example);
            return "";
        }
    }

    /// <summary>Sections with no shorthand row, for the "no part in the shorthand" line (§6.2.5). Empty hides it.</summary>
    public string UnusedSections
    {
        get => _unusedSections;
        private set => this.RaiseAndSetIfChanged(ref _unusedSections, value);
    }

    public bool IsChanged
    {
        get => _isChanged;
        private set => this.RaiseAndSetIfChanged(ref _isChanged, value);
    }

    //Never null: bound two-way, and the box's TextChanged can fire with no text.
    private string _tryText = "";
    public string TryText
    {
        get => _tryText;
        set => this.RaiseAndSetIfChanged(ref _tryText, value ?? "");
    }

    /// <summary>What Save and the Save span in the first-use window carry: null when there is nothing to
    /// save -- no change, or one with no catalogue that can be chosen.</summary>
    public ShorthandChange? Change
    {
        get
        {
            // Example: picking another catalogue entry sets IsChanged, so Change carries its key
            // and one section id per slot in slot order, Guid.Empty for an unmatched slot; None
            // carries a null key and no matches.
            if (!IsChanged || !CanChoose) return null;
            return new ShorthandChange(
                _ensembleId,
                SelectedChoice?.Key,
                SelectedChoice?.Key != null ? Matches() : Array.Empty<Guid>());
        }
    }

    //The first-use window's wording turns on this: a save that replaces a saved shorthand.
    public bool ReplacesSaved => Change != null && _saved is { HasShorthand: true };

    /// <summary>Matching again, for someone who has made their own arrangement and wants it back.</summary>
    public ReactiveCommand<Unit, Unit> ResetMatchesCommand { get; }

    /// <summary>Shows the ensemble's shorthand, or clears the card when it is null.
    ///
    /// <para><paramref name="pending"/> reapplies an unsaved pick after a rebuild, keeping the form open for
    /// the ensemble being named.</para></summary>
    public Task LoadAsync(Guid? ensembleId, bool isUnsaved, ShorthandChange? pending = null) => Started(LoadAsync(++_generation, ensembleId, isUnsaved, pending));

    /// <summary>
    /// Clears the card before the first await, so a hidden or switched card never keeps the
    /// previous ensemble's slots; a null or unsaved ensemble stops there with the card empty.
    /// </summary>
    private async Task LoadAsync(int generation, Guid? ensembleId, bool isUnsaved, ShorthandChange? pending)
    {
        IsUnsaved = ensembleId != null && isUnsaved;
        IsShown = ensembleId != null && !isUnsaved;
        Slots.Clear();
        TryLines.Clear();
        IsChanged = false;
        CanMatch = false;
        Choices.Clear();

        if (!IsShown) return;
        _ensembleId = ensembleId!.Value;

        var saved = await _shorthandService.GetForEnsembleAsync(_ensembleId);
        // A newer load or choice started while this one awaited, and its result wins.
        if (generation != _generation) return;
        _saved = saved;

        //The labels for the building language, and the language any section ordering needs read once.
        NotUsed = new ShorthandSectionChoice(Guid.Empty, _translationSource["ShorthandNotUsed"]);
        var culture = _translationSource.CurrentCulture;
        // Only Ensemble-role sections can take a slot, in display order; NotUsed heads the list,
        // so it is the first option of every slot.
        var sections = _sectionsService.GetSections(_ensembleId).Where(s => s.Role == Domain.Entities.SectionRole.None).OrderBy(s => s.SectionDisplayIndex).ToList();
        var choices = new List<ShorthandSectionChoice> { NotUsed };
        choices.AddRange(sections.Select(s => new ShorthandSectionChoice(s.Id, s.GetName(culture).Name)));
        SectionChoices = choices;

        //Quiet, because each lands a slot list this load then replaces with the real one (§6.2.2).
        _loading = true;
        try
        {
            //None stays first for every row, whatever the engine offers (§6.1).
            Choices.Clear();
            Choices.Add(new ShorthandChoice(null, _translationSource["ShorthandNone"], ""));

            //A saved system the software does not keep stays offered, so a save can leave things alone (§6.2.3).
            if (saved != null && saved.HasShorthand && saved.CatalogueKey == null)
                Choices.Add(new ShorthandChoice(null, saved.Name, "", IsOwn: true));

            foreach (var entry in _shorthandService.Catalogue)
                Choices.Add(new ShorthandChoice(entry.Key, entry.Name, entry.Example));
            // A saved key the catalogue does not list is still added, with the catalogue's example
            // when Find has one, so the saved pick can be selected.
            if (saved.CatalogueKey is { } savedKey && Choices.All(c => c.Key != savedKey))
                Choices.Add(new ShorthandChoice(savedKey, saved.Name, ShorthandCatalogue.Find(savedKey)?.Example ?? ""));

            CanChoose = saved.CanChoose;
            _selectedChoice = null;
            // A saved catalogue key selects its entry, no shorthand selects None, and a shorthand
            // without a key selects the own entry added above.
            var initial = saved is { HasShorthand: true, CatalogueKey: { } key } ? Choices.First(c => c.Key == key) : saved is { HasShorthand: false } ? Choices[0] : Choices.First(c => c.IsOwn);
            SelectedChoice = initial;
        }
        finally
        {
            _loading = false;
        }

        // Set here because the selection above ran with ChooseAsync suppressed.
        CanMatch = saved!.CanMatch;

        // Saved matches are never flagged as guesses.
        if (!await ShowSlotsAsync(generation, saved.Slots, saved.Matches.Select(id => new ShorthandMatch(id, false)).ToArray())) return;

        //A pending pick is put back over the saved one, with its own matches.
        if (pending != null && CanChoose)
        {
            _loading = true;
            try
            {
                // Example: a pending pick of None has a null key and finds Choices[0], never the
                // own entry. Under _loading this only moves the picker; the slots come next from
                // the pending matches.
                SelectedChoice = Choices.First(c => c.Key == pending.CatalogueKey && !c.IsOwn);
            }
            finally
            {
                _loading = false;
            }
            var entry = ShorthandCatalogue.Find(pending.CatalogueKey);
            CanMatch = entry is { IsChoosable: true };

            var slots = ShorthandCatalogue.Find(pending.CatalogueKey)?.Slots ?? [];
            if (!await ShowSlotsAsync(generation, slots, pending.Matches.Select(id => new ShorthandMatch(id, false)).ToArray())) return;
            UpdateChanged();
        }

        // Last, so the try box reads the final slots.
        await RefreshTryAsync();
    }

    /// <summary>
    /// Returns the task unchanged to the caller, but stores a continuation that swallows its fault
    /// or cancellation, so RelabelAsync can await the last started task without rethrowing.
    /// </summary>
    private Task Started(Task task)
    {
        _busy = task.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return task;
    }

    private async Task RelabelAsync()
    {
        if (!IsShown) return;
        //Waits for any running load or choice to finish first.
        await _busy;
        // Checked again because the awaited task may have hidden the card.
        if (!IsShown) return;
        try
        {
            // Change is read before the reload starts, so an unsaved pick is captured before the
            // load clears IsChanged and comes back as pending; isUnsaved is false since only a
            // shown card gets here.
            await LoadAsync(_ensembleId, false, Change);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not show the shorthand of ensemble {EnsembleId} in another language.", _ensembleId);
        }
    }

    /// <summary>
    /// Started from the SelectedChoice setter without being awaited, so a failure is logged here.
    /// </summary>
    private async Task ChooseAsync(int generation, ShorthandChoice choice)
    {
        try
        {
            await ShowChoiceAsync(generation, choice);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not show shorthand {Key} for ensemble {EnsembleId}.", choice.Key, _ensembleId);
        }
    }

    /// <summary>Shows a choice's slots: the saved ensemble's own read, or the catalogue's template.</summary>
    private async Task ShowChoiceAsync(int generation, ShorthandChoice choice)
    {
        // Set before the awaits so the reset command follows the new pick at once.
        CanMatch = CanChoose && ShorthandCatalogue.Find(choice.Key) is { IsChoosable: true };
        bool shown;
        // None shows no slots and the own entry shows the saved read; going back to the saved
        // catalogue key restores the saved slots and matches instead of asking the engine again.
        if (choice.Key == null)
            shown = await ShowSlotsAsync(generation, !choice.IsOwn ? [] : _saved!.Slots, choice.IsOwn ? _saved!.Matches.Select(id => new ShorthandMatch(id, false)).ToArray() : []);
        else if (choice.Key == _saved?.CatalogueKey)
            shown = await ShowSlotsAsync(generation, _saved.Slots, _saved.Matches.Select(id => new ShorthandMatch(id, false)).ToArray());
        else
            shown = await ShowSuggestedAsync(generation, choice.Key);
        // False means a newer generation replaced this one and owns the flags and try lines.
        if (!shown) return;

        UpdateChanged();
        await RefreshTryAsync();
    }

    /// <summary>Rebuilds every matching from the engine without changing the choice (§6.2.1).</summary>
    private async Task ResetMatchesAsync(int generation)
    {
        var key = SelectedChoice?.Key;

        // None offers no matching, so there is nothing to rebuild.
        if (key == null || !await ShowSuggestedAsync(generation, key)) return;

        UpdateChanged();
        await RefreshTryAsync();
    }

    private async Task<bool> ShowSuggestedAsync(int generation, string key)
    {
        var matches = await _shorthandService.SuggestMatchesAsync(key, _ensembleId);
        // Checked right after the service call as well as inside ShowSlotsAsync, so a stale
        // suggestion does not go on to resolve slot names.
        return generation == _generation && await ShowSlotsAsync(generation, ShorthandCatalogue.Find(key)!.Slots, matches);
    }

    //Resolved, names and all, before the collection is touched, so a superseded load leaves it alone.
    private async Task<bool> ShowSlotsAsync(int generation, IReadOnlyList<ShorthandSlot> slots, IReadOnlyList<ShorthandMatch> matches)
    {
        var shown = new List<ShorthandSlotViewModel>();
        foreach (var slot in slots)
        {
            // Matches are indexed by slot.Index. Example: three slots and two matches leave the
            // third slot NotUsed.
            var match = slot.Index < matches.Count ? matches[slot.Index] : new ShorthandMatch(Guid.Empty, false);
            // An id not in SectionChoices, Guid.Empty included, falls back to NotUsed, and a guess
            // flag is kept only for a listed section.
            var section = SectionChoices.FirstOrDefault(c => c.Id == match.SectionId) ?? NotUsed;
            shown.Add(new ShorthandSlotViewModel(this, slot, await SlotNameAsync(slot), Where(slot), section, match.IsGuess && section != NotUsed));
        }
        if (generation != _generation) return false;

        Slots.Clear();
        foreach (var slot in shown) Slots.Add(slot);
        UpdateUnusedSections();
        return true;
    }

    //So one section takes at most one slot (§6.2.5).
    internal void OnMatched(ShorthandSlotViewModel matched)
    {
        // Example: matching slot 2 to a section slot 0 already holds clears slot 0 to NotUsed;
        // NotUsed itself may sit on any number of slots.
        if (matched.Section != NotUsed)
            foreach (var other in Slots.Where(s => s != matched && s.Section == matched.Section))
                other.Clear(NotUsed);

        UpdateUnusedSections();
        UpdateChanged();
        // Not awaited; RefreshTryAsync logs its own service failures and drops stale replies
        // through _tryGeneration.
        RefreshTryAsync();
    }

    /// <summary>
    /// One id per slot in slot order, Guid.Empty for an unmatched slot; Change saves this order and
    /// UpdateChanged compares it.
    /// </summary>
    private IReadOnlyList<Guid> Matches() => Slots.Select(s => s.Section.Id).ToArray();

    private void UpdateUnusedSections()
    {
        var used = Slots.Select(s => s.Section.Id).ToHashSet();
        var unused = SectionChoices.Where(c => c != NotUsed && !used.Contains(c.Id)).Select(c => c.Name).ToArray();
        // Example: sections Violins, Cellos and Brass with only Violins matched give "Cellos ·
        // Brass"; with all matched the string is empty, which hides the line.
        UnusedSections = unused.Length == 0 ? "" : string.Join(" · ", unused);
    }

    private void UpdateChanged()
    {
        // Selecting the own entry is never a change. None counts only when a shorthand was saved,
        // and a catalogue pick counts when its key or any slot's section differs from the saved
        // ones. Before a load has fetched, _saved is null and nothing counts.
        IsChanged = _saved != null && (SelectedChoice is { IsOwn: false } choice
                                           ? (choice.Key == null ? _saved.HasShorthand : choice.Key != _saved.CatalogueKey || !Matches().SequenceEqual(_saved.Matches))
                                           : false);
    }

    /// <summary>Runs the box's current text through the chosen shorthand and the matches on screen.</summary>
    public async Task RefreshTryAsync()
    {
        // Taken first, so a call that started earlier and is still awaiting the service drops its
        // reply.
        var generation = ++_tryGeneration;

        // Cleared before the checks, so hiding the card, emptying the box or choosing None leaves
        // no stale lines.
        TryLines.Clear();
        if (!IsShown || string.IsNullOrWhiteSpace(TryText) || !HasShorthand) return;

        IReadOnlyList<ReadGroup> lines;
        try
        {
            // The own entry has no key, so it passes null for both the key and the matches.
            lines = SelectedChoice.Key is { } key
                        ? await _shorthandService.TryAsync(_ensembleId, key, Matches(), TryText)
                        : await _shorthandService.TryAsync(_ensembleId, null, null, TryText);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not try shorthand text for ensemble {EnsembleId}.", _ensembleId);
            return;
        }
        if (generation != _tryGeneration) return;

        // Built after the reply, so names come from the SectionChoices of the load showing now.
        var names = SectionChoices.ToDictionary(c => c.Id, c => c.Name);
        foreach (var group in lines) TryLines.Add(TryLine(group, names));
    }

    /// <summary>One try line: the sections a group reads to, with their player counts, and a count of the
    /// players left out.</summary>
    private ShorthandTryLine TryLine(ReadGroup group, IReadOnlyDictionary<Guid, string> names)
    {
        // A group with no segment is text the shorthand did not read; it is shown as extra and
        // flagged.
        if (group.Segment == null)
            return new ShorthandTryLine(group.Text, _translationSource["ShorthandTryExtra"], true);

        // Example: allocations Violins 4, Guid.Empty 2 and Cellos 0 give "Violins 4" then the
        // ignored note for 2, flagged; a section id missing from names shows as "?".
        var parts = group.Allocations.Where(a => a.PlayerCount > 0 && a.SectionId != Guid.Empty)
                         .Select(a => $"{names.GetValueOrDefault(a.SectionId, "?")} {a.PlayerCount}")
                         .ToArray();

        //A section the chosen shorthand has no slot for is left out, and counted (§6.3.2).
        var ignored = group.Allocations.Where(a => a.SectionId == Guid.Empty && a.PlayerCount > 0).Sum(a => a.PlayerCount);
        var result = string.Join(" · ", parts);
        if (ignored > 0)
        {
            var note = _translationSource.GetStringWithLiteralArguments("ShorthandTryIgnored", ignored.ToString());
            result = result.Length == 0 ? note : result + " · " + note;
        }
        // A group with nothing allocated and nothing ignored shows a dash rather than an empty
        // cell.
        return new ShorthandTryLine(group.Text, result.Length == 0 ? "–" : result, ignored > 0);
    }

    //The name of the section a slot came from: the listed name for the ensemble's own shorthand, otherwise
    //the section's own name.
    private async Task<string> SlotNameAsync(ShorthandSlot slot)
    {
        var fromChoices = SectionChoices.FirstOrDefault(c => c.Id == slot.SourceSectionId)?.Name;
        // The listed name wins only for the own choice. Otherwise the section is fetched by id,
        // and a missing section, or one with no names, reads "?".
        if (fromChoices != null && SelectedChoice?.IsOwn == true) return fromChoices;
        var section = await _sectionsService.GetSection(slot.SourceSectionId);
        return section?.Names is { Count: > 0 } ? section.GetName(_translationSource.CurrentCulture).Name : "?";
    }

    private string Where(ShorthandSlot slot)
    {
        // Indexes are zero-based, so one is added for display: GroupIndex 0 with Position 2 reads
        // as group 1, place 3. Count and digit vectors not located by position fall to the last
        // arm.
        return slot.Kind switch
        {
            SegmentKind.CountVector or SegmentKind.DigitVector when slot.Locator == LocatorKind.Positional => _translationSource.GetStringWithLiteralArguments("ShorthandSlotGroupNumber", (slot.GroupIndex + 1).ToString(), (slot.Position + 1).ToString()),
            SegmentKind.StringsVector => _translationSource.GetStringWithLiteralArguments("ShorthandSlotStrings", (slot.Position + 1).ToString()),
            SegmentKind.CompoundPattern => _translationSource.GetStringWithLiteralArguments("ShorthandSlotCombined", (slot.Position + 1).ToString()),
            _ => slot.Locator == LocatorKind.Keyword ? _translationSource["ShorthandSlotKeyword"] : _translationSource.GetStringWithLiteralArguments("ShorthandSlotGroup", (slot.GroupIndex + 1).ToString())
        };
    }

    public void Dispose()
    {
        // Ends the culture subscription, so a language change no longer reloads this card.
        _relabelling.Dispose();

        // Makes any load still running stale.
        _generation++;
    }
}
