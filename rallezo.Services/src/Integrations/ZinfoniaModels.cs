/*
 * Describes a work search request and the JSON shapes returned for works and work details, which
 * share status fields through a common base. ZinfoniaUicLine collects unmapped JSON properties and
 * turns the string values of keys starting with UIC into numbers, ordered by their numeric suffix.
 * SectionPlayer builds a slash-separated label from a chair number or anchor abbreviation and its
 * sorted doubles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace rallezo.Services.Integrations
{
	public class ZinfoniaWorkSearch
	{
		/// <summary>API token. Required.</summary>
		public required string Token
		{
			get;
			set;
		}

		/// <summary>Search type, default 2.</summary>
		public int SearchType { get; set; } = 2;

		/// <summary>Composer name filter.</summary>
		public string? Composer
		{
			get;
			set;
		}

		/// <summary>Title filter.</summary>
		public string? Title
		{
			get;
			set;
		}

		/// <summary>Work ID filter.</summary>
		public int WorkID
		{
			get;
			set;
		}

		/// <summary>Country code, default "GB".</summary>
		public string CountryCode { get; set; } = "GB";
	}

	public class ZinfoniaWorksBase
	{
		public string? Message
		{
			get;
			set;
		}

		public string? IP
		{
			get;
			set;
		}

		public string? Host
		{
			get;
			set;
		}

		public int Status
		{
			get;
			set;
		}
	}

	public class ZinfoniaWorks : ZinfoniaWorksBase
	{
		/// <summary>
		/// Defaults to an empty array, so a response without a Works property can still be
		/// iterated.
		/// </summary>
		public ZinfoniaWork[] Works { get; set; } = Array.Empty<ZinfoniaWork>();
	}

	public class ZinfoniaWorkDetails : ZinfoniaWorksBase
	{
		public ZinfoniaWorkDetail[] Works { get; set; } = Array.Empty<ZinfoniaWorkDetail>();
	}

	public class ZinfoniaWork
	{
		public int WWorkID
		{
			get;
			set;
		}

		public required string ComposersAll
		{
			get;
			set;
		}

		public required string WTitle
		{
			get;
			set;
		}

		public string? WSubtitle
		{
			get;
			set;
		}

		public string? WAltTitle
		{
			get;
			set;
		}

		public string? WAltSubtitle
		{
			get;
			set;
		}

		public string? WEditor
		{
			get;
			set;
		}

		public string? WEditorType
		{
			get;
			set;
		}

		public string? PubName
		{
			get;
			set;
		}

		public string? WRating
		{
			get;
			set;
		}

		public string? WDescription
		{
			get;
			set;
		}

		public string? WDateComposed
		{
			get;
			set;
		}

		public int? WDuration
		{
			get;
			set;
		}
	}

	public class ZinfoniaWorkDetail : ZinfoniaWork
	{
		public string? C1_CLastName
		{
			get;
			set;
		}

		public string? C1_CFirstName
		{
			get;
			set;
		}

		public ZinfoniaUicLine[] UIC { get; set; } = Array.Empty<ZinfoniaUicLine>();
	}

	public class ZinfoniaUicLine
	{
		public string OrderBy { get; set; } = "";

		public string? Name
		{
			get;
			set;
		}

		public int Quantity
		{
			get;
			set;
		}

		public int Family
		{
			get;
			set;
		}

		/// <summary>
		/// System.Text.Json puts JSON properties that match no member here during deserialization,
		/// which is where EnumerateUics finds the numbered UIC keys.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, JsonElement>? Extra
		{
			get;
			set;
		}

		public IEnumerable<ulong> EnumerateUics()
		{
			if (Extra is null)
				yield break;

			// The prefix match ignores case, and sorting uses the text after the three-letter
			// prefix, so UIC2 comes before UIC10 and a key with a non-numeric suffix sorts last.
			var uicEntries = Extra
				.Where(e => e.Key.StartsWith("UIC", StringComparison.OrdinalIgnoreCase))
				.OrderBy(e => int.TryParse(e.Key.AsSpan(3), out var index) ? index : int.MaxValue);

			foreach (var kv in uicEntries)
			{
				var v = kv.Value;

				// Non-string and blank values are skipped, as are strings UicBits.TryParseDecimal
				// rejects, so the sequence can be shorter than the number of UIC keys.
				if (v.ValueKind != JsonValueKind.String)
					continue;

				var s = v.GetString();
				if (string.IsNullOrWhiteSpace(s))
					continue;

				if (UicBits.TryParseDecimal(s, out var dec))
					yield return dec;
			}
		}

		public ulong? TryGetPrimaryUic()
		{
			var uic = EnumerateUics().FirstOrDefault();
			// FirstOrDefault gives 0 when no value parsed, and 0 is treated as absent, so both
			// cases return null.
			return uic is > 0 ? uic : null;
		}
	}

	public sealed record DoubleSpec(int InstrumentId, string Abbreviation, int Number);

	public sealed class SectionPlayer
	{
		public int ChairNumber { get; init; }
		public string AnchorAbbreviation { get; init; } = "";

		public List<DoubleSpec> Doubles { get; } = new();

		public bool IsAnchor { get; init; }
		public bool HasDoubles => Doubles.Count > 0;

		/// <summary>
		/// Sorts doubles by abbreviation ignoring case, then by number, and appends the number only
		/// when positive: Picc with 1 and Afl with 0 give "Afl/Picc1".
		/// </summary>
		private static string DoublingStringsFor(List<DoubleSpec> ds) =>
			string.Join("/", ds
				.OrderBy(d => d.Abbreviation, StringComparer.OrdinalIgnoreCase)
				.ThenBy(d => d.Number)
				.Select(d => d.Number > 0 ? $"{d.Abbreviation}{d.Number}" : d.Abbreviation));

		public string ToDoublingString()
		{
			var arrangement = DoublingStringsFor(Doubles);

			// An anchor without doubles shows only its chair number, or its abbreviation when the
			// chair is 0.
			if (IsAnchor && arrangement.Length == 0)
			{
				return ChairNumber is 0
					? $"{AnchorAbbreviation}"
					: $"{Convert.ToString(ChairNumber)}";
			}

			if (!IsAnchor && arrangement.Length > 0)
				return arrangement;

			// The remaining cases put the chair number, or the abbreviation for chair 0, ahead of
			// the doubles, so chair 1 with Afl gives "1/Afl".
			if (ChairNumber is 0)
				return $"{AnchorAbbreviation}/{arrangement}";

			return $"{ChairNumber}/{arrangement}";
		}
	}
}
