/*
 * Keeps width and height as UnitsNet Length values and exposes each in DtpPoints, inches,
 * hundredths of an inch, centimetres and millimetres. Every getter rounds through
 * LengthPrecision.Round. Every setter replaces the whole length, so all the unit views always
 * describe one value. Only the millimetre properties are serialised.
 */
using System.Text.Json.Serialization;
using rallezo.Infrastructure.Conversion;
using UnitsNet;

namespace rallezo.Services.Editor.Models;

public class RectangularCanvasObjectModel : CanvasObjectModel
{
    private Length _width;

    private Length _height;

    #region Width

    [JsonIgnore]
    public double WidthPdfUnits
    {
        get => LengthPrecision.Round(_width.DtpPoints);
        set => _width = Length.FromDtpPoints(value);
    }

    [JsonIgnore]
    public double WidthInches
    {
        get => LengthPrecision.Round(_width.Inches);
        set => _width = Length.FromInches(value);
    }

    [JsonIgnore]
    public double WidthHundrethInches
    {
        get => LengthPrecision.Round(_width.Inches * 100);
        // Hundredths are divided by 100 before they are stored: 250 becomes 2.5 inches.
        set => _width = Length.FromInches(value / 100.0);
    }

    [JsonIgnore]
    public double WidthCentimeters
    {
        get => LengthPrecision.Round(_width.Centimeters);
        set => _width = Length.FromCentimeters(value);
    }


    /// <summary>
    /// Not marked JsonIgnore, so width is saved and loaded in millimetres; the other width views
    /// read the same stored length.
    /// </summary>
    public double WidthMillimeters
    {
        get => LengthPrecision.Round(_width.Millimeters);
        set => _width = Length.FromMillimeters(value);
    }

    #endregion

    #region Height

    [JsonIgnore]
    public double HeightPdfUnits
    {
        get => LengthPrecision.Round(_height.DtpPoints);
        set => _height = Length.FromDtpPoints(value);
    }

    [JsonIgnore]
    public double HeightInches
    {
        get => LengthPrecision.Round(_height.Inches);
        set => _height = Length.FromInches(value);
    }

    [JsonIgnore]
    public double HeightHundrethInches
    {
        get => LengthPrecision.Round(_height.Inches * 100);
        set => _height = Length.FromInches(value / 100.0);
    }

    [JsonIgnore]
    public double HeightCentimeters
    {
        get => LengthPrecision.Round(_height.Centimeters);
        set => _height = Length.FromCentimeters(value);
    }

    /// <summary>
    /// Likewise the only serialised height; setting HeightInches to 1 reads back here as 25.4.
    /// </summary>
    public double HeightMillimeters
    {
        get => LengthPrecision.Round(_height.Millimeters);
        set => _height = Length.FromMillimeters(value);
    }

    #endregion
}
