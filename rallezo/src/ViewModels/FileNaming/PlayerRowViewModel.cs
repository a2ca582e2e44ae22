/*
 * Shows one player row that mirrors state pushed in by its owning SectionPlayersViewModel and
 * sends every edit back to that owner by row index, without changing the model itself. The owner
 * calls Update to refresh the name, numbering, overdub, combine flag and instruments, and the
 * _updating flag keeps the setters from echoing those values back. Commands built in the
 * constructor call owner methods with Index, and the step commands take their enabled state from
 * the Can* flags that Update sets. The row also tracks which instrument editor is open by index,
 * shifting that index across removals and moves so it survives each rebuild of Instruments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// One row in the player list: the computed number, the default name and the
/// optional custom name, with its own editing state.
/// </summary>
public class PlayerRowViewModel : ReactiveObject, IMovableItems
{
    /// <summary>
    /// The owner holds the data: every edit goes through it keyed by Index, and it then calls
    /// Update to refresh this row.
    /// </summary>
    private readonly SectionPlayersViewModel _owner;
    /// <summary>
    /// True only while Update runs; setters check it so values copied from the model are not sent
    /// back to the owner as new edits.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Null means the player has no custom name; it is set only from the spec in Update, never from
    /// the draft.
    /// </summary>
    private string? _customName;
    /// <summary>
    /// Position in Instruments of the open editor, kept as an index rather than a view model
    /// because Update replaces every PlayerInstrumentViewModel.
    /// </summary>
    private int? _selectedInstrumentIndex;

    /// <summary>
    /// Index is fixed for the row's lifetime, so every command below captures a stable position.
    /// </summary>
    public PlayerRowViewModel(SectionPlayersViewModel owner, int index)
    {
        _owner = owner;
        Index = index;
        RemoveCommand = ReactiveCommand.Create(() => _owner.RemovePlayer(Index));
        PickInstrumentCommand = ReactiveCommand.Create<InstrumentChoice>(PickInstrument);
        // Inserting at Index places the new player before this one, after the previous player; the
        // next command inserts at Index + 1, after this one.
        InsertAfterPreviousCommand = ReactiveCommand.Create(() => _owner.InsertPlayer(Index));
        InsertAfterCommand = ReactiveCommand.Create(() => _owner.InsertPlayer(Index + 1));
        // The canExecute observables follow the Can* properties that Update sets, so the step
        // buttons enable and disable with the owner's numbering.
        IncrementFileNumberCommand = ReactiveCommand.Create(() => _owner.IncrementFileNumber(Index),
            this.WhenAnyValue(x => x.CanIncrementFileNumber));
        DecrementFileNumberCommand = ReactiveCommand.Create(() => _owner.DecrementFileNumber(Index),
            this.WhenAnyValue(x => x.CanDecrementFileNumber));
        IncrementLetterCommand = ReactiveCommand.Create(() => _owner.IncrementLetter(Index),
            this.WhenAnyValue(x => x.CanIncrementLetter));
        DecrementLetterCommand = ReactiveCommand.Create(() => _owner.DecrementLetter(Index),
            this.WhenAnyValue(x => x.CanDecrementLetter));
        StartRenameCommand = ReactiveCommand.Create(StartRename);
        ApplyRenameCommand = ReactiveCommand.Create(ApplyRename);
        CancelRenameCommand = ReactiveCommand.Create(() => { IsRenaming = false; });
        // Closes the editor first, then passes null so the owner drops the custom name.
        ClearCustomNameCommand = ReactiveCommand.Create(() =>
        {
            IsRenaming = false;
            _owner.SetCustomName(Index, null);
        });
    }

    public int Index { get; }
    public ObservableCollection<PlayerInstrumentViewModel> Instruments { get; } = new();

    /// <summary>
    /// One-based display number: Index 0 shows "1".
    /// </summary>
    public string Number => (Index + 1).ToString();

    private string _name = "";
    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public bool HasCustomName => _customName is not null;

    private bool _isRenaming;
    public bool IsRenaming
    {
        get => _isRenaming;
        set => this.RaiseAndSetIfChanged(ref _isRenaming, value);
    }

    private string _customNameDraft = "";
    public string CustomNameDraft
    {
        get => _customNameDraft;
        // A null from the binding is stored as an empty string, so the draft is never null.
        set => this.RaiseAndSetIfChanged(ref _customNameDraft, value ?? "");
    }

    public ReactiveCommand<Unit, Unit> StartRenameCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyRenameCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelRenameCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearCustomNameCommand { get; }

    private void StartRename()
    {
        // Seeds the editor with the existing custom name, else the default name, so applying
        // unchanged text keeps the current label.
        CustomNameDraft = _customName ?? Name;
        IsRenaming = true;
    }

    private void ApplyRename()
    {
        IsRenaming = false;
        // Sends the draft as it stands, even when empty or equal to Name; the row learns the
        // outcome only through the next Update.
        _owner.SetCustomName(Index, CustomNameDraft);
    }

    public IReadOnlyList<InstrumentChoice> InstrumentChoices => _owner.InstrumentChoices;

    private PlayerInstrumentViewModel? _selectedInstrument;
    /// <summary>
    /// The instrument whose editor is open.
    /// </summary>
    public PlayerInstrumentViewModel? SelectedInstrument
    {
        get => _selectedInstrument;
        private set
        {
            // HasSelectedInstrument is derived from this value, so it is raised by hand alongside
            // it.
            this.RaiseAndSetIfChanged(ref _selectedInstrument, value);
            this.RaisePropertyChanged(nameof(HasSelectedInstrument));
        }
    }

    public bool HasSelectedInstrument => SelectedInstrument is not null;

    /// <summary>Opens (or, when already selected, closes) the editor of one instrument.</summary>
    internal void Select(int instrumentIndex)
    {
        // Selecting the open index again closes it: with 2 open, Select(2) gives null, while
        // Select(1) moves the editor to 1.
        _selectedInstrumentIndex = _selectedInstrumentIndex == instrumentIndex ? null : instrumentIndex;
        ShowSelection();
        // Only one card of the whole list keeps an instrument editor open.
        if (_selectedInstrumentIndex is not null)
            _owner.CloseInstrumentEditorsExcept(this);
    }

    internal void CloseInstrumentEditor()
    {
        // Clears the selection without notifying the owner, so closing this row's editor triggers
        // no further closing.
        _selectedInstrumentIndex = null;
        ShowSelection();
    }

    private void ShowSelection()
    {
        // Drops an index left past the end after instruments shrink: index 3 with 3 instruments
        // becomes null.
        if (_selectedInstrumentIndex is { } selected && selected >= Instruments.Count)
            _selectedInstrumentIndex = null;
        foreach (var instrument in Instruments)
            instrument.IsSelected = instrument.Index == _selectedInstrumentIndex;
        // Derives the selected view model from the IsSelected flags just set, giving null when
        // nothing matches.
        SelectedInstrument = Instruments.FirstOrDefault(i => i.IsSelected);
    }

    private string _instrumentSearch = "";
    /// <summary>
    /// Search text of the player's instrument box.
    /// </summary>
    public string InstrumentSearch
    {
        get => _instrumentSearch;
        set => this.RaiseAndSetIfChanged(ref _instrumentSearch, value);
    }

    public ReactiveCommand<InstrumentChoice, Unit> PickInstrumentCommand { get; }

    private void PickInstrument(InstrumentChoice? highlighted)
    {
        // Picks the highlighted entry, or, when nothing is highlighted, the first entry
        // matching the search text.
        var search = InstrumentSearch?.Trim() ?? "";
        // With no highlight, search "fl" picks the first choice whose SearchText contains "fl"
        // ignoring case; a blank search with no highlight picks nothing.
        var choice = highlighted
            ?? (search.Length == 0 ? null
                : InstrumentChoices.FirstOrDefault(c =>
                    c.SearchText.Contains(search, StringComparison.CurrentCultureIgnoreCase)));
        if (choice is null)
            return;
        // A pick arriving during Update is ignored, so a refresh cannot add instruments.
        if (_updating)
            return;
        _owner.AddInstrument(Index, choice);
        // The search box is cleared only after an instrument was actually added.
        InstrumentSearch = "";
    }

    /// <summary>Removes one instrument from this player's combination and keeps the selection.</summary>
    internal void RemoveInstrument(int instrumentIndex)
    {
        // Keeps the editor on the same instrument after a removal: with 3 selected, removing 1
        // makes it 2; removing the selected entry closes the editor; lower indices stay.
        if (_selectedInstrumentIndex is { } selected)
            _selectedInstrumentIndex = selected == instrumentIndex
                ? null
                : selected > instrumentIndex ? selected - 1 : selected;
        _owner.RemoveInstrument(Index, instrumentIndex);
    }

    /// <summary>
    /// Moves one instrument within this player's combination, keeping the open editor on
    /// the moved entry.
    /// </summary>
    internal void MoveInstrument(int from, int to)
    {
        // Same-place and out-of-range moves are ignored here, before the owner is called.
        if (from == to || from < 0 || to < 0 || from >= Instruments.Count || to >= Instruments.Count)
            return;
        // Shifts the selection like a list move: from 1 to 3 turns selected 2 into 1; from 3 to 1
        // turns selected 2 into 3; the moved entry itself follows to its new index.
        if (_selectedInstrumentIndex is { } selected)
            _selectedInstrumentIndex = selected == from ? to
                : from < selected && selected <= to ? selected - 1
                : to <= selected && selected < from ? selected + 1
                : selected;
        _owner.MoveInstrument(Index, from, to);
    }

    /// <summary>
    /// Reordering through IMovableItems takes the same selection-keeping path as MoveInstrument.
    /// </summary>
    void IMovableItems.MoveItem(int from, int to) => MoveInstrument(from, to);

    internal void SetInstrumentNumber(int instrumentIndex, int? number)
        => _owner.SetInstrumentNumber(Index, instrumentIndex, number);

    internal void SetInstrumentDesignation(int instrumentIndex, PartDesignation designation)
        => _owner.SetInstrumentDesignation(Index, instrumentIndex, designation);

    internal void SetInstrumentSubNumber(int instrumentIndex, int subNumber)
        => _owner.SetInstrumentSubNumber(Index, instrumentIndex, subNumber);

    /// <summary>
    /// Lets code in the same assembly tell whether the row is being refreshed by Update.
    /// </summary>
    internal bool IsUpdating => _updating;

    private decimal? _overdubNumber;
    public decimal? OverdubNumber
    {
        get => _overdubNumber;
        set
        {
            // Zero toggles the fraction: it clears an existing number, or starts at 1.
            if (value == 0)
                value = _overdubNumber.HasValue ? null : (decimal?)1;
            // Skipping equal values avoids a notification and an owner call when nothing changed.
            if (value == _overdubNumber)
                return;
            this.RaiseAndSetIfChanged(ref _overdubNumber, value);
            if (!_updating)
                _owner.SetOverdub(Index, value is > 0 ? (int)value.Value : null);
        }
    }

    private string _fileNumber = "";
    public string FileNumber
    {
        get => _fileNumber;
        private set => this.RaiseAndSetIfChanged(ref _fileNumber, value);
    }

    private bool _canIncrementFileNumber;
    public bool CanIncrementFileNumber
    {
        get => _canIncrementFileNumber;
        private set => this.RaiseAndSetIfChanged(ref _canIncrementFileNumber, value);
    }

    private bool _canDecrementFileNumber;
    public bool CanDecrementFileNumber
    {
        get => _canDecrementFileNumber;
        private set => this.RaiseAndSetIfChanged(ref _canDecrementFileNumber, value);
    }

    public ReactiveCommand<Unit, Unit> IncrementFileNumberCommand { get; }
    public ReactiveCommand<Unit, Unit> DecrementFileNumberCommand { get; }

    private string _letter = "";
    public string Letter
    {
        get => _letter;
        private set
        {
            this.RaiseAndSetIfChanged(ref _letter, value);
            // LetterText is derived from Letter, so it is raised together with it.
            this.RaisePropertyChanged(nameof(LetterText));
        }
    }

    /// <summary>Letter pill text: a dash when the player has no letter.</summary>
    public string LetterText => Letter.Length > 0 ? Letter : "–";

    private bool _canIncrementLetter;
    public bool CanIncrementLetter
    {
        get => _canIncrementLetter;
        private set => this.RaiseAndSetIfChanged(ref _canIncrementLetter, value);
    }

    private bool _canDecrementLetter;
    public bool CanDecrementLetter
    {
        get => _canDecrementLetter;
        private set => this.RaiseAndSetIfChanged(ref _canDecrementLetter, value);
    }

    public ReactiveCommand<Unit, Unit> IncrementLetterCommand { get; }
    public ReactiveCommand<Unit, Unit> DecrementLetterCommand { get; }

    /// <summary>Ensemble-wide overdub abbreviation shown next to the fraction field.</summary>
    public string OverdubAbbreviation => _owner.OverdubAbbreviation;

    private bool _canCombineWithPrevious;
    /// <summary>
    /// The player can be combined with the preceding player.
    /// </summary>
    public bool CanCombineWithPrevious
    {
        get => _canCombineWithPrevious;
        private set => this.RaiseAndSetIfChanged(ref _canCombineWithPrevious, value);
    }

    private bool _combinedWithPrevious;
    public bool CombinedWithPrevious
    {
        get => _combinedWithPrevious;
        set
        {
            // Notifications and the owner call happen only on a real change.
            if (value == _combinedWithPrevious)
                return;
            this.RaiseAndSetIfChanged(ref _combinedWithPrevious, value);
            this.RaisePropertyChanged(nameof(StartsPart));
            this.RaisePropertyChanged(nameof(NumberRow));
            this.RaisePropertyChanged(nameof(CombineTooltip));
            // Update sets this from the spec, and the guard keeps that value from being written
            // back to the owner.
            if (!_updating)
                _owner.SetCombinedWithPrevious(Index, value);
        }
    }

    public string CombineTooltip =>
        _owner.Translate(CombinedWithPrevious
            ? "SplitFromPlayerAboveTooltip"
            : "CombineWithPlayerAboveTooltip");

    private bool _isLast;
    /// <summary>
    /// Last player of the section.
    /// </summary>
    public bool IsLast
    {
        get => _isLast;
        internal set => this.RaiseAndSetIfChanged(ref _isLast, value);
    }

    /// <summary>The player starts a new part: it is not combined with the player above.</summary>
    public bool StartsPart => !CombinedWithPrevious;

    /// <summary>Grid row of the number: 1 when combined with the player above, else 0.</summary>
    public int NumberRow => CombinedWithPrevious ? 1 : 0;

    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
    public ReactiveCommand<Unit, Unit> InsertAfterPreviousCommand { get; }
    public ReactiveCommand<Unit, Unit> InsertAfterCommand { get; }
    /// <summary>
    /// The first row has no player above it.
    /// </summary>
    public bool HasPrevious => Index > 0;

    internal void Update(PlayerSpec spec, string name, IReadOnlyList<PlayerInstrumentInfo> instruments,
        PlayerRowNumbering numbering)
    {
        // The try/finally resets _updating even if a setter throws; otherwise the row would
        // silently ignore every later edit.
        _updating = true;
        try
        {
            Name = name;
            // Written to the field directly, so the derived HasCustomName is raised by hand.
            _customName = spec.CustomName;
            this.RaisePropertyChanged(nameof(HasCustomName));
            FileNumber = numbering.FileNumber;
            CanIncrementFileNumber = numbering.CanIncrementFileNumber;
            CanDecrementFileNumber = numbering.CanDecrementFileNumber;
            Letter = numbering.Letter;
            CanIncrementLetter = numbering.CanIncrementLetter;
            CanDecrementLetter = numbering.CanDecrementLetter;
            // The abbreviation is ensemble-wide: refresh it on every update.
            this.RaisePropertyChanged(nameof(OverdubAbbreviation));
            this.RaisePropertyChanged(nameof(CombineTooltip));
            CanCombineWithPrevious = numbering.CanCombineWithPrevious;
            CombinedWithPrevious = spec.CombinedWithPrevious;
            // Written to the field, bypassing the setter's zero toggle and owner call, then raised
            // by hand.
            _overdubNumber = spec.Overdub?.Number;
            this.RaisePropertyChanged(nameof(OverdubNumber));
            // The choices come from the owner and may have changed since the last refresh.
            this.RaisePropertyChanged(nameof(InstrumentChoices));

            // Rebuilds every instrument view model with its index and the total count;
            // ShowSelection then reapplies the kept index to the new items, or drops it if it is
            // now out of range.
            Instruments.Clear();
            for (var i = 0; i < instruments.Count; i++)
                Instruments.Add(new PlayerInstrumentViewModel(this, i, instruments[i], instruments.Count));
            ShowSelection();
        }
        finally
        {
            _updating = false;
        }
    }
}
