/*
 * Holds the editable settings of one print configuration and keeps two derived values current: a
 * validity flag and a localized tooltip. Edits to printer, device or preset data, paper or print
 * type are merged, throttled, then checked by the print service against the model that ToModel
 * builds. The tooltip recombines that flag with paper, print type and the current culture. Three
 * observables gate the two-pages-per-sheet options in the view, and a second constructor loads a
 * stored PrintTypeModel on top of the first.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Settings.Printer;

public class PrintTypeViewModel : ReactiveValidationObject
{
    private readonly IPrintService _printService;
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Backs IsCurrentlyValid; only the throttled validity stream writes it, never a setter.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _isCurrentlyValid;
    private readonly ObservableAsPropertyHelper<string> _toolTipTextValue;
    private Guid _id;
    private PaperModel? _paperModel;
    private PrintType _printType;
    private PrintScaleMode _scaleMode;
    private PrintAlignment _alignment;
    private bool _enableTwoUpShrinkCompensation;
    private ImpositionMode _impositionMode;
    private PrintableAreaCompensationMode _printableAreaCompensationMode;
    private PrintableAreaMode _printableAreaMode;
    private string _selectedPrinter;
    private DevModeModel _devMode;
    private MacPrintPresetModel _macPrintPreset;

    public PrintTypeViewModel(IPrintService printService, TranslationSource translationSource,
        PaperModel? paperModel,  string? selectedPrinter
    )
    {
        _printService = printService;
        _translationSource = translationSource;
        _paperModel = paperModel;
        _selectedPrinter = selectedPrinter;

        // Each source is mapped to Unit so that properties of different types can be merged. The
        // chains through DevMode and MacPrintPreset also fire when a field inside the current
        // object changes without the object being replaced. StartWith forces one check at
        // construction, and Throttle waits for 300 ms without further change, so a burst of edits
        // yields a single service call.
        var propertyChangedStream = Observable
            .Merge(
                this.WhenAnyValue(x => x.SelectedPrinter).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MacPrintPreset).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode.PrinterName).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode.DriverVersion).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode.DevModeArray).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MacPrintPreset.PrinterName).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MacPrintPreset.ArchivedPrintInfo).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.PaperModel).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.PrintType).Select(_ => Unit.Default)
            )
            .StartWith(Unit.Default)
            .Throttle(TimeSpan.FromMilliseconds(300));

        // Valid-State für die Berechnung nur hier berechnen, damit es nicht doppelt ist (Performance!)
        _isCurrentlyValid = propertyChangedStream
            .Select(_ => GetIsValid())
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(IsCurrentlyValid));

        // Culture changes only trigger a rebuild; the combiner ignores the culture value itself.
        var cultureStream = _translationSource
            .WhenAnyValue(ts => ts.CurrentCulture);

        // CombineLatest waits until every source has emitted, and WhenAnyValue emits the current
        // value on subscription, so a tooltip exists at once. Until the first throttled check
        // arrives, it is built from IsCurrentlyValid's default of false.
        _toolTipTextValue = Observable
            .CombineLatest(
                this.WhenAnyValue(x => x.IsCurrentlyValid),
                this.WhenAnyValue(x => x.PaperModel),
                this.WhenAnyValue(x => x.PrintType),
                cultureStream,
                (valid, paper, printType, _) =>
            {
                // A missing paper gives an empty name rather than null in the formatted text.
                var paperName = paper?.Name ?? string.Empty;
                // The enum member name is the lookup key for the label.
                var printTypeLabel = _translationSource[printType.ToString()];
                if (!valid)
                    return _translationSource.GetStringWithLiteralArguments(
                        "PrintConfigurationInvalidToolTip", paperName, printTypeLabel);
                return _translationSource.GetStringWithLiteralArguments(
                    "PrintConfigurationToolTip", paperName, printTypeLabel);
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(ToolTipTextValue));

        this.IsTwoUpOrBooklet = this
            .WhenAnyValue(vm => vm.PrintType)
            .Select(pt => pt.IsTwoPagesPerSheet());
        // True only for a two-pages-per-sheet type with driver-managed imposition; any other imposition
        // mode turns the toggle off, even for such a type.
        this.TwoUpShrinkCompensationToggleEnabled = this
            .WhenAnyValue(vm => vm.PrintType, vm => vm.ImpositionMode)
            .Select(items =>
                items.Property1.IsTwoPagesPerSheet() &&
                items.Property2 == ImpositionMode.DriverManaged
            );
        // Uses the same rule as the shrink-compensation toggle, so both controls enable and
        // disable together.
        this.PrintableAreaCompensationModeToggleEnabled = this
            .WhenAnyValue(vm => vm.PrintType, vm => vm.ImpositionMode)
            .Select(items =>
                items.Property1.IsTwoPagesPerSheet() &&
                items.Property2 == ImpositionMode.DriverManaged
            );
    }

    /// <summary>
    /// The first constructor runs before any assignment below, so its subscriptions already exist
    /// and every setter here raises a change. These synchronous sets fall inside the 300 ms
    /// throttle window together with the initial StartWith tick. They therefore collapse into one
    /// validity check, made after DevMode and MacPrintPreset are in place.
    /// </summary>
    public PrintTypeViewModel(IPrintService printService, TranslationSource translationSource,
        PrintTypeModel printTypeModel
    )  : this(printService, translationSource, printTypeModel.PaperModel, printTypeModel.SelectedPrinter)
    {
        Id = printTypeModel.Id;
        PrintType = printTypeModel.PrintType;
        ScaleMode = printTypeModel.ScaleMode;
        Alignment = printTypeModel.Alignment;
        EnableTwoUpShrinkCompensation = printTypeModel.EnableTwoUpShrinkCompensation;
        ImpositionMode = printTypeModel.ImpositionMode;
        PrintableAreaCompensationMode = printTypeModel.PrintableAreaCompensationMode;
        PrintableAreaMode = printTypeModel.PrintableAreaMode;
        DevMode = printTypeModel.DevMode;
        MacPrintPreset = printTypeModel.MacPrintPreset;
    }
    
    /// <summary>
    /// Builds a fresh model on each call. It runs where the throttle delivers, off the UI thread,
    /// which is why the result passes through ObserveOn before it is published.
    /// </summary>
    private bool GetIsValid()
    {
        return _printService.IsPrintSettingValid(this.ToModel());
    }
    
    /// <summary>
    /// Returns the last published result; it changes at most once per quiet 300 ms period.
    /// </summary>
    public bool IsCurrentlyValid => _isCurrentlyValid.Value;
    public string ToolTipTextValue => _toolTipTextValue.Value;
    /// <summary>
    /// The installed printers the configuration can be given: the printer settings' own list.
    /// </summary>
    public IReadOnlyList<string> Printers { get; init; } = [];

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public PaperModel? PaperModel
    {
        get => _paperModel;
        set => this.RaiseAndSetIfChanged(ref _paperModel, value);
    }

    public PrintType PrintType
    {
        get => _printType;
        set => this.RaiseAndSetIfChanged(ref _printType, value);
    }

    public PrintScaleMode ScaleMode
    {
        get => _scaleMode;
        set => this.RaiseAndSetIfChanged(ref _scaleMode, value);
    }

    public PrintAlignment Alignment
    {
        get => _alignment;
        set => this.RaiseAndSetIfChanged(ref _alignment, value);
    }

    
    public IObservable<bool> TwoUpShrinkCompensationToggleEnabled { get; }
    public bool EnableTwoUpShrinkCompensation
    {
        get => _enableTwoUpShrinkCompensation;
        set => this.RaiseAndSetIfChanged(ref _enableTwoUpShrinkCompensation, value);
    }

    public IObservable<bool> IsTwoUpOrBooklet { get; }

    public ImpositionMode ImpositionMode
    {
        get => _impositionMode;
        set => this.RaiseAndSetIfChanged(ref _impositionMode, value);
    }

    public IObservable<bool> PrintableAreaCompensationModeToggleEnabled { get; }

    public PrintableAreaCompensationMode PrintableAreaCompensationMode
    {
        get => _printableAreaCompensationMode;
        set => this.RaiseAndSetIfChanged(ref _printableAreaCompensationMode, value);
    }

    public PrintableAreaMode PrintableAreaMode
    {
        get => _printableAreaMode;
        set => this.RaiseAndSetIfChanged(ref _printableAreaMode, value);
    }

    public string SelectedPrinter
    {
        get => _selectedPrinter;
        set => this.RaiseAndSetIfChanged(ref _selectedPrinter, value);
    }

    public DevModeModel DevMode
    {
        get => _devMode;
        set => this.RaiseAndSetIfChanged(ref _devMode, value);
    }

    public MacPrintPresetModel MacPrintPreset
    {
        get => _macPrintPreset;
        set => this.RaiseAndSetIfChanged(ref _macPrintPreset, value);
    }
    
    /// <summary>
    /// Serves both for saving and for GetIsValid, so a field left out here is neither stored nor
    /// seen by the validity check.
    /// </summary>
    public PrintTypeModel ToModel() => new()
    {
        Id = Id,
        PaperModel = PaperModel,
        PrintType = PrintType,
        ScaleMode = ScaleMode,
        Alignment = Alignment,
        EnableTwoUpShrinkCompensation = EnableTwoUpShrinkCompensation,
        ImpositionMode = ImpositionMode,
        PrintableAreaCompensationMode = PrintableAreaCompensationMode,
        PrintableAreaMode = PrintableAreaMode,
        SelectedPrinter = SelectedPrinter,
        DevMode = DevMode,
        MacPrintPreset = MacPrintPreset
    };

    /// <summary>
    /// Disposing the tooltip and validity helpers ends their subscriptions before the base object
    /// releases its own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTipTextValue.Dispose();
            _isCurrentlyValid.Dispose();
        }
        base.Dispose(disposing);
    }
}
