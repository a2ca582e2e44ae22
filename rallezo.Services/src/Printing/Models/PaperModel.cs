/*
 * Describes one paper size with an id, a name, a kind and a type. Width and height are stored as
 * UnitsNet Length values, so the same size can be read or edited in PDF points, inches, hundredths
 * of an inch, centimeters or millimeters. Each unit property converts on the fly from that single
 * stored Length. Each setter replaces the Length and raises change notifications for all five
 * views of that dimension. Equality compares the id, the name, the kind and the rounded millimeter
 * sizes, and it also accepts PaperUseModel instances.
 */
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using ReactiveUI;
using System;
using UnitsNet;

namespace rallezo.Services.Printing.Models;

public class PaperModel : ReactiveObject, IPaper
{
    private Guid _id;
    private string _name;
    /// <summary>
    /// These two fields are the only stored sizes; every width and height property below is a
    /// conversion of one of them.
    /// </summary>
    private Length _width;
    private Length _height;
    /// <summary>
    /// Stays Custom unless set later; of the three constructors, only the copy constructor assigns
    /// it.
    /// </summary>
    private PaperType _paperType = PaperType.Custom;

    /// <summary>
    /// Sets only the name to an empty string; id, width and height keep their default values.
    /// </summary>
    public PaperModel()
    {
        _name = "";
    }

    /// <summary>
    /// Sizes go through the millimeter setters, which turn them into stored Length values;
    /// PaperType is not taken here.
    /// </summary>
    public PaperModel(Guid id, string name, PaperKind paperKind, double widthMm, double heightMm)
    {
        _id = id;
        _name = name;
        _paperKind = paperKind;
        WidthMillimeters = widthMm;
        HeightMillimeters = heightMm;
    }

    /// <summary>
    /// Copies the base fields, including PaperType, but not IsCustom, which stays false. Sizes are
    /// copied through the rounded millimeter getters, so the copy holds the rounded millimeter
    /// value, not the original Length.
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
        get { return _id; }
        set { this.RaiseAndSetIfChanged(ref _id, value); }
    }

    public string Name
    {
        get { return _name; }
        set { this.RaiseAndSetIfChanged(ref _name, value); }
    }

    #region Widths

    /// <summary>
    /// DTP points are 1/72 inch, the unit PDF uses. A 210 mm width reads here as about 595.28 and
    /// as about 8.27 in inches, before rounding. Every width setter raises the same five
    /// notifications, even when the value is unchanged, so all bound width fields refresh together.
    /// </summary>
    public double WidthPdfUnits
    {
        get => _width.DtpPoints.Round();
        set
        {
            _width = Length.FromDtpPoints(value);
            this.RaisePropertyChanged("WidthPdfUnits");
            this.RaisePropertyChanged("WidthInches");
            this.RaisePropertyChanged("WidthHundrethInches");
            this.RaisePropertyChanged("WidthCentimeters");
            this.RaisePropertyChanged("WidthMillimeters");
        }
    }

    public double WidthInches
    {
        get => _width.Inches.Round();
        set
        {
            _width = Length.FromInches(value);
            this.RaisePropertyChanged("WidthPdfUnits");
            this.RaisePropertyChanged("WidthInches");
            this.RaisePropertyChanged("WidthHundrethInches");
            this.RaisePropertyChanged("WidthCentimeters");
            this.RaisePropertyChanged("WidthMillimeters");
        }
    }

    /// <summary>
    /// Hundredths of an inch: setting 850 stores 8.5 inches, and reading multiplies back by 100
    /// before rounding.
    /// </summary>
    public double WidthHundrethInches
    {
        get => (_width.Inches * 100).Round();
        set
        {
            _width = Length.FromInches(value / 100);
            this.RaisePropertyChanged("WidthPdfUnits");
            this.RaisePropertyChanged("WidthInches");
            this.RaisePropertyChanged("WidthHundrethInches");
            this.RaisePropertyChanged("WidthCentimeters");
            this.RaisePropertyChanged("WidthMillimeters");
        }
    }

    public double WidthCentimeters
    {
        get => _width.Centimeters.Round();
        set
        {
            _width = Length.FromCentimeters(value);
            this.RaisePropertyChanged("WidthPdfUnits");
            this.RaisePropertyChanged("WidthInches");
            this.RaisePropertyChanged("WidthHundrethInches");
            this.RaisePropertyChanged("WidthCentimeters");
            this.RaisePropertyChanged("WidthMillimeters");
        }
    }


    public double WidthMillimeters
    {
        get => _width.Millimeters.Round();
        set
        {
            _width = Length.FromMillimeters(value);
            this.RaisePropertyChanged("WidthPdfUnits");
            this.RaisePropertyChanged("WidthInches");
            this.RaisePropertyChanged("WidthHundrethInches");
            this.RaisePropertyChanged("WidthCentimeters");
            this.RaisePropertyChanged("WidthMillimeters");
        }
    }

    #endregion Widths

    #region Heights

    /// <summary>
    /// Heights follow the same scheme as widths on their own stored Length; changing a height never
    /// raises a width notification.
    /// </summary>
    public double HeightPdfUnits
    {
        get => _height.DtpPoints.Round();
        set
        {
            _height = Length.FromDtpPoints(value);
            this.RaisePropertyChanged("HeightPdfUnits");
            this.RaisePropertyChanged("HeightInches");
            this.RaisePropertyChanged("HeightHundrethInches");
            this.RaisePropertyChanged("HeightCentimeters");
            this.RaisePropertyChanged("HeightMillimeters");
        }
    }

    public double HeightInches
    {
        get => _height.Inches.Round();
        set
        {
            _height = Length.FromInches(value);
            this.RaisePropertyChanged("HeightPdfUnits");
            this.RaisePropertyChanged("HeightInches");
            this.RaisePropertyChanged("HeightHundrethInches");
            this.RaisePropertyChanged("HeightCentimeters");
            this.RaisePropertyChanged("HeightMillimeters");
        }
    }

    public double HeightHundrethInches
    {
        get => (_height.Inches * 100).Round();
        set
        {
            _height = Length.FromInches(value / 100);
            this.RaisePropertyChanged("HeightPdfUnits");
            this.RaisePropertyChanged("HeightInches");
            this.RaisePropertyChanged("HeightHundrethInches");
            this.RaisePropertyChanged("HeightCentimeters");
            this.RaisePropertyChanged("HeightMillimeters");
        }
    }

    public double HeightCentimeters
    {
        get => _height.Centimeters.Round();
        set
        {
            _height = Length.FromCentimeters(value);
            this.RaisePropertyChanged("HeightPdfUnits");
            this.RaisePropertyChanged("HeightInches");
            this.RaisePropertyChanged("HeightHundrethInches");
            this.RaisePropertyChanged("HeightCentimeters");
            this.RaisePropertyChanged("HeightMillimeters");
        }
    }

    public double HeightMillimeters
    {
        get => _height.Millimeters.Round();
        set
        {
            _height = Length.FromMillimeters(value);
            this.RaisePropertyChanged("HeightPdfUnits");
            this.RaisePropertyChanged("HeightInches");
            this.RaisePropertyChanged("HeightHundrethInches");
            this.RaisePropertyChanged("HeightCentimeters");
            this.RaisePropertyChanged("HeightMillimeters");
        }
    }

    #endregion Heights

    public PaperType PaperType
    {
        get { return _paperType; }
        set { this.RaiseAndSetIfChanged(ref _paperType, value); }
    }


    private PaperKind _paperKind;
    public PaperKind PaperKind
    {
        get { return _paperKind; }
        set { this.RaiseAndSetIfChanged(ref _paperKind, value); }
    }


    /// <summary>
    /// This flag is separate from PaperType; neither setter changes the other.
    /// </summary>
    private bool _isCustom;
    public bool IsCustom
    {
        get { return _isCustom; }
        set { this.RaiseAndSetIfChanged(ref _isCustom, value); }
    }

    /// <summary>
    /// Only exact PaperModel and PaperUseModel instances can be equal; any other runtime type,
    /// including other subclasses, returns false before the cast. Sizes are compared through the
    /// rounded millimeter getters, so lengths that round to the same value count as equal.
    /// PaperType, IsCustom and a PaperUseModel's print-type flags are ignored.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        var type = obj.GetType();
        if (type != typeof(PaperModel) && type != typeof(PaperUseModel))
        {
            return false;
        }

        PaperModel compareModel = (PaperModel)obj;

        if (compareModel.Id != Id)
        {
            return false;
        }

        if (compareModel.Name != Name)
        {
            return false;
        }

        if (compareModel.PaperKind != PaperKind)
        {
            return false;
        }

        if (compareModel.HeightMillimeters != HeightMillimeters)
        {
            return false;
        }

        if (compareModel.WidthMillimeters != WidthMillimeters)
        {
            return false;
        }

        return true;
    }
}
