/*
 * Lists the available font families and returns the raw byte contents of a chosen typeface.
 */
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Services.TextAndNumbering;

public interface IFontService
{
    IList<FontFamilyModel> Fonts { get; }

    byte[] GetFontBytes(TypefaceModel typeface);
}
