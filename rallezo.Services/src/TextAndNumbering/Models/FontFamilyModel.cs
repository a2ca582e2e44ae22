/*
 * Wraps an Avalonia font family with a display name and the font styles it has, raising ReactiveUI
 * change notifications for the family and the name. HasBoldStyle and HasItalicStyle read the style
 * keys of FontStyles, and a BoldItalic entry counts for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using rallezo.Domain.Entities;
using FontStyle = rallezo.Domain.Entities.FontStyle;

namespace rallezo.Services.TextAndNumbering.Models;

[Serializable]
public class FontFamilyModel : ReactiveObject
{
    private FontFamily? _fontFamily;
    private string _name;
    private SortedList<FontStyle, string> _fontStyles;

    public FontFamilyModel()
    {
    }

    public FontFamilyModel(FontFamily fontFamily)
    {
        _fontFamily = fontFamily;
        _name = fontFamily.Name;
        _fontStyles = new SortedList<FontStyle, string>();
    }

    public FontFamilyModel(FontFamily fontFamily, SortedList<FontStyle, string> fontFiles)
    {
        _fontFamily = fontFamily;
        _name = fontFamily.Name;
        _fontStyles = fontFiles;
    }

    public FontFamily? FontFamily
    {
        get { return _fontFamily; }
        set
        {
            // Setting a non-null family also overwrites Name with the family's name and announces the
            // change, so a name set earlier is replaced.
            this.RaiseAndSetIfChanged(ref _fontFamily, value);
            if (_fontFamily != null)
            {
                _name = _fontFamily.Name;
                this.RaisePropertyChanged(nameof(Name));
            }
        }
    }

    public string Name
    {
        get { return _name; }
        set { this.RaiseAndSetIfChanged(ref _name, value); }
    }

    /// <summary>
    /// The setter raises no change notification, so HasBoldStyle and HasItalicStyle are not
    /// announced again when the list is swapped.
    /// </summary>
    public SortedList<FontStyle, string> FontStyles
    {
        get { return _fontStyles; }
        set { _fontStyles = value; }
    }

    public bool HasBoldStyle => _fontStyles.Keys.Any(f => f == FontStyle.Bold || f == FontStyle.Bold_Italic);
    public bool HasItalicStyle => _fontStyles.Keys.Any(f => f == FontStyle.Italic || f == FontStyle.Bold_Italic);
}
