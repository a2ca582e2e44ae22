/*
 * Decides whether a slash separates a number from its total.
 */
namespace rallezo.Domain.Entities;

public enum FractionBarDisplayType
{
    Always,
    WhenTotal
}

public static class FractionBarDisplayTypeExtensions
{
    /// <summary>
    /// Always returns "/" whatever hasTotal is; WhenTotal returns "/" only when hasTotal is true,
    /// and an empty string otherwise.
    /// </summary>
    public static string GetFractionBar(this FractionBarDisplayType fractionBarDisplayType, bool hasTotal)
    {
        if (fractionBarDisplayType == FractionBarDisplayType.Always)
        {
            return "/";
        }

        return hasTotal ? "/" : "";
    }
}
