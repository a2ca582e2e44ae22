/*
 * Holds four page margins, each stored once as a UnitsNet Length and exposed as six double
 * properties that read and write the same value in PDF points, inches, hundredths of an inch,
 * centimetres, millimetres and 96-per-inch device-independent pixels. Each setter converts its
 * input into that margin's single Length field and then raises change notifications for all six
 * properties of the margin, so a bound view showing any other unit re-reads the new value. The
 * margins are independent, no call order is required, and the last setter used for a margin wins.
 */
using ReactiveUI;
using UnitsNet;

namespace rallezo.Services.TextAndNumbering.Models;

/// <summary>
/// Derives from ReactiveObject so the RaisePropertyChanged calls in every setter reach
/// PropertyChanged subscribers such as data bindings.
/// </summary>
public class MarginsModel : ReactiveObject
{
    /// <summary>
    /// The single stored value behind all six Left properties, so they cannot disagree beyond
    /// floating-point rounding; until a setter runs it holds the default Length value.
    /// </summary>
    private Length _leftMargin;
    /// <summary>
    /// Backing value for the six Top properties, kept the same way as the left margin.
    /// </summary>
    private Length _topMargin;
    private Length _rightMargin;
    private Length _bottomMargin;
    
    /// <summary>
    /// PDF units are UnitsNet DtpPoints, 72 per inch: setting 72 stores one inch, after which the
    /// Left properties read 1 inch, 2.54 cm, 25.4 mm, 100 hundredths and 96 pixels.
    /// </summary>
    public double LeftMarginPdfUnits
    {
        get => _leftMargin.DtpPoints;
        set
        {
            // The value is stored as given, with no range check, so a negative margin is kept like
            // any other.
            _leftMargin = Length.FromDtpPoints(value);
            // All six Left names are raised, this property's own included, because they are views
            // of one field; dropping a call leaves that unit stale in bound views. The names are
            // string literals, so renaming a property means editing every matching string.
            // Notifications fire on each set, even when the value did not change.
            this.RaisePropertyChanged("LeftMarginPdfUnits");
            this.RaisePropertyChanged("LeftMarginInches");
            this.RaisePropertyChanged("LeftMarginHundrethInches");
            this.RaisePropertyChanged("LeftMarginCentimeters");
            this.RaisePropertyChanged("LeftMarginMillimeters");
            this.RaisePropertyChanged("LeftMarginDeviceIndependentPixels");
        }
    }

    /// <summary>
    /// Inches are stored directly; reading back in another unit goes through double conversion, so
    /// setting 1 reads 2.54 cm within floating-point rounding.
    /// </summary>
    public double LeftMarginInches
    {
        get => _leftMargin.Inches;
        set
        {
            _leftMargin = Length.FromInches(value);
            this.RaisePropertyChanged("LeftMarginPdfUnits");
            this.RaisePropertyChanged("LeftMarginInches");
            this.RaisePropertyChanged("LeftMarginHundrethInches");
            this.RaisePropertyChanged("LeftMarginCentimeters");
            this.RaisePropertyChanged("LeftMarginMillimeters");
            this.RaisePropertyChanged("LeftMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// The hundredths scaling is done here rather than by UnitsNet: the getter multiplies inches by
    /// 100 and the setter divides by 100, so 50 stores half an inch, which reads as 36 PDF units or
    /// 1.27 cm.
    /// </summary>
    public double LeftMarginHundrethInches
    {
        get => _leftMargin.Inches * 100d;
        set
        {
            _leftMargin = Length.FromInches(value / 100d);
            this.RaisePropertyChanged("LeftMarginPdfUnits");
            this.RaisePropertyChanged("LeftMarginInches");
            this.RaisePropertyChanged("LeftMarginHundrethInches");
            this.RaisePropertyChanged("LeftMarginCentimeters");
            this.RaisePropertyChanged("LeftMarginMillimeters");
            this.RaisePropertyChanged("LeftMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// Setting 2.54 stores one inch, so LeftMarginPdfUnits then reads 72.
    /// </summary>
    public double LeftMarginCentimeters
    {
        get => _leftMargin.Centimeters;
        set
        {
            _leftMargin = Length.FromCentimeters(value);
            this.RaisePropertyChanged("LeftMarginPdfUnits");
            this.RaisePropertyChanged("LeftMarginInches");
            this.RaisePropertyChanged("LeftMarginHundrethInches");
            this.RaisePropertyChanged("LeftMarginCentimeters");
            this.RaisePropertyChanged("LeftMarginMillimeters");
            this.RaisePropertyChanged("LeftMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// Setting 10 stores one centimetre; LeftMarginHundrethInches then reads about 39.37 and
    /// LeftMarginPdfUnits about 28.35.
    /// </summary>
    public double LeftMarginMillimeters
    {
        get => _leftMargin.Millimeters;
        set
        {
            _leftMargin = Length.FromMillimeters(value);
            this.RaisePropertyChanged("LeftMarginPdfUnits");
            this.RaisePropertyChanged("LeftMarginInches");
            this.RaisePropertyChanged("LeftMarginHundrethInches");
            this.RaisePropertyChanged("LeftMarginCentimeters");
            this.RaisePropertyChanged("LeftMarginMillimeters");
            this.RaisePropertyChanged("LeftMarginDeviceIndependentPixels");
        }
    }
    
    // https://learn.microsoft.com/en-us/dotnet/desktop/winforms/advanced/why-high-resolution-drawing-is-important-in-windows-forms?view=netframeworkdesktop-4.8
    public double LeftMarginDeviceIndependentPixels
    {
        // Uses a fixed 96 per inch with no display-scale lookup, so the result does not depend on
        // the screen: one inch reads 96 and 36 PDF units read 48.
        get => _leftMargin.Inches * 96d;
        set
        {
            // Dividing first lets the value be stored in inches; 48 becomes 0.5 inch, which
            // LeftMarginMillimeters reads as 12.7.
            var inches = value / 96d;
            _leftMargin = Length.FromInches(inches);
            this.RaisePropertyChanged("LeftMarginPdfUnits");
            this.RaisePropertyChanged("LeftMarginInches");
            this.RaisePropertyChanged("LeftMarginHundrethInches");
            this.RaisePropertyChanged("LeftMarginCentimeters");
            this.RaisePropertyChanged("LeftMarginMillimeters");
            this.RaisePropertyChanged("LeftMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// The Top properties mirror the Left ones but use _topMargin and raise only Top names, so
    /// changing the top margin never notifies left, right or bottom bindings.
    /// </summary>
    public double TopMarginPdfUnits
    {
        get => _topMargin.DtpPoints;
        set
        {
            _topMargin = Length.FromDtpPoints(value);
            // Every Top setter raises the same six names in the same order; a new unit property
            // has to be added to each of these lists.
            this.RaisePropertyChanged("TopMarginPdfUnits");
            this.RaisePropertyChanged("TopMarginInches");
            this.RaisePropertyChanged("TopMarginHundrethInches");
            this.RaisePropertyChanged("TopMarginCentimeters");
            this.RaisePropertyChanged("TopMarginMillimeters");
            this.RaisePropertyChanged("TopMarginDeviceIndependentPixels");
        }
    }

    public double TopMarginInches
    {
        get => _topMargin.Inches;
        set
        {
            _topMargin = Length.FromInches(value);
            this.RaisePropertyChanged("TopMarginPdfUnits");
            this.RaisePropertyChanged("TopMarginInches");
            this.RaisePropertyChanged("TopMarginHundrethInches");
            this.RaisePropertyChanged("TopMarginCentimeters");
            this.RaisePropertyChanged("TopMarginMillimeters");
            this.RaisePropertyChanged("TopMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// Same scaling by 100 as the left margin: 25 means a quarter inch, or 18 PDF units.
    /// </summary>
    public double TopMarginHundrethInches
    {
        get => _topMargin.Inches * 100d;
        set
        {
            _topMargin = Length.FromInches(value / 100d);
            this.RaisePropertyChanged("TopMarginPdfUnits");
            this.RaisePropertyChanged("TopMarginInches");
            this.RaisePropertyChanged("TopMarginHundrethInches");
            this.RaisePropertyChanged("TopMarginCentimeters");
            this.RaisePropertyChanged("TopMarginMillimeters");
            this.RaisePropertyChanged("TopMarginDeviceIndependentPixels");
        }
    }
    
    public double TopMarginCentimeters
    {
        get => _topMargin.Centimeters;
        set
        {
            _topMargin = Length.FromCentimeters(value);
            this.RaisePropertyChanged("TopMarginPdfUnits");
            this.RaisePropertyChanged("TopMarginInches");
            this.RaisePropertyChanged("TopMarginHundrethInches");
            this.RaisePropertyChanged("TopMarginCentimeters");
            this.RaisePropertyChanged("TopMarginMillimeters");
            this.RaisePropertyChanged("TopMarginDeviceIndependentPixels");
        }
    }
    
    public double TopMarginMillimeters
    {
        get => _topMargin.Millimeters;
        set
        {
            _topMargin = Length.FromMillimeters(value);
            this.RaisePropertyChanged("TopMarginPdfUnits");
            this.RaisePropertyChanged("TopMarginInches");
            this.RaisePropertyChanged("TopMarginHundrethInches");
            this.RaisePropertyChanged("TopMarginCentimeters");
            this.RaisePropertyChanged("TopMarginMillimeters");
            this.RaisePropertyChanged("TopMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// Same fixed 96-per-inch factor: 19.2 here is 0.2 inch, or 14.4 PDF units.
    /// </summary>
    public double TopMarginDeviceIndependentPixels
    {
        get => _topMargin.Inches * 96d;
        set
        {
            var inches = value / 96d;
            _topMargin = Length.FromInches(inches);
            this.RaisePropertyChanged("TopMarginPdfUnits");
            this.RaisePropertyChanged("TopMarginInches");
            this.RaisePropertyChanged("TopMarginHundrethInches");
            this.RaisePropertyChanged("TopMarginCentimeters");
            this.RaisePropertyChanged("TopMarginMillimeters");
            this.RaisePropertyChanged("TopMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// The Right properties follow the same pattern over _rightMargin, so setting any one updates
    /// the other five readings.
    /// </summary>
    public double RightMarginPdfUnits
    {
        get => _rightMargin.DtpPoints;
        set
        {
            _rightMargin = Length.FromDtpPoints(value);
            // Only Right names are raised, so bindings to the other margins are left untouched.
            this.RaisePropertyChanged("RightMarginPdfUnits");
            this.RaisePropertyChanged("RightMarginInches");
            this.RaisePropertyChanged("RightMarginHundrethInches");
            this.RaisePropertyChanged("RightMarginCentimeters");
            this.RaisePropertyChanged("RightMarginMillimeters");
            this.RaisePropertyChanged("RightMarginDeviceIndependentPixels");
        }
    }

    public double RightMarginInches
    {
        get => _rightMargin.Inches;
        set
        {
            _rightMargin = Length.FromInches(value);
            this.RaisePropertyChanged("RightMarginPdfUnits");
            this.RaisePropertyChanged("RightMarginInches");
            this.RaisePropertyChanged("RightMarginHundrethInches");
            this.RaisePropertyChanged("RightMarginCentimeters");
            this.RaisePropertyChanged("RightMarginMillimeters");
            this.RaisePropertyChanged("RightMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// Scaled by 100 both ways: 75 stores 0.75 inch, which reads as 54 PDF units.
    /// </summary>
    public double RightMarginHundrethInches
    {
        get => _rightMargin.Inches * 100d;
        set
        {
            _rightMargin = Length.FromInches(value / 100d);
            this.RaisePropertyChanged("RightMarginPdfUnits");
            this.RaisePropertyChanged("RightMarginInches");
            this.RaisePropertyChanged("RightMarginHundrethInches");
            this.RaisePropertyChanged("RightMarginCentimeters");
            this.RaisePropertyChanged("RightMarginMillimeters");
            this.RaisePropertyChanged("RightMarginDeviceIndependentPixels");
        }
    }
    
    public double RightMarginCentimeters
    {
        get => _rightMargin.Centimeters;
        set
        {
            _rightMargin = Length.FromCentimeters(value);
            this.RaisePropertyChanged("RightMarginPdfUnits");
            this.RaisePropertyChanged("RightMarginInches");
            this.RaisePropertyChanged("RightMarginHundrethInches");
            this.RaisePropertyChanged("RightMarginCentimeters");
            this.RaisePropertyChanged("RightMarginMillimeters");
            this.RaisePropertyChanged("RightMarginDeviceIndependentPixels");
        }
    }
    
    public double RightMarginMillimeters
    {
        get => _rightMargin.Millimeters;
        set
        {
            _rightMargin = Length.FromMillimeters(value);
            this.RaisePropertyChanged("RightMarginPdfUnits");
            this.RaisePropertyChanged("RightMarginInches");
            this.RaisePropertyChanged("RightMarginHundrethInches");
            this.RaisePropertyChanged("RightMarginCentimeters");
            this.RaisePropertyChanged("RightMarginMillimeters");
            this.RaisePropertyChanged("RightMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// With 96 per inch, 144 means 1.5 inches, or 108 PDF units and 3.81 cm.
    /// </summary>
    public double RightMarginDeviceIndependentPixels
    {
        get => _rightMargin.Inches * 96d;
        set
        {
            var inches = value / 96d;
            _rightMargin = Length.FromInches(inches);
            this.RaisePropertyChanged("RightMarginPdfUnits");
            this.RaisePropertyChanged("RightMarginInches");
            this.RaisePropertyChanged("RightMarginHundrethInches");
            this.RaisePropertyChanged("RightMarginCentimeters");
            this.RaisePropertyChanged("RightMarginMillimeters");
            this.RaisePropertyChanged("RightMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// The Bottom properties complete the set with the same conversions over _bottomMargin.
    /// </summary>
    public double BottomMarginPdfUnits
    {
        get => _bottomMargin.DtpPoints;
        set
        {
            _bottomMargin = Length.FromDtpPoints(value);
            // All six Bottom names are raised on every set so each unit view refreshes.
            this.RaisePropertyChanged("BottomMarginPdfUnits");
            this.RaisePropertyChanged("BottomMarginInches");
            this.RaisePropertyChanged("BottomMarginHundrethInches");
            this.RaisePropertyChanged("BottomMarginCentimeters");
            this.RaisePropertyChanged("BottomMarginMillimeters");
            this.RaisePropertyChanged("BottomMarginDeviceIndependentPixels");
        }
    }

    public double BottomMarginInches
    {
        get => _bottomMargin.Inches;
        set
        {
            _bottomMargin = Length.FromInches(value);
            this.RaisePropertyChanged("BottomMarginPdfUnits");
            this.RaisePropertyChanged("BottomMarginInches");
            this.RaisePropertyChanged("BottomMarginHundrethInches");
            this.RaisePropertyChanged("BottomMarginCentimeters");
            this.RaisePropertyChanged("BottomMarginMillimeters");
            this.RaisePropertyChanged("BottomMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// 100 here is one inch, so BottomMarginMillimeters then reads 25.4.
    /// </summary>
    public double BottomMarginHundrethInches
    {
        get => _bottomMargin.Inches * 100d;
        set
        {
            _bottomMargin = Length.FromInches(value / 100d);
            this.RaisePropertyChanged("BottomMarginPdfUnits");
            this.RaisePropertyChanged("BottomMarginInches");
            this.RaisePropertyChanged("BottomMarginHundrethInches");
            this.RaisePropertyChanged("BottomMarginCentimeters");
            this.RaisePropertyChanged("BottomMarginMillimeters");
            this.RaisePropertyChanged("BottomMarginDeviceIndependentPixels");
        }
    }
    
    public double BottomMarginCentimeters
    {
        get => _bottomMargin.Centimeters;
        set
        {
            _bottomMargin = Length.FromCentimeters(value);
            this.RaisePropertyChanged("BottomMarginPdfUnits");
            this.RaisePropertyChanged("BottomMarginInches");
            this.RaisePropertyChanged("BottomMarginHundrethInches");
            this.RaisePropertyChanged("BottomMarginCentimeters");
            this.RaisePropertyChanged("BottomMarginMillimeters");
            this.RaisePropertyChanged("BottomMarginDeviceIndependentPixels");
        }
    }
    
    public double BottomMarginMillimeters
    {
        get => _bottomMargin.Millimeters;
        set
        {
            _bottomMargin = Length.FromMillimeters(value);
            this.RaisePropertyChanged("BottomMarginPdfUnits");
            this.RaisePropertyChanged("BottomMarginInches");
            this.RaisePropertyChanged("BottomMarginHundrethInches");
            this.RaisePropertyChanged("BottomMarginCentimeters");
            this.RaisePropertyChanged("BottomMarginMillimeters");
            this.RaisePropertyChanged("BottomMarginDeviceIndependentPixels");
        }
    }
    
    /// <summary>
    /// The last of the 24 margin properties; like the other pixel properties it assumes 96 per
    /// inch, so 72 here means 0.75 inch, or 54 PDF units.
    /// </summary>
    public double BottomMarginDeviceIndependentPixels
    {
        get => _bottomMargin.Inches * 96d;
        set
        {
            var inches = value / 96d;
            _bottomMargin = Length.FromInches(inches);
            this.RaisePropertyChanged("BottomMarginPdfUnits");
            this.RaisePropertyChanged("BottomMarginInches");
            this.RaisePropertyChanged("BottomMarginHundrethInches");
            this.RaisePropertyChanged("BottomMarginCentimeters");
            this.RaisePropertyChanged("BottomMarginMillimeters");
            this.RaisePropertyChanged("BottomMarginDeviceIndependentPixels");
        }
    }
}
