namespace rallezo.Infrastructure.Extensions;

/// <summary>
/// Parity tests and letter numbering for whole numbers.
/// </summary>
public static class IntExtensions
{
	public static bool IsOdd(this int value) => value % 2 != 0;

	public static bool IsEven(this int value) => value % 2 == 0;

	/// <summary>
	/// Letters for a one-based number: 1 is "a", 26 is "z", 27 is "aa", 28 is "ab". Numbers below 1
	/// stay plain digits.
	/// </summary>
	public static string ToLetter(this int number)
	{
		if (number < 1)
		{
			return number.ToString();
		}

		var letters = string.Empty;
		while (number > 0)
		{
			number--;
			letters = (char)('a' + number % 26) + letters;
			number /= 26;
		}

		return letters;
	}

	/// <summary>
	/// Letters for a one-based number where z carries on: 1 is "a", 26 is "z", 27 is "za", 52 is
	/// "zz", 53 is "zza", so the names still sort in number order. Numbers below 1 stay plain digits.
	/// </summary>
	public static string ToLetterZContinuing(this int number)
	{
		if (number < 1)
		{
			return number.ToString();
		}

		var prefix = new string('z', (number - 1) / 26);
		return prefix + (char)('a' + (number - 1) % 26);
	}
}
