/*
 * Edits how one file's printed copies are numbered, with a rendered label preview and stepping
 * through copies. The constructor loads the file's prefix and numbering into the shared editor
 * state, then subscribes to the file's properties so that the derived texts, examples, total
 * options and preview label follow every change to the file. User edits reach the file through
 * OnEdited, which writes the editor state back to it. The step commands change CopyLabelsStart on
 * the file directly, and that change comes back through the same subscriptions. All subscriptions
 * live in _subscriptions until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using ReactiveUI;

namespace rallezo.ViewModels.Printing;

public sealed class FileCopyNumbersViewModel : CopyNumbersEditorViewModel, IDisposable
{
    private readonly CompositeDisposable _subscriptions = new();
    private readonly FileModel _file;
    private readonly IPdfDrawingService? _pdfDrawingService;
    /// <summary>
    /// The Total choice last seen, so OnEdited can tell a switch of Total apart from any other
    /// edit.
    /// </summary>
    private CopyTotal _loadedTotal;

    /// <summary>
    /// Index into CopyLabelTexts of the copy shown; RefreshPreviewCopy clamps it, so stepping past
    /// either end is corrected on the next refresh.
    /// </summary>
    private int _previewIndex;
    /// <summary>
    /// Fires on each preview step so the render pipeline redraws even though CopyLabelTexts has not
    /// changed.
    /// </summary>
    private readonly Subject<Unit> _previewStepped = new();
    private const int PreviewWidth = 684;
    private const int PreviewHeight = 360;

    public FileCopyNumbersViewModel(
        FileModel file,
        IPdfDrawingService? pdfDrawingService = null,
        CopyNumbersTexts? texts = null) : base(texts)
    {
        _file = file;
        _pdfDrawingService = pdfDrawingService;

        Loading(() =>
        {
            LoadSettings(file.DeskNumberPrefix, file.CopyNumbering);
            LoadFileFields(file);
        });
        // Captured after loading so that the first edit is compared against the file's own Total.
        _loadedTotal = Total;

        ResetCommand = ReactiveCommand.Create(Reset);
        IncrementNumberCommand = ReactiveCommand.Create(() => StepNumber(1));
        DecrementNumberCommand = ReactiveCommand.Create(() => StepNumber(-1));
        IncrementSubNumberCommand = ReactiveCommand.Create(() => StepLetter(1));
        DecrementSubNumberCommand = ReactiveCommand.Create(() => StepLetter(-1));
        // Enabled only while RefreshPreviewCopy reports a copy before or after the one shown.
        PreviousPreviewCommand = ReactiveCommand.Create(
            () => StepPreview(-1), this.WhenAnyValue(x => x.HasPreviousPreview));
        NextPreviewCommand = ReactiveCommand.Create(
            () => StepPreview(1), this.WhenAnyValue(x => x.HasNextPreview));

        // Derived values the page binds to, written from the file rather
        // than held alongside it.
        _file.WhenAnyValue(f => f.CopyLabelsCounted, f => f.CopyLabelsStart)
            .Subscribe(_ =>
            {
                TotalPlaceholder = _file.CopyLabelsCounted?.ToString();
                HasStart = _file.CopyLabelsStart != null;
                LabelNumberText = _file.CopyLabelsStart?.Number.ToString() ?? "";
                // A sub-number of zero means no letter, so the text is null rather than a
                // formatted zero.
                LabelSubNumberText = _file.CopyLabelsStart is { SubNumber: > 0 } first
                    ? LetterFormat.Format(first.SubNumber)
                    : null;
            })
            .DisposeWith(_subscriptions);
        // Examples depend on the start label, copy count and desk range, so a change to any of
        // them rebuilds them.
        _file.WhenAnyValue(
                f => f.CopyLabelsStart, f => f.NumCopies, f => f.FirstDeskNumber, f => f.LastDeskNumber)
            .Subscribe(_ => RefreshExamples())
            .DisposeWith(_subscriptions);

        _file.WhenAnyValue(f => f.CopyTotalCounts)
            .Subscribe(_ => RefreshTotalOptions())
            .DisposeWith(_subscriptions);
        _file.WhenAnyValue(f => f.NumCopies)
            .Subscribe(copies => PreviewNeedsCopies = copies <= 0)
            .DisposeWith(_subscriptions);

        _file.WhenAnyValue(f => f.CopyLabelTexts)
            .Subscribe(_ => RefreshPreviewCopy())
            .DisposeWith(_subscriptions);

        // Built only in the same case where CanPreview is true.
        if (pdfDrawingService is not null && _file is PDFFileModel pdfFile)
        {
            // Throttle waits for 200 ms of quiet, so a burst of steps renders once. Switch drops a
            // render that a newer one has superseded. ObserveOn brings the result back to the UI
            // thread before the Bitmap is created and assigned.
            Observable.Switch(_file.WhenAnyValue(f => f.CopyLabelTexts)
                .Select(_ => Unit.Default)
                .Merge(_previewStepped)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .Select(_ => Observable.FromAsync(() => RenderPreviewAsync(pdfFile))))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(rendered =>
                {
                    // A null image means there was no label or rendering failed: the preview is
                    // cleared and marked unavailable, and overflow is reported only alongside an
                    // image.
                    Preview = rendered.Png is null
                        ? null
                        : new Bitmap(new MemoryStream(rendered.Png));
                    IsPreviewUnavailable = rendered.Png is null;
                    PreviewOverflows = rendered.Png is not null && rendered.Overflows;
                })
                .DisposeWith(_subscriptions);
        }
    }

    public void Dispose()
    {
        // Subscriptions are stopped before the subject is disposed; clearing Preview drops the
        // last bitmap reference.
        _subscriptions.Dispose();
        _previewStepped.Dispose();
        Preview = null;
    }

    private void StepPreview(int step)
    {
        // Clears the old overflow warning at once, so it is not shown against the new copy while
        // that copy renders.
        PreviewOverflows = false;
        _previewIndex += step;
        RefreshPreviewCopy();
        _previewStepped.OnNext(Unit.Default);
    }

    private void RefreshPreviewCopy()
    {
        var labels = _file.CopyLabelTexts;
        // A null or empty label list hides the preview and disables both step directions.
        if (labels is not { Count: > 0 })
        {
            PreviewLabel = null;
            PreviewPosition = null;
            CanStepPreview = false;
            HasPreviousPreview = false;
            HasNextPreview = false;
            return;
        }

        // Also corrects the index after the list shrinks: with index 5 and 3 labels, the index
        // becomes 2.
        _previewIndex = Math.Clamp(_previewIndex, 0, labels.Count - 1);
        PreviewLabel = labels[_previewIndex];

        var first = CopyLabelPlanner.FirstCopyPrinted(_file);
        // For a part, the total is the label count. Otherwise it is the larger of the last desk
        // and the last printed number: first 3, 4 labels and LastDeskNumber 5 give max(5, 6) = 6,
        // so CopyOf receives 3 and 6 for index 0.
        var total = IsPart
            ? labels.Count
            : Math.Max(_file.LastDeskNumber, first + labels.Count - 1);
        PreviewPosition = Texts.CopyOf((first + _previewIndex), total);
        CanStepPreview = labels.Count > 1;
        HasPreviousPreview = _previewIndex > 0;
        HasNextPreview = _previewIndex < labels.Count - 1;
    }

    /// <summary>
    /// Reads PreviewLabel once at the start, so a later step does not change what this call
    /// renders. Every exception becomes a result value, so the pipeline never sees OnError and
    /// never ends its subscription.
    /// </summary>
    private async Task<(byte[]? Png, bool Overflows)> RenderPreviewAsync(PDFFileModel file)
    {
        var label = PreviewLabel;
        if (label is null || _pdfDrawingService is null)
        {
            return (null, false);
        }

        byte[]? png;
        try
        {
            png = await _pdfDrawingService.RenderCopyLabelPreviewAsync(
                file, label, PreviewWidth, PreviewHeight);
        }
        catch (Exception)
        {
            return (null, false);
        }

        try
        {
            // The overflow check runs only when an image exists; if the check fails, the image is
            // kept and no overflow is reported.
            return (png, png is not null && await _pdfDrawingService.CopyLabelOverflowsAsync(label));
        }
        catch (Exception)
        {
            return (png, false);
        }
    }

    /// <summary>
    /// A null CombinedCount counts as 1, so only two or more combined parts qualify.
    /// </summary>
    protected override bool HasCombinedParts => _file.CombinedCount.GetValueOrDefault(1) > 1;

    protected override bool PartHasOwnSubNumber => _file.SubNumber > 0;

    protected override SectionModel TotalSection => _file.SectionDetails;

    protected override IReadOnlyDictionary<CopyTotal, int?> TotalCounts => _file.CopyTotalCounts;

    /// <summary>
    /// A part with its own sub-number uses the default letter format; otherwise the format is built
    /// from the chosen SuffixStyle.
    /// </summary>
    private SubNumberFormat LetterFormat =>
        HasOwnSubNumber ? SubNumberFormat.Default : new SubNumberFormat(SuffixStyle, "", false, false);

    /// <summary>
    /// Builds one sample CopyLabelFile from this file's numbering fields under a fixed "Spare"
    /// numbering and returns it as both the first and the next example.
    /// </summary>
    protected override (CopyLabelFile? Copy, CopyLabelFile? PartNumbering) ExampleParts()
    {
        // A pair needs somewhere to start.
        if (_file.CopyLabelsStart == null &&
            _file.PlayerWithinOrchestraIndex == null &&
            _file.PlayerWithinSectionIndex == null)
        {
            return (null, null);
        }

        const string originalName = "example";
        var spare = new CopyNumbering(
            default(CopyNumberStyle),
            default(CopyPartNumberSource),
            default(CopyFirstCopy),
            default(CopyCombinedParts),
            default(CopyExtraCopies),
            null,
            "",
            null,
            TotalStyle.TotalOnAll,
            default(FractionBarDisplayType),
            0,
            "Spare");
        var within = _file.PlayerWithinOrchestraIndex;
        var sub = _file.SubNumber ?? 0;
        // A null or zero CombinedCount is counted as one part.
        var countedParts = Math.Max(1, _file.CombinedCount ?? 1);

        var first = CopyLabelPlanner.FirstCopyPrinted(_file);
        // Floored at 1, so the example still shows a label when NumCopies is 0.
        var copies = Math.Max(1, _file.NumCopies);
        var last = _file.LastDeskNumber;
        var total = _file.CopyLabelsStart?.Number;
        var label = _file.CopyLabelsStart;
        // The start letter is kept only if a sub-label was picked or it differs from the part's
        // own sub-number. With sub 2, start letter 2 and no FirstSubLabel, start is 0; with
        // FirstSubLabel set, start is 2.
        var start = label is not null && (_file.FirstSubLabel is not null || label.SubNumber != sub)
            ? label.SubNumber
            : 0;

        var example = new CopyLabelFile(
            originalName,
            spare,
            null,
            within,
            _file.PlayerWithinSectionIndex,
            sub,
            _file.SubNumberText,
            null,
            countedParts,
            null,
            first,
            copies,
            last,
            total,
            null,
            start);

        return (example, example);
    }

    /// <summary>
    /// Does nothing without a start label. The number is floored at 1, so stepping down from 1
    /// stays at 1.
    /// </summary>
    private void StepNumber(int step)
    {
        var start = _file.CopyLabelsStart;
        if (start is null)
        {
            return;
        }

        var number = Math.Max(1, start.Number + step);
        _file.FirstLabel = number;
        // Replacing the record raises the file's change notification, which refreshes the texts
        // and examples.
        _file.CopyLabelsStart = start with { Number = number };
    }

    /// <summary>
    /// A part with its own sub-number keeps a letter of at least 1. Otherwise, falling to zero or
    /// below removes the letter, and any positive letter switches the choice to LettersFromFirst.
    /// </summary>
    private void StepLetter(int step)
    {
        var start = _file.CopyLabelsStart;
        if (start is null)
        {
            return;
        }

        var letter = start.SubNumber + step;

        if (HasOwnSubNumber)
        {
            // A part named by its sub-number starts at its own.
            letter = Math.Max(1, letter);
            _file.FirstSubLabel = letter;
        }
        else if (letter <= 0)
        {
            letter = 0;
            if (Copies == CopiesChoice.LettersFromFirst)
            {
                // With no letter left, letters cannot start from the first copy, so the choice
                // falls back to NumberThenLetters.
                Copies = CopiesChoice.NumberThenLetters;
            }
            _file.FirstSubLabel = null;
        }
        else
        {
            Copies = CopiesChoice.LettersFromFirst;
            _file.FirstSubLabel = letter;
        }

        _file.CopyLabelsStart = start with { SubNumber = letter };
    }

    public override string? FileName => _file.FileName;

    public override bool HasFileFields => true;

    public override bool IsOneFile => true;

    public override bool CanPreview => _pdfDrawingService is not null && _file is PDFFileModel;

    public override bool HasReset => true;

    /// <summary>
    /// When Total has changed, TotalNumber is reloaded from the file: the last desk for Full,
    /// otherwise TotalOverride. Every edit then writes the editor state to the file.
    /// </summary>
    protected override void OnEdited()
    {
        if (Total != _loadedTotal)
        {
            _loadedTotal = Total;
            Loading(() =>
            {
                var fallback = Total == CopyTotal.Played ? _file.LastDeskNumber : _file.TotalOverride;
                TotalNumber = fallback is { } number ? number : null;
            });
        }

        WriteTo(_file);
    }

    /// <summary>
    /// Loads the file's default numbering (null settings when it has none), starts from 1, and sets
    /// the total number to NumCopies for Full. The result is written to the file, and then both
    /// first-label overrides are cleared.
    /// </summary>
    private void Reset()
    {
        var defaults = _file.DefaultCopyNumbers;
        Loading(() =>
        {
            LoadSettings(defaults?.Prefix, defaults?.CopyNumbering);
            StartFrom = 1;
            TotalNumber = Total == CopyTotal.Played ? _file.NumCopies : null;
        });
        _loadedTotal = Total;
        WriteTo(_file);
        _file.FirstLabel = null;
        _file.FirstSubLabel = null;
    }
}
