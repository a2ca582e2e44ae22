/*
 * Backs the dialog that creates or edits a custom paper size, holding width and height each as one
 * Length, so the millimetre, centimetre and inch properties are three views of the same value. Any
 * unit setter replaces the stored length and raises change notifications for all three views. This
 * keeps the fields in sync and lets CanSave, which watches only the millimetre values, react to
 * whichever unit is edited. Edit is called before showing the dialog when changing an existing
 * paper; Paper then builds the result and keeps the original Id and layout flags.
 */
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using UnitsNet;
using LengthUnit = UnitsNet.Units.LengthUnit;

namespace rallezo.ViewModels.Settings.Printer;

public class AddOrEditPaperDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Set only by Edit; while it is null the dialog is adding, so Paper uses a new Guid and false
    /// layout flags.
    /// </summary>
    private PaperUseModel? _initPaper;
    private Length _height;
    private string _name = string.Empty;
    private LengthUnit _lengthUnit = LengthUnit.Millimeter;
    /// <summary>
    /// A default Length is zero, so CanSave starts false until both sizes are entered.
    /// </summary>
    private Length _width;

    public AddOrEditPaperDialogViewModel()
    {
        // WhenAnyValue emits the current values at once, so the flag is known before any input; it
        // needs a non-blank name and rounded millimetre sizes above zero.
        CanSave = this
            .WhenAnyValue(x => x.Name, x => x.WidthMillimeters, x => x.HeightMillimeters)
            .Select(x => !string.IsNullOrWhiteSpace(x.Property1) && x.Property2 > 0 && x.Property3 > 0);

        // Exactly one of the three flags is true for millimetre, centimetre or inch; any other
        // unit hides all three.
        MillimetersVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Millimeter);


        CentimetersVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Centimeter);


        InchesVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Inch);
    }

    public void Edit(PaperUseModel paperUseModel)
    {
        _initPaper = paperUseModel;
        _name = paperUseModel.Name;
        WidthMillimeters = paperUseModel.WidthMillimeters;
        HeightMillimeters = paperUseModel.HeightMillimeters;
    }

    /// <summary>
    /// Built anew on every read. PaperKind and PaperType are always Custom and IsCustom is always
    /// true, so an edited paper also saves as custom. Without Edit, each read yields a different
    /// Id.
    /// </summary>
    public PaperUseModel Paper => new()
    {
        Id = _initPaper == null ? Guid.NewGuid() : _initPaper.Id,
        Name = Name,
        WidthMillimeters = WidthMillimeters,
        HeightMillimeters = HeightMillimeters,
        PaperKind = PaperKind.Custom,
        PaperType = PaperType.Custom,
        Single = _initPaper?.Single ?? false,
        DoubleLong = _initPaper?.DoubleLong ?? false,
        DoubleShort = _initPaper?.DoubleShort ?? false,
        TwoUp = _initPaper?.TwoUp ?? false,
        Booklet = _initPaper?.Booklet ?? false,
        IsCustom = true
    };

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public double WidthInches
    {
        get => LengthPrecision.Round(_width.Inches);
        set
        {
            // For example, 8.5 inches stores a length whose Millimeters is 215.9 before rounding,
            // and WidthCentimeters reads from that same value.
            _width = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    public double WidthCentimeters
    {
        get => LengthPrecision.Round(_width.Centimeters);
        set
        {
            _width = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    public double WidthMillimeters
    {
        get => LengthPrecision.Round(_width.Millimeters);
        set
        {
            _width = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    public double HeightInches
    {
        get => LengthPrecision.Round(_height.Inches);
        set
        {
            _height = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public double HeightCentimeters
    {
        get => LengthPrecision.Round(_height.Centimeters);
        set
        {
            _height = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public double HeightMillimeters
    {
        get => LengthPrecision.Round(_height.Millimeters);
        set
        {
            _height = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public LengthUnit LengthUnit
    {
        get => _lengthUnit;
        set => this.RaiseAndSetIfChanged(ref _lengthUnit, value);
    }

    public IObservable<bool> MillimetersVisible { get; }
    public IObservable<bool> CentimetersVisible { get; }
    public IObservable<bool> InchesVisible { get; }
    public IObservable<bool> CanSave { get; }
}
