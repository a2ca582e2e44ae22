using System.Text;
using System.Text.RegularExpressions;

namespace rallezo.Infrastructure.Conversion;

/// <summary>
/// Converts between whole numbers and Roman numerals.
/// </summary>
public static partial class Roman
{
	private static readonly (int Value, string Numeral)[] Numerals =
	[
		(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
		(100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
		(10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
	];

	/// <summary>
	/// Upper-case numerals for 1 to 3999, e.g. 14 is "XIV". Numbers outside that range have no
	/// Roman form and stay plain digits.
	/// </summary>
	public static string ToRoman(int number)
	{
		if (number is < 1 or > 3999)
		{
			return number.ToString();
		}

		var roman = new StringBuilder();
		foreach (var (value, numeral) in Numerals)
		{
			while (number >= value)
			{
				roman.Append(numeral);
				number -= value;
			}
		}

		return roman.ToString();
	}

	/// <summary>
	/// Numerals for a run of digits such as "12"; text that is not a whole number comes back
	/// unchanged.
	/// </summary>
	public static string ToRoman(string digits) =>
		int.TryParse(digits, out var number) ? ToRoman(number) : digits;

	/// <summary>
	/// Reads a numeral in either case, adding each letter and subtracting one that stands before a
	/// larger one, so "XIV" and "xiv" are 14. Fails on empty text or any other character.
	/// </summary>
	public static bool TryParseRoman(string? text, out int number)
	{
		number = 0;
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}

		var total = 0;
		for (var i = 0; i < text.Length; i++)
		{
			var value = ValueOf(text[i]);
			if (value == 0)
			{
				return false;
			}

			var next = i + 1 < text.Length ? ValueOf(text[i + 1]) : 0;
			total += value < next ? -value : value;
		}

		if (total < 1)
		{
			return false;
		}

		number = total;
		return true;
	}

	/// <summary>
	/// The upper-case numerals that stand as whole words in the text, in order, e.g. "II" and "IV"
	/// in "Horn II (and IV)". Only well-formed numerals count, so "IIII" and "Violin" are not found.
	/// </summary>
	public static string[] FindRomanNumerals(string? text) =>
		string.IsNullOrEmpty(text)
			? []
			: WholeNumeral().Matches(text).Where(m => m.Length > 0).Select(m => m.Value).ToArray();

	private static int ValueOf(char letter) => char.ToUpperInvariant(letter) switch
	{
		'I' => 1,
		'V' => 5,
		'X' => 10,
		'L' => 50,
		'C' => 100,
		'D' => 500,
		'M' => 1000,
		_ => 0
	};

	[GeneratedRegex(@"\b(?=[MDCLXVI])M{0,3}(?:CM|CD|D?C{0,3})(?:XC|XL|L?X{0,3})(?:IX|IV|V?I{0,3})\b")]
	private static partial Regex WholeNumeral();
}
