namespace rallezo.Infrastructure.Conversion;

/// <summary>
/// The precision lengths are shown and compared at, in whatever unit they are read.
/// </summary>
public static class LengthPrecision
{
	/// <summary>
	/// The decimal places kept: 25.4 mm reads as 2.54 cm, 210 mm as 595.28 points.
	/// </summary>
	public const int Decimals = 2;

	/// <summary>
	/// The length rounded to <see cref="Decimals"/> places, halves away from zero.
	/// </summary>
	public static double Round(this double value) => Math.Round(value, Decimals, MidpointRounding.AwayFromZero);
}
