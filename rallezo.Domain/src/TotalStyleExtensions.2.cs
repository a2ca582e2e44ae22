/*
 * Builds part-number text such as "3/8" from a number, a total, a total style and a fraction-bar
 * rule.
 */
namespace rallezo.Domain.Entities;

public static class TotalStyleExtensions
{
    /// <summary>
    /// With prefix "D", number 3 of 8 and TotalOnLast, HasTotal is false, so the result is "D3"
    /// under WhenTotal but "D3/" under Always.
    /// </summary>
    public static string GetNumberText(this TotalStyle totalStyle, int number, int total, FractionBarDisplayType fractionBarDisplayType, string prefix = "")
    {
        var hasTotal = totalStyle.HasTotal(number, total);
        var fractionBar = fractionBarDisplayType.GetFractionBar(hasTotal);
        var onlyNumberText = $"{prefix}{number}{fractionBar}";
        var withTotalText = $"{prefix}{number}{fractionBar}{total}";
           
        var ret = hasTotal ? withTotalText : onlyNumberText;

        return ret;
    }

    /// <summary>
    /// TotalOnFirstAndLast is true for number 1 or when number equals total; NumberOnly and
    /// unlisted styles never show the total.
    /// </summary>
    public static bool HasTotal(this TotalStyle totalStyle, int number, int total) =>
        totalStyle switch
        {
            TotalStyle.NumberOnly => false,
            TotalStyle.TotalOnAll => true,
            TotalStyle.TotalOnFirst => number == 1,
            TotalStyle.TotalOnLast => number == total,
            TotalStyle.TotalOnFirstAndLast => number == 1 || number == total,
            _ => false
        };
}
