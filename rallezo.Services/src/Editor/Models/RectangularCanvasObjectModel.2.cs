/*
 * Stores a canvas object's width and height as UnitsNet lengths and exposes each in several units.
 * Every setter replaces the single stored length, and every getter converts from it, so values set
 * in one unit read back in any other.
 */
using UnitsNet;
using UnitsNet.Units;

namespace rallezo.Services.Editor.Models;

/// <summary>
/// The model is the dto for a canvas object 
/// </summary>
public class RectangularCanvasObjectModel : CanvasObjectModel
{
    private Length _width;
    private Length _height;

    /// <summary>
    /// DTP points are 1/72 inch, the unit PDF pages use, so 72 reads back as one inch.
    /// </summary>
    public double WidthPdfUnits
    {       
        get => _width.DtpPoints;
        set => _width = Length.FromDtpPoints(value);
    }

    public double WidthInches
    {
        get => _width.Inches;
        set => _width = Length.FromInches(value);
    }

    /// <summary>
    /// This is in hundredths of an inch, so setting 850 stores 8.5 inches.
    /// </summary>
    public double WidthHundrethInches
    {
        get => _width.Inches * 100;
        set => _width = Length.FromInches(value / 100);
    }

    public double WidthCentimeters
    {
        get => _width.Centimeters;
        set => _width = Length.FromCentimeters(value);
    }

    public double WidthMillimeters
    {
        get => _width.Millimeters;
        set => _width = Length.FromMillimeters(value);
    }

    /// <summary>
    /// This uses 96 device-independent pixels per inch, so 96 is one inch and 48 is half an inch.
    /// </summary>
    public double WidthDeviceIndependentPixels
    {
        get => _width.Inches * 96;
        set 
        {
            var inches = value / 96;
            _width = Length.FromInches(inches);
        }
    }

    public double HeightPdfUnits
    {
        get => _height.DtpPoints;
        set => _height = Length.FromDtpPoints(value);
    }

    public double HeightInches
    {
        get => _height.Inches;
        set => _height = Length.FromInches(value);
    }

    public double HeightHundrethInches
    {
        get => _height.Inches * 100;
        set => _height = Length.FromInches(value / 100);
    }

    public double HeightCentimeters
    {
        get => _height.Centimeters;
        set => _height = Length.FromCentimeters(value);
    }

    public double HeightMillimeters
    {
        get => _height.Millimeters;
        set => _height = Length.FromMillimeters(value);
    }

    public double HeightDeviceIndependentPixels
    {
        get => _height.Inches * 96;
        set
        {
            var inches = value / 96;
            _height = Length.FromInches(inches);
        }
    }
}
