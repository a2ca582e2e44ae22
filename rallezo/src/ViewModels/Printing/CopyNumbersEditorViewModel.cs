/*
 * Holds the editable numbering choices for a set's copies and turns each change into
 * notifications, an edit callback, rebuilt example texts and a refreshed list of total options.
 * Every settable choice goes through Set, which ignores equal values, raises the property and the
 * properties that depend on it, calls OnEdited unless the Loading flag is up, and then reruns
 * RefreshExamples and RefreshTotalOptions. The Style and Number setters can also rewrite Total, so
 * the order in which values are assigned matters. LoadSettings and LoadFileFields fill the fields
 * from stored settings and a FileModel, and ToSettings and WriteTo turn them back; LoadFileFields
 * reads Total, so LoadSettings has to run first. Subclasses supply the preview, the commands and
 * the answers about files through the protected and virtual members.
 */
namespace rallezo.ViewModels.Printing;

using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Media.Imaging;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing;
using ReactiveUI;

/// <summary>
/// Base for editing how a set's copies are numbered: the style and its choices, the suffix,
/// prefix, spare copies and totals, the examples for each choice and a preview of the label.
/// </summary>
public abstract class CopyNumbersEditorViewModel : ReactiveObject
{
    /// <summary>
    /// True only for the length of Loading; Set reads it to hold back OnEdited, and the Style
    /// setter reads it to leave a loaded Total alone.
    /// </summary>
    private bool _loading;
    private CopyNumberStyle _style;
    private CopyPartNumberSource _number;
    private CopyFirstCopy _firstCopy;
    private CopyCombinedParts _combinedParts;
    private CopyExtraCopies _extraCopies;
    private string? _numberThenLettersExample;
    private string? _numberThenNextExample;
    private string? _lettersFromFirstExample;
    private string? _ownSubNumberExample;
    private string? _eachPlayerExample;
    private string? _oneNumberExample;
    private SubNumberStyle _suffixStyle;
    private string _suffixSeparator = "";
    private string _prefix = "";
    /// <summary>
    /// Starts at 0, the same count ToSettings stores when this is null or negative.
    /// </summary>
    private decimal? _spareCopies = 0;
    private string _spareLabel = "";
    private CopyTotal _total;
    /// <summary>
    /// Starts at 1, the same desk number WriteTo stores when this is null.
    /// </summary>
    private decimal? _startFrom = 1;
    private decimal? _totalNumber;
    private string? _totalPlaceholder;
    private bool _hasStart;
    private string _labelNumberText = "";
    private string? _labelSubNumberText;
    private Bitmap? _preview;
    private bool _previewNeedsCopies;
    private bool _isPreviewUnavailable;
    private bool _previewOverflows;
    private string? _previewLabel;
    private string? _previewPosition;
    private bool _canStepPreview;
    private bool _hasPreviousPreview;
    private bool _hasNextPreview;

    /// <summary>
    /// Whether this editor shows the per-file fields.
    /// </summary>
    public abstract bool HasFileFields { get; }

    protected CopyNumbersEditorViewModel(CopyNumbersTexts texts)
    {
        // A null texts argument falls back to CopyNumbersTexts.Plain, so callers may pass null.
        Texts = texts ?? CopyNumbersTexts.Plain;
    }

    protected CopyNumbersTexts Texts { get; }

    /// <summary>
    /// Runs <paramref name="load"/> with the loading flag set, so the changes it makes are not
    /// reported as edits.
    /// </summary>
    protected void Loading(System.Action load)
    {
        _loading = true;
        try
        {
            load();
        }
        finally
        {
            // The finally clears the flag even when load throws; without it every later change
            // would count as loading and OnEdited would never run again.
            _loading = false;
        }
    }

    /// <summary>
    /// Called after each change that is not made while loading.
    /// </summary>
    protected virtual void OnEdited() { }

    /// <summary>
    /// Changes the field, raises its notifications, calls OnEdited unless loading, and refreshes
    /// the examples and the total options.
    /// </summary>
    private void Set<T>(ref T field, T value, string name, params string[] alsoChanged)
    {
        // Equal values return here, so assigning the current value raises nothing, calls no
        // OnEdited and rebuilds nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        this.RaisePropertyChanged(name);
        foreach (string changed in alsoChanged)
            this.RaisePropertyChanged(changed);

        // OnEdited is skipped while loading, but the refreshes below still run, so the examples
        // and total options follow the freshly loaded values.
        if (!_loading)
            OnEdited();

        // Both refreshes follow every real change, whichever field it was, and they run after
        // OnEdited.
        RefreshExamples();
        RefreshTotalOptions();
    }

    // The choices --------------------------------------------------------------

    /// <summary>Which numbering style this is.</summary>
    public CopyNumberStyle Style
    {
        get => _style;
        set
        {
            // Compared before Set, because Set overwrites _style and a later comparison would
            // always find them equal.
            bool changed = value != _style;
            Set(ref _style, value, nameof(Style), nameof(IsPart), nameof(PlayerOptionsEnabled),
                nameof(HasNumberSteppers), nameof(ShowsCombinedParts), nameof(HasOwnSubNumber),
                nameof(ShowsCopiesChoice));
            // A change of style made outside loading resets the total: Straight gets the set's
            // total, or the section's where the source offers only that, and any other style gets
            // none. The Total setter goes through Set again, so the examples and options are
            // refreshed a second time.
            if (changed && !_loading)
                Total = value == CopyNumberStyle.CopyNumberDesk ? CopyTotal.Played.OfferedFor(value, Number) : CopyTotal.Off;
        }
    }

    /// <summary>Whether part numbering is chosen.</summary>
    public bool IsPart => Style == CopyNumberStyle.CopyNumberPart;

    /// <summary>Where a part's number comes from. Part only.</summary>
    public CopyPartNumberSource Number
    {
        get => _number;
        set
        {
            Set(ref _number, value, nameof(Number), nameof(HasOwnSubNumber), nameof(ShowsCopiesChoice), nameof(ShowsCombinedParts));
            // This runs even when Number was unchanged and even while loading: Total takes
            // whatever CopyTotals.OfferedFor returns for the current Total, the style and the new
            // source, and it is written only when that differs.
            var total = CopyTotals.OfferedFor(Total, Style, value);
            if (total != Total)
                Total = total;
        }
    }

    /// <summary>With the section's number, the parts are already numbered — the copies choice is fixed. Part only.</summary>
    public bool HasOwnSubNumber => IsPart && Number == CopyPartNumberSource.CopyPartNumberInSection && PartHasOwnSubNumber;

    /// <summary>
    /// Whether this editor's section carries its own sub-number.
    /// </summary>
    protected virtual bool PartHasOwnSubNumber => false;

    /// <summary>The copies choice. Hidden when the parts are already numbered.</summary>
    public bool ShowsCopiesChoice => IsPart && !HasOwnSubNumber;

    /// <summary>How a part's first copy is numbered.</summary>
    public CopyFirstCopy FirstCopy { get => _firstCopy; set => Set(ref _firstCopy, value, nameof(FirstCopy), CopiesChanged); }

    /// <summary>The player options apply only to part numbering whose first copy is not lettered.</summary>
    public bool PlayerOptionsEnabled => IsPart && FirstCopy == CopyFirstCopy.CopyFirstCopyPlain;

    /// <summary>How combined parts are numbered: a number for each player, or one number. Part only.</summary>
    public CopyCombinedParts CombinedParts { get => _combinedParts; set => Set(ref _combinedParts, value, nameof(CombinedParts), nameof(CombinedEachPlayer), nameof(CombinedOneNumber)); }
    /// <summary>
    /// Radio-button pair: a setter ignores false, so unchecking one button changes nothing and the
    /// other button's true carries the new value; the same holds for the three Copies flags.
    /// </summary>
    public bool CombinedEachPlayer { get => CombinedParts == CopyCombinedParts.CopyCombinedEachPlayer; set { if (value) CombinedParts = CopyCombinedParts.CopyCombinedEachPlayer; } }
    public bool CombinedOneNumber { get => CombinedParts == CopyCombinedParts.CopyCombinedJoint; set { if (value) CombinedParts = CopyCombinedParts.CopyCombinedJoint; } }

    /// <summary>Whether the choice for combined parts is shown.</summary>
    public bool ShowsCombinedParts => PlayerOptionsEnabled && HasCombinedParts && !HasOwnSubNumber && ExtraCopies == CopyExtraCopies.CopyExtraSuffix;

    /// <summary>Whether this editor offers a choice for combined parts at all.</summary>
    protected virtual bool HasCombinedParts => true;

    /// <summary>How a part's extra copies are numbered. Part only.</summary>
    public CopyExtraCopies ExtraCopies { get => _extraCopies; set => Set(ref _extraCopies, value, nameof(ExtraCopies), CopiesChanged); }

    /// <summary>The first-copy and extra-copies choices as one value.</summary>
    public CopiesChoice Copies
    {
        // A lettered first copy wins: with FirstCopy First the choice reads LettersFromFirst,
        // whatever ExtraCopies holds.
        get => FirstCopy == CopyFirstCopy.CopyFirstCopyNumbered ? CopiesChoice.LettersFromFirst
             : ExtraCopies == CopyExtraCopies.CopyExtraAdditions ? CopiesChoice.NumberThenNext
             : CopiesChoice.NumberThenLetters;
        // Choosing LettersFromFirst leaves ExtraCopies as it was, and only the other two choices
        // set it. For example, going from NumberThenNext to LettersFromFirst keeps ExtraCopies
        // Next, and going on to NumberThenLetters sets both FirstCopy and ExtraCopies to None.
        set { FirstCopy = value == CopiesChoice.LettersFromFirst ? CopyFirstCopy.CopyFirstCopyNumbered : CopyFirstCopy.CopyFirstCopyPlain; if (value != CopiesChoice.LettersFromFirst) ExtraCopies = value == CopiesChoice.NumberThenNext ? CopyExtraCopies.CopyExtraAdditions : CopyExtraCopies.CopyExtraSuffix; }
    }
    public bool CopiesNumberThenLetters { get => Copies == CopiesChoice.NumberThenLetters; set { if (value) Copies = CopiesChoice.NumberThenLetters; } }
    public bool CopiesNumberThenNext { get => Copies == CopiesChoice.NumberThenNext; set { if (value) Copies = CopiesChoice.NumberThenNext; } }
    public bool CopiesLettersFromFirst { get => Copies == CopiesChoice.LettersFromFirst; set { if (value) Copies = CopiesChoice.LettersFromFirst; } }

    /// <summary>
    /// Raised by both the FirstCopy and ExtraCopies setters: the combined Copies value, its three
    /// radio flags, PlayerOptionsEnabled, which reads FirstCopy, and ShowsCombinedParts, which
    /// reads ExtraCopies.
    /// </summary>
    static readonly string[] CopiesChanged = [nameof(Copies), nameof(CopiesNumberThenLetters), nameof(CopiesNumberThenNext), nameof(CopiesLettersFromFirst), nameof(PlayerOptionsEnabled), nameof(ShowsCombinedParts)];

    /// <summary>
    /// Rebuilds the example text for each choice.
    /// </summary>
    protected void RefreshExamples()
    {
        (CopyLabelFile? copyFile, CopyLabelFile? partFile) = ExampleParts();
        // One base Part numbering with the current source, combined-parts choice and suffix
        // format, but with no lettered first copy and no extra copies; each example below changes
        // only the choice it shows.
        var part = new CopyNumbering(CopyNumberStyle.CopyNumberPart, Number, CopyFirstCopy.CopyFirstCopyPlain, CombinedParts, CopyExtraCopies.CopyExtraSuffix, new SubNumberFormat(SuffixStyle, SuffixSeparator), "");

        // For the two number-first examples, a copy file whose SubNumber is 0 gets FirstSubLabel
        // 0; a file with a non-zero SubNumber, or a null file, passes through unchanged.
        var copyText = copyFile is null || copyFile.SubNumber != 0 ? copyFile : copyFile with { FirstSubLabel = 0 };
        NumberThenLettersExample = FormatExample(copyText, part);
        NumberThenNextExample = FormatExample(copyText, part with { ExtraCopies = CopyExtraCopies.CopyExtraAdditions });
        // Built only while HasOwnSubNumber holds and null otherwise, just as every example is null
        // when its file from ExampleParts is null.
        OwnSubNumberExample = HasOwnSubNumber ? FormatExample(copyFile, part) : null;
        LettersFromFirstExample = FormatExample(copyFile, part with { FirstCopy = CopyFirstCopy.CopyFirstCopyNumbered });
        // The combined-parts examples use the player's file and keep the current ExtraCopies, so
        // they show the chosen extra-copies setting together with each player or one number.
        EachPlayerExample = FormatExample(partFile, part with { CombinedParts = CopyCombinedParts.CopyCombinedEachPlayer, ExtraCopies = ExtraCopies });
        OneNumberExample = FormatExample(partFile, part with { CombinedParts = CopyCombinedParts.CopyCombinedJoint, ExtraCopies = ExtraCopies });
    }

    /// <summary>
    /// These use RaiseAndSetIfChanged rather than Set, so rebuilding the examples neither counts as
    /// an edit nor starts another round of refreshes.
    /// </summary>
    public string? NumberThenLettersExample { get => _numberThenLettersExample; private set => this.RaiseAndSetIfChanged(ref _numberThenLettersExample, value); }
    public string? NumberThenNextExample { get => _numberThenNextExample; private set => this.RaiseAndSetIfChanged(ref _numberThenNextExample, value); }
    public string? LettersFromFirstExample { get => _lettersFromFirstExample; private set => this.RaiseAndSetIfChanged(ref _lettersFromFirstExample, value); }
    public string? OwnSubNumberExample { get => _ownSubNumberExample; private set => this.RaiseAndSetIfChanged(ref _ownSubNumberExample, value); }
    public string? EachPlayerExample { get => _eachPlayerExample; private set => this.RaiseAndSetIfChanged(ref _eachPlayerExample, value); }
    public string? OneNumberExample { get => _oneNumberExample; private set => this.RaiseAndSetIfChanged(ref _oneNumberExample, value); }

    /// <summary>
    /// What the examples number: a copy and a player's set of parts. Either may be null, and
    /// then its examples are empty.
    /// </summary>
    protected virtual (CopyLabelFile? Copy, CopyLabelFile? PartNumbering) ExampleParts()
    {
        // The Straight numbering here only fills the slot, because FormatExample replaces each
        // file's Numbering with the choice being shown.
        var numbering = new CopyNumbering(CopyNumberStyle.CopyNumberDesk, CopyPartNumberSource.CopyPartNumberInSection, CopyFirstCopy.CopyFirstCopyPlain, CopyCombinedParts.CopyCombinedEachPlayer, CopyExtraCopies.CopyExtraSuffix, null, "");
        return (new CopyLabelFile("example", numbering, null, 10, 1, 0, null, null, 1, null, 1, 2, null, null, null, 0),
                new CopyLabelFile("example", numbering, null, 1, 1, 0, null, null, 2, null, 1, 2, null, null, null, 0));
    }

    // Fields the set is numbered by --------------------------------------------

    /// <summary>The style of the suffix added to the number.</summary>
    public SubNumberStyle SuffixStyle { get => _suffixStyle; set => Set(ref _suffixStyle, value, nameof(SuffixStyle)); }

    /// <summary>What goes between the number and the suffix.</summary>
    public string SuffixSeparator { get => _suffixSeparator; set => Set(ref _suffixSeparator, value ?? "", nameof(SuffixSeparator)); }

    /// <summary>The prefix of the file's desk numbers.</summary>
    public string Prefix { get => _prefix; set => Set(ref _prefix, value ?? "", nameof(Prefix)); }

    /// <summary>How many spare copies there are.</summary>
    public decimal? SpareCopies { get => _spareCopies; set => Set(ref _spareCopies, value, nameof(SpareCopies)); }

    /// <summary>The label text of the spare copies.</summary>
    public string SpareLabel { get => _spareLabel; set => Set(ref _spareLabel, value ?? "", nameof(SpareLabel)); }

    /// <summary>Which total the labels show, if any.</summary>
    public CopyTotal Total { get => _total; set => Set(ref _total, value, nameof(Total), nameof(HasTotal), nameof(HasTotalNumber)); }
    public bool HasTotal => Total != CopyTotal.Off;

    /// <summary>The totals offered for the current style and number source, each with its text and,
    /// when known, its count. Updated in place by <see cref="RefreshTotalOptions"/>, so the list's
    /// selection tracks its value.</summary>
    public System.Collections.ObjectModel.ObservableCollection<CopyTotalOption> TotalOptions { get; } = new();

    /// <summary>The section the total options are named after, or null.</summary>
    protected virtual SectionModel? TotalSection => null;

    /// <summary>An exact count for each total, when the editor knows it, else null.</summary>
    protected virtual IReadOnlyDictionary<CopyTotal, int?>? TotalCounts => null;

    /// <summary>
    /// Brings TotalOptions in line with CopyTotals.Offered for the current Style and Number. It
    /// edits the list in place rather than replacing it, so options that stay keep their identity
    /// and a bound selection is not lost.
    /// </summary>
    protected void RefreshTotalOptions()
    {
        // Options no longer offered are removed first, walking from the end so that RemoveAt does
        // not shift items still waiting to be checked.
        var offered = CopyTotals.Offered(Style, Number);
        // Keep existing items in order; insert/remove to match.
        for (int i = TotalOptions.Count - 1; i >= 0; i--)
            if (!offered.Contains(TotalOptions[i].Value))
                TotalOptions.RemoveAt(i);
        var counts = TotalCounts;
        for (int i = 0; i < offered.Count; i++)
        {
            // An option is inserted wherever the list has run out or the item at this index is not
            // the offered one. For example, with Set kept and Off then Set offered, index 0
            // inserts Off and index 1 already matches.
            if (i >= TotalOptions.Count || TotalOptions[i].Value != offered[i])
                TotalOptions.Insert(i, new CopyTotalOption(offered[i]));
            var option = TotalOptions[i];
            // Text and result are rewritten for every option, kept or new, so a changed section or
            // count shows without rebuilding the list.
            option.Text = Texts.Name(option.Value, TotalSection);
            // With no counts, a total missing from them, or a null count, Result is null; a known
            // count goes through Texts.Result.
            option.Result = counts?.GetValueOrDefault(option.Value) is { } n ? Texts.Result(n) : null;
        }
    }

    // The file the set's fields are about --------------------------------------

    /// <summary>
    /// Whether this editor edits one file at a time with its own fields.
    /// </summary>
    public virtual bool IsOneFile => false;

    /// <summary>The name of the edited file, or null.</summary>
    public virtual string? FileName => null;

    /// <summary>The heading's subtitle; the file name by default.</summary>
    public virtual string? Subtitle => FileName;

    public virtual bool IsSetAll => false;

    /// <summary>Whether the editor's fields can be changed.</summary>
    public virtual bool IsEditable => true;

    /// <summary>
    /// Whether the total number field is shown: only with file fields and a total, and only for
    /// one file or the set's total.
    /// </summary>
    public bool HasTotalNumber => HasFileFields && HasTotal && (IsOneFile || Total == CopyTotal.Played);

    // The one-file fields --------------------------------------------------------

    /// <summary>The file's first desk number.</summary>
    public decimal? StartFrom { get => _startFrom; set => Set(ref _startFrom, value, nameof(StartFrom)); }

    /// <summary>The total number of copies, or null when not given.</summary>
    public decimal? TotalNumber { get => _totalNumber; set => Set(ref _totalNumber, value, nameof(TotalNumber)); }

    /// <summary>The placeholder to show when <see cref="TotalNumber"/> is null.</summary>
    public string? TotalPlaceholder { get => _totalPlaceholder; protected set => this.RaiseAndSetIfChanged(ref _totalPlaceholder, value); }

    // The per-file fields --------------------------------------------------

    protected bool HasStart { get => _hasStart; set { this.RaiseAndSetIfChanged(ref _hasStart, value); this.RaisePropertyChanged(nameof(HasNumberSteppers)); } }
    /// <summary>
    /// Raised by the HasStart setter and by the Style setter, which change the two values this
    /// reads.
    /// </summary>
    public bool HasNumberSteppers => IsPart && HasStart;

    /// <summary>The label of the number the step buttons change.</summary>
    public string LabelNumberText { get => _labelNumberText; protected set => this.RaiseAndSetIfChanged(ref _labelNumberText, value); }

    /// <summary>The label of the sub-number the step buttons change. Null when there isn't one.</summary>
    public string? LabelSubNumberText { get => _labelSubNumberText; protected set { this.RaiseAndSetIfChanged(ref _labelSubNumberText, value); this.RaisePropertyChanged(nameof(HasLabelSubNumber)); } }
    /// <summary>
    /// Raised by the LabelSubNumberText setter.
    /// </summary>
    public bool HasLabelSubNumber => LabelSubNumberText is not null;

    /// <summary>
    /// These commands are init-only with no initializer, so they stay null unless a subclass sets
    /// them while it is constructed; the same holds for the preview, reset and apply members.
    /// </summary>
    public ReactiveCommand<Unit, Unit> IncrementNumberCommand { get; protected init; }
    public ReactiveCommand<Unit, Unit> DecrementNumberCommand { get; protected init; }
    public ReactiveCommand<Unit, Unit> IncrementSubNumberCommand { get; protected init; }
    public ReactiveCommand<Unit, Unit> DecrementSubNumberCommand { get; protected init; }

    // Preview ---------------------------------------------------------------

    /// <summary>The preview of the label. Disposes the image it replaced.</summary>
    public Bitmap? Preview
    {
        get => _preview;
        protected set
        {
            // The old image is captured before the swap so it can be disposed afterwards; once
            // assigned, a bitmap belongs to this property.
            var old = _preview;
            this.RaiseAndSetIfChanged(ref _preview, value);
            this.RaisePropertyChanged(nameof(HasPreview));
            // Disposal happens only when a different object replaces the image: assigning the same
            // bitmap again keeps it, and assigning null disposes the one shown.
            if (!ReferenceEquals(old, value))
                old?.Dispose();
        }
    }
    /// <summary>
    /// Raised by the Preview setter on every assignment.
    /// </summary>
    public bool HasPreview => Preview is not null;

    /// <summary>Whether this editor can show a preview at all.</summary>
    public virtual bool CanPreview => false;

    public bool PreviewNeedsCopies { get => _previewNeedsCopies; protected set => this.RaiseAndSetIfChanged(ref _previewNeedsCopies, value); }

    public bool IsPreviewUnavailable { get => _isPreviewUnavailable; protected set => this.RaiseAndSetIfChanged(ref _isPreviewUnavailable, value); }

    /// <summary>Whether the preview holds fewer copies than the label has.</summary>
    public bool PreviewOverflows { get => _previewOverflows; protected set => this.RaiseAndSetIfChanged(ref _previewOverflows, value); }

    /// <summary>Whom the shown label belongs to.</summary>
    public string? PreviewLabel { get => _previewLabel; protected set => this.RaiseAndSetIfChanged(ref _previewLabel, value); }

    /// <summary>Which position the shown label is.</summary>
    public string? PreviewPosition { get => _previewPosition; protected set => this.RaiseAndSetIfChanged(ref _previewPosition, value); }

    /// <summary>Whether the preview can step through a set of labels.</summary>
    public bool CanStepPreview { get => _canStepPreview; protected set => this.RaiseAndSetIfChanged(ref _canStepPreview, value); }
    public bool HasPreviousPreview { get => _hasPreviousPreview; protected set => this.RaiseAndSetIfChanged(ref _hasPreviousPreview, value); }
    public bool HasNextPreview { get => _hasNextPreview; protected set => this.RaiseAndSetIfChanged(ref _hasNextPreview, value); }
    public ReactiveCommand<Unit, Unit> PreviousPreviewCommand { get; protected init; }
    public ReactiveCommand<Unit, Unit> NextPreviewCommand { get; protected init; }

    /// <summary>Whether a reset to the default numbering is offered.</summary>
    public virtual bool HasReset => false;
    public ReactiveCommand<Unit, Unit> ResetCommand { get; protected init; }

    // Apply to --------------------------------------------------------------

    /// <summary>Whether a choice of what to apply the numbering to is offered.</summary>
    public virtual bool HasApply => false;
    public ApplyToChoices ApplyTo { get; protected init; }

    /// <summary>Applies the numbering.</summary>
    public ReactiveCommand<Unit, Unit> ApplyCommand { get; protected init; }

    /// <summary>The numbering chosen above, as the setting it's stored and printed from.</summary>
    public CopyNumberingSettings ToSettings() =>
        new(Style, Number, FirstCopy, CombinedParts, ExtraCopies, SuffixStyle, SuffixSeparator, Total, (int)System.Math.Max(0, SpareCopies ?? 0), string.IsNullOrWhiteSpace(SpareLabel) ? null : SpareLabel);

    /// <summary>Loads a saved set of choices and a file's prefix into these fields. Null loads
    /// the default numbering, with no suffix or prefix.</summary>
    protected void LoadSettings(string? prefix, CopyNumberingSettings? settings)
    {
        // Without saved settings this means Straight style, no lettered first copy, no suffix, no
        // spare copies and no stored total, which the Total step below turns into the set's total.
        var copyNumbering = settings ?? new CopyNumberingSettings(CopyNumberStyle.CopyNumberDesk, default, CopyFirstCopy.CopyFirstCopyPlain, default, default, SubNumberStyle.SubNumberLetters, "", null, 0, null);
        Prefix = prefix ?? "";

        // Style and Number are assigned before Total because both setters can rewrite Total.
        Style = copyNumbering.Style;
        Number = copyNumbering.Number;
        FirstCopy = copyNumbering.FirstCopy;
        CombinedParts = copyNumbering.CombinedParts;
        ExtraCopies = copyNumbering.ExtraCopies;
        SuffixStyle = copyNumbering.SuffixStyle;
        SuffixSeparator = copyNumbering.SuffixSeparator;
        // Total is assigned last so the stored value wins. A null stored total means Set for
        // Straight and Off otherwise, and the result then passes through CopyTotals.OfferedFor for
        // the stored style and source.
        Total = CopyTotals.OfferedFor(copyNumbering.Total ?? (copyNumbering.Style == CopyNumberStyle.CopyNumberDesk ? CopyTotal.Played : CopyTotal.Off), copyNumbering.Style, copyNumbering.Number);
        // ToSettings turns this back into an int: null or a negative value gives 0 and a fraction
        // is cut off, so 2.7 is stored as 2.
        SpareCopies = copyNumbering.SpareCopies;
        SpareLabel = copyNumbering.SpareLabel ?? "";
    }

    /// <summary>Loads a file's own fields — where it starts and its total.</summary>
    protected void LoadFileFields(FileModel file)
    {
        // This has to follow LoadSettings, because the TotalNumber step reads Total.
        StartFrom = file.FirstDeskNumber;
        // The set's total is the file's last desk number; otherwise its own override.
        TotalNumber = Total == CopyTotal.Played ? file.LastDeskNumber : file.TotalOverride;
    }

    /// <summary>Writes the numbering and the file's own fields back to the file.</summary>
    protected void WriteTo(FileModel file)
    {
        // An empty prefix is stored as null, while text made only of spaces is kept as it is.
        file.DeskNumberPrefix = Prefix.Length > 0 ? Prefix : null;
        file.CopyNumbering = ToSettings();
        // A null StartFrom stores 1, and a fractional value is cut to a whole number.
        file.FirstDeskNumber = (int)(StartFrom ?? 1);
        // The first sub-label is kept only for a section's number on a file with its own sub-number.
        if (FirstCopy == CopyFirstCopy.CopyFirstCopyPlain && !(Number == CopyPartNumberSource.CopyPartNumberInSection && file.SubNumber is > 0))
            file.FirstSubLabel = null;
        // With the set's total, a TotalNumber of 0 or null falls back to the file's NumCopies, so
        // a NumCopies of 12 stores 12. When the total is not the set's and the editor does not
        // edit one file, the file's totals are left untouched.
        if (Total == CopyTotal.Played)
        {
            // The set's total: the given number, else the file's number of copies.
            file.LastDeskNumber = TotalNumber is > 0 ? (int)TotalNumber.Value : file.NumCopies;
            file.TotalOverride = null;
        }
        else
        {
            // One file at a time: the file's own total, when given.
            if (IsOneFile)
                file.TotalOverride = Total != CopyTotal.Off && TotalNumber is > 0 ? (int?)TotalNumber.Value : null;
        }
    }

    /// <summary>
    /// Plans the labels for one file under the given numbering and joins their texts. A null file
    /// gives null and no labels give an empty text; six labels give the first four followed by ",
    /// …".
    /// </summary>
    internal static string? FormatExample(CopyLabelFile? part, CopyNumbering choice)
    {
        if (part is null)
            return null;
        var file = part with { Numbering = choice };
        var labels = new[] { file };
        // The file is planned on its own, so its labels are numbered as if it were the only file,
        // and only their Text is read.
        var planned = CopyLabelPlanner.Plan(labels, null).Labels;
        var list = planned.Select(l => l.Text).ToList();
        return string.Join(", ", list.Take(4)) + (list.Count > 4 ? ", …" : "");
    }
}
