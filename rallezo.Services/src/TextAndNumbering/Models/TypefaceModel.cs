/*
 * Pairs a font family with a domain font style and derives the Avalonia style, weight and Typeface
 * from them, plus a font file name from the family's style entries. Each derived property is
 * computed from the two stored fields on every read, so a change to FontStyle or FontFamilyModel
 * shows on the next read without any refresh step.
 */
using System.Linq;
using rallezo.Domain.Entities;
using AvaloniaFontWeight = Avalonia.Media.FontWeight;
using AvaloniaFontStyle = Avalonia.Media.FontStyle;
using AvaloniaTypeface = Avalonia.Media.Typeface;
using AvaloniaFontStretch = Avalonia.Media.FontStretch;

namespace rallezo.Services.TextAndNumbering.Models;

public class TypefaceModel
{
    private FontFamilyModel _fontFamilyModel;
    private FontStyle _fontStyle;

    /// <summary>
    /// Neither argument is checked; a null family only surfaces when FontFileName or TypeFace is
    /// read.
    /// </summary>
    public TypefaceModel(FontFamilyModel fontFamilyModel, FontStyle fontStyle)
    {
        _fontFamilyModel = fontFamilyModel;
        _fontStyle = fontStyle;
    }

    public FontFamilyModel FontFamilyModel
    {
        get => _fontFamilyModel;
        set => _fontFamilyModel = value;
    }

    public FontStyle FontStyle
    {
        get => _fontStyle;
        set => _fontStyle = value;
    }

    public AvaloniaFontStyle AvaloniaFontStyle
    {
        get => GetAvaloniaFontStyle();
    }

    public AvaloniaFontWeight AvaloniaFontWeight
    {
        get => GetAvaloniaFontWeight();
    }

    public string FontFileName
    {
        // Returns the Value of the first FontStyles entry whose Key equals FontStyle; First throws
        // InvalidOperationException when the family has no entry for that style.
        get => FontFamilyModel.FontStyles.Select(x => x).Where(x => x.Key == FontStyle).First().Value;
    }

    public AvaloniaTypeface TypeFace
    {
        // Builds a new Typeface on every read, always with Normal stretch.
        get => new(FontFamilyModel.FontFamily, AvaloniaFontStyle, AvaloniaFontWeight, AvaloniaFontStretch.Normal);
    }

    private AvaloniaFontStyle GetAvaloniaFontStyle()
    {
        // Only slant is decided here: Italic and Bold_Italic give Italic, all others Normal;
        // boldness comes from the weight instead.
        switch (_fontStyle)
        {
            case rallezo.Domain.Entities.FontStyle.Italic:
                return AvaloniaFontStyle.Italic;

            case rallezo.Domain.Entities.FontStyle.Bold_Italic:
                return AvaloniaFontStyle.Italic;

            case rallezo.Domain.Entities.FontStyle.Bold:
                return AvaloniaFontStyle.Normal;

            case rallezo.Domain.Entities.FontStyle.Regular:
                return AvaloniaFontStyle.Normal;

            default:
                return AvaloniaFontStyle.Normal;
        }
    }
    
    private AvaloniaFontWeight GetAvaloniaFontWeight()
    {
        // Bold and Bold_Italic give Bold, all others Normal, so Bold_Italic ends up as Italic
        // style with Bold weight.
        switch (_fontStyle)
        {
            case rallezo.Domain.Entities.FontStyle.Italic:
                return AvaloniaFontWeight.Normal;

            case rallezo.Domain.Entities.FontStyle.Bold_Italic:
                return AvaloniaFontWeight.Bold;

            case rallezo.Domain.Entities.FontStyle.Bold:
                return AvaloniaFontWeight.Bold;

            case rallezo.Domain.Entities.FontStyle.Regular:
                return AvaloniaFontWeight.Normal;

            default:
                return AvaloniaFontWeight.Normal;
        }
    }
}
