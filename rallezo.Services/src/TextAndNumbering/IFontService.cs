/*
 * Lists font families and finds font files, either for a typeface or, through a nullable lookup,
 * by family, weight and italic.
 */
using System.Collections.Generic;
using rallezo.Services.TextAndNumbering.Models;

namespace rallezo.Services.TextAndNumbering;

public interface IFontService
{
    IList<FontFamilyModel> Fonts { get; }
    FontFile GetFontFile(TypefaceModel typeface);
    FontFile? TryGetFontFile(string family, int weight, bool italic);
}
