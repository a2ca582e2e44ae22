/*
 * Describes one paper size as an observable object: an id, a name, a kind, a cut type, and a width
 * and height that can be read or written in DTP points, inches, hundredths of an inch, centimetres
 * or millimetres. Each dimension is kept in one UnitsNet Length, so every unit property for it is
 * a view of the same value and converts on read. Writing in any unit raises change notices for all
 * five unit properties of that dimension, which keeps bound fields for the other units in step.
 * Equals compares identity, name, kind and millimetre size.
 */
using rallezo.Domain.Entities;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using UnitsNet;

namespace rallezo.Services.Printing.Models;

public class PaperModel : ReactiveObject, IPaper
{
    private Guid _id;
    private string _name;
    private Length _width;
    private Length _height;
    /// <summary>
    /// Starts as Cut; only the copy constructor sets it from another model.
    /// </summary>
    private PaperType _paperType = PaperType.Cut;
    private PaperKind _paperKind;
    private bool _isCustom;

    /// <summary>
    /// Only the name is set; id, kind and both dimensions keep their default values.
    /// </summary>
    public PaperModel()
    {
        _name = "";
    }

    /// <summary>
    /// Sizes go through the millimetre setters, so change notices are raised during construction;
    /// PaperType stays Cut and IsCustom stays false.
    /// </summary>
    public PaperModel(Guid id,
        string name,
        PaperKind paperKind,
        double widthMm,
        double heightMm)
    {
        _id = id;
        _name = name;
        _paperKind = paperKind;
        WidthMillimeters = widthMm;
        HeightMillimeters = heightMm;
    }

    /// <summary>
    /// Copies id, name, kind, both sizes in millimetres and paper type; IsCustom is not copied and
    /// starts false.
    /// </summary>
    public PaperModel(PaperModel paperModel)
    {
        _id = paperModel.Id;
        _name = paperModel.Name;
        _paperKind = paperModel.PaperKind;
        WidthMillimeters = paperModel.WidthMillimeters;
        HeightMillimeters = paperModel.HeightMillimeters;
        PaperType = paperModel.PaperType;
    }

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    /// <summary>
    /// Reads the width in DTP points, 72 to the inch, so a width set as 8.5 inches reads as 612.
    /// </summary>
    public double WidthPdfUnits
    {
        get
        {
            return _width.DtpPoints;
        }
        // Unlike RaiseAndSetIfChanged, this always raises all five notices, even when the new
        // value equals the old one.
        set
        {
            // Stores the value in points; the other units are converted from it on each read.
            _width = Length.FromDtpPoints(value);
            this.RaisePropertyChanged(nameof(WidthPdfUnits));
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthHundrethInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    public double WidthInches
    {
        get
        {
            return _width.Inches;
        }
        set
        {
            _width = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(WidthPdfUnits));
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthHundrethInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    /// <summary>
    /// Hundredths of an inch are derived from inches: writing 850 stores 8.5 inches, which reads
    /// back as 215.9 millimetres.
    /// </summary>
    public double WidthHundrethInches
    {
        get
        {
            return _width.Inches * 100.0;
        }
        set
        {
            _width = Length.FromInches(value / 100.0);
            this.RaisePropertyChanged(nameof(WidthPdfUnits));
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthHundrethInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    public double WidthCentimeters
    {
        get
        {
            return _width.Centimeters;
        }
        set
        {
            _width = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(WidthPdfUnits));
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthHundrethInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    public double WidthMillimeters
    {
        get
        {
            return _width.Millimeters;
        }
        set
        {
            _width = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(WidthPdfUnits));
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthHundrethInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
        }
    }

    /// <summary>
    /// Height mirrors the width properties unit for unit, raising notices only for the five height
    /// properties.
    /// </summary>
    public double HeightPdfUnits
    {
        get
        {
            return _height.DtpPoints;
        }
        set
        {
            _height = Length.FromDtpPoints(value);
            this.RaisePropertyChanged(nameof(HeightPdfUnits));
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightHundrethInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public double HeightInches
    {
        get
        {
            return _height.Inches;
        }
        set
        {
            _height = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(HeightPdfUnits));
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightHundrethInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    /// <summary>
    /// Same scaling as WidthHundrethInches: writing 1100 stores 11 inches, which is 279.4
    /// millimetres.
    /// </summary>
    public double HeightHundrethInches
    {
        get
        {
            return _height.Inches * 100.0;
        }
        set
        {
            _height = Length.FromInches(value / 100.0);
            this.RaisePropertyChanged(nameof(HeightPdfUnits));
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightHundrethInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public double HeightCentimeters
    {
        get
        {
            return _height.Centimeters;
        }
        set
        {
            _height = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(HeightPdfUnits));
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightHundrethInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public double HeightMillimeters
    {
        get
        {
            return _height.Millimeters;
        }
        set
        {
            _height = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(HeightPdfUnits));
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightHundrethInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
        }
    }

    public PaperType PaperType
    {
        get => _paperType;
        set => this.RaiseAndSetIfChanged(ref _paperType, value);
    }

    public PaperKind PaperKind
    {
        get => _paperKind;
        set => this.RaiseAndSetIfChanged(ref _paperKind, value);
    }
    /// <summary>
    /// Not set by any constructor here and not part of Equals.
    /// </summary>
    public bool IsCustom
    {
        get => _isCustom;
        set => this.RaiseAndSetIfChanged(ref _isCustom, value);
    }

    /// <summary>
    /// Equals accepts exactly PaperModel or PaperUseModel objects; any further subtype returns
    /// false even with equal fields. A PaperUseModel passes the cast because it derives from
    /// PaperModel, and its use flags, PaperType and IsCustom are not compared. Sizes are compared
    /// as exact millimetre doubles, with no tolerance.
    /// </summary>
    public override bool Equals(object? obj) {
        if (obj == null) return false;
        // The check uses the run-time type of obj, not of this, so a PaperModel equals a
        // PaperUseModel with the same compared fields.
        if (obj.GetType() != typeof(PaperModel) && obj.GetType() != typeof(PaperUseModel))
            return false;
        var paperModelObj = (PaperModel)obj;
        if (paperModelObj.Id != this.Id)
            return false;
        if (paperModelObj.Name != this.Name)
            return false;
        if (paperModelObj.PaperKind != this.PaperKind)
            return false;
        if (paperModelObj.HeightMillimeters != this.HeightMillimeters)
            return false;
        if (paperModelObj.WidthMillimeters != this.WidthMillimeters)
            return false;
        return true;
    }
}
