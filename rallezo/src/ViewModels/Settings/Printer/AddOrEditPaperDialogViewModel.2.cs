/*
 * Backs a dialog that creates or edits a custom paper size and turns it into a PaperUseModel.
 * Width and height are each stored as one UnitsNet Length, so setting any unit property recomputes
 * the other two and raises all three notifications. Observables built from the name, the
 * millimetre sizes and the chosen display unit decide when saving is allowed and which unit inputs
 * are shown. Call Edit before reading Paper so the edited paper's Id and print flags are kept.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using ReactiveUI;
using UnitsNet;

namespace rallezo.ViewModels.Settings.Printer;

public class AddOrEditPaperDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Set only by Edit; while it is null, Paper creates a new Id and sets every print flag to
    /// false.
    /// </summary>
    private PaperUseModel? _initPaper;
    private string _name = string.Empty;
    
    private Length _width;
    private Length _height;
    private LengthUnit _lengthUnit = LengthUnit.Millimeters;
    
    public AddOrEditPaperDialogViewModel()
    {
        // True only when the name has a non-blank character and both sizes are above zero in
        // millimetres; the inch and centimetre setters also raise the millimetre notifications, so
        // this updates whichever unit is edited.
        CanSave = this
            .WhenAnyValue(x => x.Name, x => x.WidthMillimeters, x => x.HeightMillimeters)
            .Select(x => !string.IsNullOrWhiteSpace(x.Item1) && x.Item2 > 0 && x.Item3 > 0);
        
        // Each unit has its own flag, true only while LengthUnit equals that unit, so at most one
        // set of unit inputs is visible; millimetres is the default.
        MillimetersVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Millimeters);
        CentimetersVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Centimeters);
        InchesVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Inches);
    }
    
    public void Edit(PaperUseModel paperUseModel)
    {
        _initPaper = paperUseModel;
        
        // Assigned to the field rather than the property, so unlike the sizes below it raises no
        // change notification.
        _name = paperUseModel.Name;
        WidthMillimeters = paperUseModel.WidthMillimeters;
        HeightMillimeters = paperUseModel.HeightMillimeters;
    }
    
    /// <summary>
    /// Builds a new model on every read. Id and the Single, DoubleLong, DoubleShort, TwoUp and
    /// Booklet flags come from the edited paper when there is one, while PaperKind, PaperType and
    /// IsCustom are fixed.
    /// </summary>
    public PaperUseModel Paper => new PaperUseModel
    {
        Id = _initPaper == null ? Guid.NewGuid() : _initPaper.Id,
        Name = Name,
        WidthMillimeters = WidthMillimeters,
        HeightMillimeters = HeightMillimeters,

        // Default
        PaperKind = PaperKind.Sheet,
        PaperType = PaperType.None,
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
        get => _width.Inches;
        set
        {
            // Example: setting 1 stores one inch, so WidthCentimeters then reads 2.54 and
            // WidthMillimeters reads 25.4; all three notifications fire even when the value is
            // unchanged.
            _width = Length.FromInches(value);
            this.RaisePropertyChanged();
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }
    
    public double WidthCentimeters
    {
        get => _width.Centimeters;
        set
        {
            _width = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged();
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }
    public double WidthMillimeters
    {
        get => _width.Millimeters;
        set
        {
            _width = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged();
        }
    }
    public double HeightInches
    {
        get => _height.Inches;
        set
        {
            _height = Length.FromInches(value);
            this.RaisePropertyChanged();
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }
    public double HeightCentimeters
    {
        get => _height.Centimeters;
        set
        {
            _height = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged();
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }
    public double HeightMillimeters
    {
        get => _height.Millimeters;
        set
        {
            _height = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged();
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
