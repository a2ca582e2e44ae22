/*
 * Holds one part's override of a section's print settings for a settings screen, and turns it back
 * into a PartPrintOverrideModel through ToModel. Each setting is a nullable field where null means
 * the value is read live from Section.SectionPrintModel. Each Is...Set toggle copies in the value
 * currently shown when switched on, and clears it when switched off. Subscriptions to the
 * section's print model, the section's name and the current culture raise change notices for the
 * derived properties, and Dispose releases them. Changes to the part number, designation or
 * instrument go through CriteriaChanged, which also tells the section; duplicate and instrument
 * problems are set from outside and feed HasProblem, ProblemText and a validation rule on
 * Instrument.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.ViewModels.Printing;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Settings.Printer;

/// <summary>
/// A part print override, showing the label of the part it applies to. <see cref="AppliesToText"/>
/// reads the current language, so the label retranslates when it changes. An override brings
/// only what it sets; the rest comes from its section.
/// </summary>
public class PartPrintOverrideViewModel : ReactiveValidationObject
{
    // Formats a designated part's name, in the language in use.
    private readonly PartDesignationPatterns _designations;
    // The "read the current language" hook; follows the language in use.
    private readonly TranslationSource _translationSource;

    // Subscriptions to the section and the language, disposed with this override.
    private readonly CompositeDisposable _following = new();

    // The criteria, then the settings; a null setting is taken from the section.
    private string? _instrumentProblem;
    private int? _partNumber;
    private PartDesignation _designation;
    private PrintOverrideInstrumentOption _instrument;
    /// <summary>
    /// Set from outside through the internal IsDuplicate setter; nothing in this class computes it.
    /// </summary>
    private bool _isDuplicate;
    /// <summary>
    /// A non-null _paperId is what makes the paper count as set; _paperChoice only remembers the
    /// PaperModel picked last, so Paper can return it without calling PaperLookup.
    /// </summary>
    private Guid? _paperId;
    private PaperModel? _paperChoice;
    private int? _copies;
    private PrintType? _printType;
    private bool? _printPartNumbers;
    private string? _deskNumberPrefix;
    private CopyNumberingSettings? _copyNumbering;

    public PartPrintOverrideViewModel(TranslationSource translationSource, SectionPrintViewModel section,
        PartPrintOverrideModel model)
    {
        _translationSource = translationSource;
        // Designation labels are formatted through the translation source, so they follow the same
        // language as the other texts.
        _designations = new PartDesignationPatterns(translationSource.GetStringWithLiteralArguments);
        Section = section;
        Id = model.Id;
        _partNumber = model.PartNumber;
        // A model with no designation reads as PartDesignation.None, and ToModel writes None back
        // as null, so the value round-trips.
        _designation = model.Designation ?? PartDesignation.None;
        // An instrument id the section no longer lists falls back to its first instrument, so
        // Section.Instruments must have at least one entry.
        _instrument = section.Instruments.FirstOrDefault(i => i.Id == model.InstrumentId) ?? section.Instruments[0];
        _paperId = model.PaperId;
        _copies = model.NumCopies;
        _printType = model.PrintType;
        _printPartNumbers = model.PrintPartNumbers;
        _deskNumberPrefix = model.DeskNumberPrefix;
        _copyNumbering = model.CopyNumbering;

        // What it inherits may change; notify, so the inherited values re-evaluate.
        section.SectionPrintModel
            .WhenAnyValue(s => s.NumCopies, s => s.PrintedPageSize, s => s.SelectedPrintType, s => s.AddNumbering,
                s => s.DeskNumberPrefix, s => s.CopyNumbering)
            .Subscribe(_ =>
            {
                // These properties either read inherited values directly or compare against them,
                // as IsBumper does with the section's NumCopies, so they must be re-announced
                // whenever the section's values change.
                this.RaisePropertyChanged(nameof(CopyNumbersSummary));
                this.RaisePropertyChanged(nameof(Copies));
                this.RaisePropertyChanged(nameof(IsBumper));
                this.RaisePropertyChanged(nameof(Paper));
                this.RaisePropertyChanged(nameof(PrintType));
                this.RaisePropertyChanged(nameof(PrintPartNumbers));
                this.RaisePropertyChanged(nameof(DeskNumberPrefix));
            })
            .DisposeWith(_following);

        // The summaries render in the language in use.
        _translationSource.WhenAnyValue(t => t.CurrentCulture).Subscribe(_ => this.RaisePropertyChanged(nameof(AppliesToText))).DisposeWith(
            _following);
        // and the label of this override, which echoes the section's name.
        section.WhenAnyValue(s => s.Name).Subscribe(_ => this.RaisePropertyChanged(nameof(AppliesToText))).DisposeWith(_following);

        // Removal is left to the section, which owns the list of overrides.
        RemoveCommand = ReactiveCommand.Create(() => Section.Remove(this));

        // Instrument shows the InstrumentProblem text as its validation error, and it counts as
        // valid exactly while that text is null.
        this.ValidationRule(
            vm => vm.Instrument,
            this.WhenAnyValue(vm => vm.InstrumentProblem),
            problem => problem is null,
            problem => problem);
    }

    /// <summary>
    /// Why <see cref="Instrument"/> is not valid for this override, or null. Set from outside.
    /// </summary>
    public string? InstrumentProblem
    {
        get => _instrumentProblem;
        internal set
        {
            // HasProblem and ProblemText are computed, so each change to the problem has to
            // announce them by hand.
            this.RaiseAndSetIfChanged(ref _instrumentProblem, value);
            this.RaisePropertyChanged(nameof(HasProblem));
            this.RaisePropertyChanged(nameof(ProblemText));
        }
    }

    /// <summary>
    /// Whether this override has a problem: a duplicate of another
    /// override, or one with an instrument problem.
    /// </summary>
    public bool HasProblem => IsDuplicate || InstrumentProblem is not null;

    /// <summary>
    /// What is wrong, or null when the override is fine: <see cref="InstrumentProblem"/>
    /// overshadows a duplicate.
    /// </summary>
    public string? ProblemText => InstrumentProblem ?? DuplicateText;

    /// <summary>The section this override belongs to, and whose values it inherits.</summary>
    public SectionPrintViewModel Section { get; }

    public Guid Id { get; }

    /// <summary>The part to print, or null when this one covers other criteria.</summary>
    public int? PartNumber
    {
        get => _partNumber;
        set
        {
            // Zero, negative and null values are all stored as null, so 0 means no part number;
            // CriteriaChanged runs even when the stored value stays the same.
            this.RaiseAndSetIfChanged(ref _partNumber, value is > 0 ? value : null);
            CriteriaChanged();
        }
    }

    public PartDesignation Designation
    {
        get => _designation;
        set
        {
            // Every criteria setter ends in CriteriaChanged, so the section can recheck overlaps
            // among its overrides.
            this.RaiseAndSetIfChanged(ref _designation, value);
            CriteriaChanged();
        }
    }

    public PrintOverrideInstrumentOption Instrument
    {
        get => _instrument;
        set
        {
            // A null choice, such as a cleared selection, falls back to the section's first
            // instrument, so Instrument itself is never null.
            this.RaiseAndSetIfChanged(ref _instrument, value ?? Section.Instruments[0]);
            CriteriaChanged();
        }
    }

    /// <summary>
    /// The user-facing summary of this override's part: a prompt while nothing is chosen, the
    /// name of another instrument it applies to, or the section's name for the part.
    /// </summary>
    public string AppliesToText
    {
        get
        {
            // With no part, no designation and no instrument, the override has no target, and the
            // label asks the user to choose parts.
            if (PartNumber is null && Designation == PartDesignation.None && Instrument.Id is null)
                return _translationSource["ChooseParts"];

            // Another section's instrument is named directly, so Section.PartName is not
            // consulted.
            if (Instrument.Id is not null && Instrument != Section.OwnInstrument)
                return Named(Instrument.Name);

            // Example: with only a designation set, the player gets part 1 and a null fourth
            // argument is not used; with part 3 and a designation, it gets part 3 and 3 as well.
            // With part 3 and no designation, the fourth argument stays null.
            var player = new PlayerSpec([InstrumentRef.SectionDefault(PartNumber ?? 1)], null, Designation,
                Designation == PartDesignation.None ? null : PartNumber);

            // A linked entity answers with its current name.
            string? named = Section.PartName?.Invoke(player);
            // A null or empty answer from PartName falls back to the section's own name formatted
            // with Named.
            return named is { Length: > 0 } ? named : Named(Section.Name);
        }
    }

    /// <summary>
    /// The instrument or section, with the part it prints and its designation.
    /// </summary>
    private string Named(string instrument)
    {
        // Example: "Violin" with part 2 gives "Violin 2", and with a designation that text is then
        // wrapped by the designation pattern in the current culture.
        string player = PartNumber is { } p ? $"{instrument} {p}" : instrument;
        return Designation == PartDesignation.None
            ? player
            : _designations.Format(Designation, player, abbreviated: false, culture: _translationSource.CurrentCulture);
    }

    /// <summary>
    /// The player this override applies to, or null when it names no criteria. The section's
    /// own instrument, together with a part number or designation, counts as no instrument at all.
    /// </summary>
    internal (int? partNumber, PartDesignation designation, Guid? instrumentSectionId)? Target
    {
        get
        {
            // Example: part 1, no designation and the section's own instrument give (1, None,
            // null), which is what IsForBumperPart matches; another instrument with no part gives
            // (null, None, its id).
            bool perPlayer = PartNumber is not null || Designation != PartDesignation.None;
            if (!perPlayer && Instrument.Id is null) return null;

            // Without a part number or designation, the instrument id is kept even for the
            // section's own instrument.
            Guid? instrument = perPlayer && Instrument == Section.OwnInstrument
                ? null
                : Instrument.Id;
            return (PartNumber, Designation, instrument);
        }
    }

    /// <summary>Whether this override applies to the first part of its own section: the bumper.</summary>
    public bool IsForBumperPart => Target is { partNumber: 1, designation: PartDesignation.None, instrumentSectionId: null };

    /// <summary>Whether it applies to the score.</summary>
    public bool IsForScore => Target is { partNumber: null, designation: PartDesignation.Score, instrumentSectionId: null };

    /// <summary>
    /// Whether this is the bumper and asks for more copies than the section does.
    /// </summary>
    public bool IsBumper => IsForBumperPart && _copies > Section.SectionPrintModel.NumCopies;

    /// <summary>
    /// Whether the print would run but behave oddly: override criteria overlap, this being one of
    /// them with every field equal, so whichever comes first settled the override.
    /// </summary>
    public bool IsDuplicate
    {
        get => _isDuplicate;
        internal set
        {
            // DuplicateText, HasProblem and ProblemText all derive from this flag, so each is
            // announced here.
            this.RaiseAndSetIfChanged(ref _isDuplicate, value);
            this.RaisePropertyChanged(nameof(DuplicateText));
            this.RaisePropertyChanged(nameof(HasProblem));
            this.RaisePropertyChanged(nameof(ProblemText));
        }
    }

    /// <summary>Why <see cref="IsDuplicate"/> shows, or null.</summary>
    // Translated against the language in use, and so re-evaluated when it changes.
    public string? DuplicateText => IsDuplicate ? _translationSource["DuplicatePartOverride"] : null;

    // The label and the bumper check depend on the criteria; the section is told as well.
    private void CriteriaChanged()
    {
        // IsBumper reads Target through IsForBumperPart, so any criteria change can flip it.
        this.RaisePropertyChanged(nameof(AppliesToText));
        this.RaisePropertyChanged(nameof(IsBumper));
        Section.CriteriaChanged();
    }

    // An override brings only what it sets; the rest comes from its section.

    /// <summary>Whether this override brings its own paper, or takes it from its section.</summary>
    public bool IsPaperSet
    {
        get => _paperId is not null;
        set
        {
            // Switching paper on pins the paper currently shown, which is the section's, so
            // nothing visible changes until another is picked. If the section has no paper,
            // _paperId stays null and IsPaperSet still reads false.
            _paperId = value ? Paper?.Id : null;
            _paperChoice = value ? Paper : null;
            RaiseChanged(nameof(Paper), nameof(IsPaperSet));
        }
    }

    /// <summary>The paper it prints on: its own when set, its section's otherwise.</summary>
    public PaperModel? Paper
    {
        get
        {
            // An override without its own paper always shows the section's paper, even after the
            // section's paper changes.
            if (_paperId is not Guid id) return Section.SectionPrintModel.PrintedPageSize;

            PaperModel? section = Section.SectionPrintModel.PrintedPageSize;
            // When the chosen id matches the section's paper, that instance is reused; otherwise
            // PaperFor tries the last choice and then PaperLookup, and returns null if neither
            // finds it.
            return section?.Id == id ? section : PaperFor(id);
        }
        set
        {
            // Picking a paper is ignored until IsPaperSet is on, and null or an unchanged id is
            // ignored too, so paper can only become set through the toggle.
            if (_paperId is null || value is null || value.Id == _paperId) return;
            _paperId = value.Id;
            _paperChoice = value;
            RaiseChanged(nameof(Paper), nameof(IsPaperSet));
        }
    }

    // The paper chosen last, or else the one the lookup finds.
    private PaperModel? PaperFor(Guid id) =>
        _paperChoice is { } chosen && chosen.Id == id ? chosen : PaperLookup?.Invoke(id);

    /// <summary>
    /// Finds the <see cref="PaperModel"/> for an id when it is neither the section's paper nor the
    /// one chosen last. Set from outside.
    /// </summary>
    public Func<Guid, PaperModel?>? PaperLookup { get; set; }

    /// <summary>Whether this override prints its own number of copies, or its section's.</summary>
    public bool IsCopiesSet
    {
        get => _copies is not null;
        set
        {
            // Switching on pins the number currently shown, which is the section's, because Copies
            // reads the inherited value while _copies is null.
            _copies = value ? Copies : null;
            RaiseChanged(nameof(Copies), nameof(IsCopiesSet));
        }
    }

    public int Copies
    {
        get => _copies ?? Section.SectionPrintModel.NumCopies;
        set
        {
            // Unlike Paper, any write here makes the copies set, even a value equal to the
            // section's. The check runs before clamping, so -3 over a stored 0 still stores 0 and
            // raises.
            if (_copies == value) return;
            _copies = Math.Max(0, value);
            RaiseChanged(nameof(Copies), nameof(IsCopiesSet));
        }
    }

    /// <summary>Whether this override prints as its own kind of print, or as its section's.</summary>
    public bool IsPrintTypeSet
    {
        get => _printType is not null;
        set
        {
            // Same pattern as copies: switching on pins the section's current print type.
            _printType = value ? PrintType : null;
            RaiseChanged(nameof(PrintType), nameof(IsPrintTypeSet));
        }
    }

    /// <summary>The kind of print it is: its own when set, its section's otherwise.</summary>
    public PrintType PrintType
    {
        get => _printType ?? Section.SectionPrintModel.SelectedPrintType;
        set
        {
            // A write while unset sets the override, because null never equals a value.
            if (_printType == value) return;
            _printType = value;
            RaiseChanged(nameof(PrintType), nameof(IsPrintTypeSet));
        }
    }

    /// <summary>Whether this override decides on printing part numbers, or takes its section's choice.</summary>
    public bool IsPrintPartNumbersSet
    {
        get => _printPartNumbers is not null;
        set
        {
            // Switching on pins the section's current choice; switching off returns to following
            // it.
            _printPartNumbers = value ? PrintPartNumbers : null;
            RaiseChanged(nameof(PrintPartNumbers), nameof(IsPrintPartNumbersSet));
        }
    }

    public bool PrintPartNumbers
    {
        get => _printPartNumbers ?? Section.SectionPrintModel.AddNumbering;
        set
        {
            // As with PrintType, writing any value makes this setting the override's own.
            if (_printPartNumbers == value) return;
            _printPartNumbers = value;
            RaiseChanged(nameof(PrintPartNumbers), nameof(IsPrintPartNumbersSet));
        }
    }

    /// <summary>
    /// Whether this override prints under its own prefix, or under its section's. A set prefix may
    /// be the empty one.
    /// </summary>
    public bool IsDeskNumberPrefixSet
    {
        get => _deskNumberPrefix is not null;
        set
        {
            // A section with a null prefix gives "" here, because only a non-null prefix reads as
            // set.
            _deskNumberPrefix = value ? DeskNumberPrefix ?? "" : null;
            RaiseChanged(nameof(DeskNumberPrefix), nameof(IsDeskNumberPrefixSet));
        }
    }

    /// <summary>The desk number prefix: this part's own when set, its section's otherwise.</summary>
    public string? DeskNumberPrefix
    {
        // A set empty prefix hides the section's prefix, because ?? only falls back on null.
        get => _deskNumberPrefix ?? Section.SectionPrintModel.DeskNumberPrefix;
        set
        {
            // Like Paper, the prefix can only be edited once it is set; a null value is stored as
            // "", so editing never unsets it.
            if (_deskNumberPrefix is null || (value ?? "") == _deskNumberPrefix) return;
            _deskNumberPrefix = value ?? "";
            RaiseChanged(nameof(DeskNumberPrefix), nameof(IsDeskNumberPrefixSet));
        }
    }

    /// <summary>Remove this part print override from the section.</summary>
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }

    /// <summary>
    /// Raise PropertyChanged for each named property, and for <see cref="IsBumper"/> when
    /// <see cref="Copies"/> is among them.
    /// </summary>
    private void RaiseChanged(params string[] names)
    {
        foreach (string name in names) this.RaisePropertyChanged(name);
        // IsBumper compares the override's copies with the section's, so any change to copies must
        // re-announce it.
        if (names.Contains(nameof(Copies))) this.RaisePropertyChanged(nameof(IsBumper));
    }

    /// <summary>
    /// The copy numbering this override carries, or null when it carries the section's.
    /// </summary>
    public CopyNumberingSettings? CopyNumbering
    {
        get => _copyNumbering;
        set
        {
            // There is no equality check here, so every assignment raises, and null returns copy
            // numbering to the section.
            _copyNumbering = value;
            RaiseChanged(nameof(CopyNumbering), nameof(IsCopyNumbersSet), nameof(CopyNumbersSummary));
        }
    }

    /// <summary>
    /// Whether this override numbers its copies, or takes its section's answer. The setter is the
    /// card's check box: on brings in a copy of the section's numbering and prefix, so it can then
    /// differ, and off takes both back from the section.
    /// </summary>
    public bool IsCopyNumbersSet
    {
        // Either field set counts, so turning on only the prefix through IsDeskNumberPrefixSet
        // also reads as copy numbers set.
        get => _copyNumbering is not null || _deskNumberPrefix is not null;
        set
        {
            // The early return keeps a customised pair from being overwritten; if only the prefix
            // is set, switching on does nothing, and _copyNumbering stays null.
            if (value == IsCopyNumbersSet) return;
            // Takes the section's numbering, or new default settings when the section has none, so
            // a set override never carries null here.
            _copyNumbering = value ? Section.SectionPrintModel.CopyNumbering
                 ?? new CopyNumberingSettings() : null;
            // The prefix is turned on or off together with the numbering, and an absent section
            // prefix becomes "" so it reads as set.
            _deskNumberPrefix = value ? Section.SectionPrintModel.DeskNumberPrefix ?? "" : null;
            RaiseChanged(nameof(CopyNumbering), nameof(IsCopyNumbersSet), nameof(DeskNumberPrefix),
                nameof(IsDeskNumberPrefixSet), nameof(CopyNumbersSummary));
        }
    }

    /// <summary>What this override does for its part's copies, for its card.</summary>
    public string CopyNumbersSummary => CopyNumbersTexts.Summary(
        _translationSource, _copyNumbering ?? Section.SectionPrintModel.CopyNumbering,
        DeskNumberPrefix);

    /// <summary>An editor for this override's copy numbering, which writes back only when the override sets its own.</summary>
    public DefaultsCopyNumbersViewModel CopyNumbers() => new(AppliesToText, DeskNumberPrefix,
        _copyNumbering ?? Section.SectionPrintModel.CopyNumbering,
        IsCopyNumbersSet ? (prefix, settings) =>
        {
            // This write-back is only passed when IsCopyNumbersSet is true at the moment
            // CopyNumbers is called. A null prefix from the editor is stored as "", so the
            // override stays set.
            _deskNumberPrefix = prefix ?? "";
            _copyNumbering = settings;
            RaiseChanged(nameof(CopyNumbering), nameof(DeskNumberPrefix), nameof(CopyNumbersSummary));
        } : null, Section.CopyNumbersTexts);

    /// <summary>
    /// Raw fields are written, so settings that follow the section stay null in the model and keep
    /// following it when the model is loaded again.
    /// </summary>
    public PartPrintOverrideModel ToModel(int displayIndex) => new(Id, displayIndex, PartNumber,
        Designation != PartDesignation.None ? Designation : null,
        Instrument.Id,
        _paperId,
        _copies,
        _printType,
        _printPartNumbers,
        _deskNumberPrefix,
        CopyNumbering);

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Disposing ends the section and culture subscriptions, so they stop raising notices on
        // this override.
        if (disposing)
        {
            _following.Dispose();
        }

        // The base class still gets its own cleanup after the subscriptions are released.
        base.Dispose(disposing);
    }
}
