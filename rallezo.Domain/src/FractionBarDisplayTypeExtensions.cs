/*
 * Picks the bar between number and total. Always forces "/", and any other setting shows it only
 * when the total is printed, otherwise an empty string.
 */
namespace rallezo.Domain.Entities;

/// <summary>
/// Extension methods for <see cref="FractionBarDisplayType"/> to determine when to display the fraction bar.
/// </summary>
public static class FractionBarDisplayTypeExtensions
{
	public static string GetFractionBar(this FractionBarDisplayType fractionBarDisplayType, bool hasTotal)
	{
		return fractionBarDisplayType switch
		{
			FractionBarDisplayType.Always => "/",
			_ => hasTotal ? "/" : ""
		};
	}
}
