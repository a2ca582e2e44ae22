/*
 * Wraps one print-type configuration for the printer settings UI, exposing each setting as a
 * bindable property and asking the print service whether the combination is valid. The main
 * constructor wires reactive pipelines: a change to printer, driver data, paper or print type
 * re-runs validation after a short quiet period, and the result drives a brush and a localized
 * tooltip. The second constructor loads an existing PrintTypeModel, and ToModel turns the current
 * state back into one, which is also what validation checks.
 */
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;


namespace rallezo.ViewModels.Settings.Printer
{
    public class PrintTypeViewModel: ReactiveValidationObject
    {
        /// <summary>
        /// Paper and printer go straight into the fields before any subscription exists, so they
        /// raise no notifications; the pipelines still see them because WhenAnyValue emits the
        /// current value on subscription.
        /// </summary>
        public PrintTypeViewModel(IPrintService printService, TranslationSource translationSource, PaperModel paperModel, string selectedPrinter)
        {
            _printService = printService;
            _translationSource = translationSource;
            _paperModel = paperModel;
            _selectedPrinter = selectedPrinter;

            // Each source is mapped to Unit because only the fact of a change matters. StartWith
            // forces one check with no change at all, and Throttle passes on the latest signal
            // only after 300 ms without another one, so a burst of edits, such as the second
            // constructor setting ten properties, ends in one validation call.
            var printConfigurationChanged = Observable.Merge(
                this.WhenAnyValue(x => x.SelectedPrinter).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MacPrintPreset).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode.PrinterName).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode.DriverVersion).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.DevMode.DevModeArray).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MacPrintPreset.PrinterName).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.MacPrintPreset.ArchivedPrintInfo).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.PaperModel).Select(_ => Unit.Default),
                this.WhenAnyValue(x => x.PrintType).Select(_ => Unit.Default))
                .StartWith(Unit.Default)
                .Throttle(TimeSpan.FromMilliseconds(300));

            // GetIsValid builds a fresh model on each signal, so the check sees the property
            // values at that moment.
            var isValidObservable = printConfigurationChanged
                .Select(_ => GetIsValid());
            // Throttle emits on a background scheduler, so the result is moved to the UI thread
            // before it becomes a bindable property; until the first result arrives the property
            // reads false, which makes the brush below start out red.
            _isCurrentlyValid = isValidObservable.ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.IsCurrentlyValid);

            _validationBrush = this.WhenAnyValue(x => x.IsCurrentlyValid)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(valid => valid ? Brushes.Black : Brushes.Red)
                .ToProperty(this, x => x.ValidationBrush);

            // Used only as a trigger below, so the tooltip is translated again when the UI
            // language changes.
            IObservable<CultureInfo> cultureObservable = _translationSource.WhenAnyValue(
                ts => ts.CurrentCulture);

            // CombineLatest runs again whenever validity, paper, print type or culture changes,
            // using the latest value of each; the culture value itself is ignored and only forces
            // GetString to be called again.
            _toolTipTextValue = Observable.CombineLatest(
                this.WhenAnyValue(x => x.IsCurrentlyValid),
                this.WhenAnyValue(x => x.PaperModel),
                this.WhenAnyValue(x => x.PrintType),
                cultureObservable,
                (valid, paper, printType, _) =>
                {
                    // A null paper yields an empty name, so the tooltip still renders with no
                    // paper chosen.
                    var paperName = paper?.Name ?? string.Empty;
                    // Both resource strings receive the paper name and the enum name of the print
                    // type as arguments; only the key depends on validity.
                    if (!valid)
                    {
                        return _translationSource.GetString("PrintConfigurationInvalidToolTip", paperName, printType.ToString());
                    }

                    return _translationSource.GetString("PrintConfigurationToolTip", paperName, printType.ToString());
                })
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ToolTipTextValue);

            IsTwoUpOrBooklet = this.WhenAnyValue(vm => vm.PrintType)
                .Select(pt => pt.IsTwoPagesPerSheet());

            // A print type passing IsTwoPagesPerSheet with ImpositionMode.Disabled yields true;
            // the same type with any other imposition mode yields false.
            TwoUpShrinkCompensationToggleEnabled = this.WhenAnyValue(
                vm => vm.PrintType,
                vm => vm.ImpositionMode)
                .Select(items =>
                {
                    return items.Item1.IsTwoPagesPerSheet() && items.Item2 == ImpositionMode.Disabled;
                });

            // Same rule as the shrink compensation toggle, watching both inputs so a change to
            // either re-evaluates it.
            PrintableAreaCompensationModeToggleEnabled = this.WhenAnyValue(
                vm => vm.PrintType,
                vm => vm.ImpositionMode)
                .Select(items =>
                {
                    return items.Item1.IsTwoPagesPerSheet() && items.Item2 == ImpositionMode.Disabled;
                });
        }

        /// <summary>
        /// Chains to the main constructor first so all pipelines exist, then assigns through the
        /// setters, which raise notifications that the throttled validation collapses into one
        /// check.
        /// </summary>
        public PrintTypeViewModel(IPrintService printService, TranslationSource translationSource, PrintTypeModel printTypeModel)
            : this(printService, translationSource, printTypeModel.PaperModel, printTypeModel.SelectedPrinter)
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
        /// Validity is decided entirely by the print service from the snapshot ToModel builds; it
        /// runs off the UI thread inside the throttled pipeline.
        /// </summary>
        private bool GetIsValid()
        {
            return _printService.IsPrintSettingValid(ToModel());
        }

        public bool IsCurrentlyValid => _isCurrentlyValid.Value;

        public string ToolTipTextValue => _toolTipTextValue.Value;

        public IBrush ValidationBrush => _validationBrush.Value;

        public Guid Id
        {
            get => _id;
            set => this.RaiseAndSetIfChanged(ref _id, value);
        }

        public PaperModel PaperModel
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
        /// Every settable property is carried over; a property added to the view model but not here
        /// would be ignored by validation and lost from the returned model.
        /// </summary>
        public PrintTypeModel ToModel()
        {
            return new PrintTypeModel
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

        }

        private readonly IPrintService _printService;
        private readonly TranslationSource _translationSource;
        /// <summary>
        /// Hold the latest values emitted by the constructor pipelines and back the read-only
        /// properties above.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isCurrentlyValid;
        private readonly ObservableAsPropertyHelper<string> _toolTipTextValue;
        private readonly ObservableAsPropertyHelper<IBrush> _validationBrush;

        private Guid _id;
        private PaperModel _paperModel;
        private PrintType _printType;
        private PrintScaleMode _scaleMode;
        private PrintAlignment _alignment;
        private bool _enableTwoUpShrinkCompensation;
        private ImpositionMode _impositionMode;
        private PrintableAreaCompensationMode _printableAreaCompensationMode;
        private PrintableAreaMode _printableAreaMode;

        /// <summary>
        /// These three values, and the inner members of the last two, all feed the validation
        /// trigger.
        /// </summary>
        private string _selectedPrinter;
        private DevModeModel _devMode;
        private MacPrintPresetModel _macPrintPreset;
    }
}
