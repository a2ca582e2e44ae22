/*
 * Text helpers for bracketed parts, where each argument string lists the characters that count as
 * opening or closing brackets.
 */
using System.Text;

namespace rallezo.Services.InstrumentationParsing.Segments;

internal static class BracketText
{
	/// <summary>The text before the first bracket.</summary>
	public static string Before(string input, string leftBrackets)
	{
		var open = input.IndexOfAny(leftBrackets.ToCharArray());
		return open < 0 ? input : input[..open];
	}

	public static string Between(string input, string leftBrackets, string rightBrackets)
	{
		// A closing bracket is checked before appending and an opening one after, so the bracket
		// characters are never copied; "a(b)c(d)" with "(" and ")" gives "bd".
		var isInBrackets = false;
		var result = new StringBuilder();

		foreach (var c in input)
		{
			if (rightBrackets.Contains(c))
			{
				isInBrackets = false;
			}

			if (isInBrackets)
			{
				result.Append(c);
			}

			if (leftBrackets.Contains(c))
			{
				isInBrackets = true;
			}
		}

		return result.ToString();
	}

	/// <summary>The text with any bracketed parts removed — what's left outside the brackets.</summary>
	public static string WithoutBracketed(string input, string leftBrackets, string rightBrackets)
	{
		// Depth counts nesting, so "a(b(c)d)e" gives "ae"; a stray closing bracket stays at depth
		// 0 and is dropped.
		var depth = 0;
		var result = new StringBuilder();
		foreach (var c in input)
		{
			if (leftBrackets.Contains(c)) depth++;
			else if (rightBrackets.Contains(c)) depth = Math.Max(0, depth - 1);
			else if (depth == 0) result.Append(c);
		}

		return result.ToString();
	}

	public static string Remove(string input, string brackets)
	{
		// Every listed character is removed wherever it appears, paired or not.
		foreach (var c in brackets)
		{
			input = input.Replace(c.ToString(), "");
		}

		return input;
	}
}
