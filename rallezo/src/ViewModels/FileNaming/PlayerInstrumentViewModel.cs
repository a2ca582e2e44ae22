/*
 * Represents one instrument slot of a player row, built from a PlayerInstrumentInfo snapshot.
 * Every value is fixed at construction, and so is each command's enabled state, given as a
 * constant observable. Commands compute the new value from that snapshot and hand it to the owning
 * PlayerRowViewModel by index, so a changed value can only reach the view through a new instance.
 * Designation is the one editable property, and it writes back to the row unless the row is in the
 * middle of an update.
 */
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming;

public class PlayerInstrumentViewModel : ReactiveObject
{
    private readonly PlayerRowViewModel _player;
    private rallezo.Services.InstrumentationParsing.Model.PartDesignation _designation;
    private bool _isSelected;

    public PlayerInstrumentViewModel(PlayerRowViewModel player, int index,
        PlayerInstrumentInfo info, int instrumentCount)
    {
        _player = player;
        Index = index;
        Label = info.Label;
        Number = info.Number;
        // The first slot is always treated as the main instrument.
        IsMain = index == 0;
        CanDesignate = info.CanDesignate;
        _designation = info.Designation;
        SubNumber = info.SubNumber;
        SubNumberText = info.SubNumberText;

        SelectCommand = ReactiveCommand.Create(() => player.Select(index));
        // Removal is disabled when this is the player's only instrument.
        RemoveCommand = ReactiveCommand.Create(() => player.RemoveInstrument(index), Observable.Return(instrumentCount > 1));
        // With no number, the base is 1 unless IsSinglePlayerPart is false, in which case it is 0.
        // So a null number becomes 2 in the first case, or 1 when IsSinglePlayerPart is false, and
        // 3 becomes 4. The command is disabled for a sequence-numbered slot that has no number.
        IncrementNumberCommand = ReactiveCommand.Create(
            () => player.SetInstrumentNumber(index, (info.Number ?? (info.IsSinglePlayerPart != false ? 1 : 0)) + 1),
            Observable.Return(!info.HasSequenceNumber || info.Number is not null));
        // 3 becomes 2, and 1 becomes null. A sequence-numbered slot needs a number above 1, so
        // this command never clears its number. Other slots only need some number set.
        DecrementNumberCommand = ReactiveCommand.Create(
            () => player.SetInstrumentNumber(index, info.Number is > 1 ? info.Number - 1 : null),
            Observable.Return(info.HasSequenceNumber ? info.Number is > 1 : info.Number is not null));
        // The letter counter stays within 0..26: increment is disabled at 26 (z) and decrement at
        // 0 (hidden).
        IncrementSubNumberCommand = ReactiveCommand.Create(
            () => player.SetInstrumentSubNumber(index, info.SubNumber + 1),
            Observable.Return(info.SubNumber < 26));
        DecrementSubNumberCommand = ReactiveCommand.Create(
            () => player.SetInstrumentSubNumber(index, info.SubNumber - 1),
            Observable.Return(info.SubNumber > 0));
    }

    public int Index { get; }

    public string Label { get; }

    public int? Number { get; }

    /// <summary>
    /// String form of <see cref="Number"/> for binding (e.g. app-command parameters), since AOT bindings prohibit implicit conversions.
    /// </summary>
    public string NumberText => Number?.ToString() ?? "";

    public bool HasNumber => Number is not null;

    /// <summary>
    /// Optional letter-suffix counter. 0 means hidden; 1..26 shows the corresponding letter
    /// as an appended sub-number (a/b/c/…/z).
    /// </summary>
    public int SubNumber { get; }

    /// <summary>Letter form of <see cref="SubNumber"/>, or "" when the sub-counter is hidden.</summary>
    public string SubNumberText { get; }

    /// <summary>True when the suffix segment should appear in the generated filename.</summary>
    public bool HasSubNumber => SubNumber > 0;

    public bool IsMain { get; }

    /// <summary>True when this instrument slot can carry an S/D designation.</summary>
    public bool CanDesignate { get; }

    /// <summary>
    /// The S/D designation as resolved by the user (or auto-resolved during initial load).
    /// </summary>
    public rallezo.Services.InstrumentationParsing.Model.PartDesignation Designation
    {
        get => _designation;
        set
        {
            // The early return skips both the change notification and the write-back when the
            // value is unchanged.
            if (value == _designation)
                return;
            this.RaiseAndSetIfChanged(ref _designation, value);
            // While the row is pushing values in, the new designation is only stored, so it is not
            // echoed back into the player.
            if (!_player.IsUpdating)
                _player.SetInstrumentDesignation(Index, value);
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        // Only code in the same assembly can change selection; the view reads it and selects
        // through SelectCommand.
        internal set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public ReactiveCommand<Unit, Unit> SelectCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
    public ReactiveCommand<Unit, Unit> IncrementNumberCommand { get; }
    public ReactiveCommand<Unit, Unit> DecrementNumberCommand { get; }
    public ReactiveCommand<Unit, Unit> IncrementSubNumberCommand { get; }
    public ReactiveCommand<Unit, Unit> DecrementSubNumberCommand { get; }
}
