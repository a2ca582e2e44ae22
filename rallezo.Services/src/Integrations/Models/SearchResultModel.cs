/*
 * Holds search hit data fixed at creation, with a required Id and optional display fields.
 */
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.Integrations.Models
{
	public class SearchResultModel
	{
		public required string Id { get; init; }
		public string? Title		{ get; init; }
		public string? FullAuthorshipInfo { get; init; }
		public string? Publisher	{ get; init; }
		public string? SubTitle	{ get; init; }
		public double? Rating		{ get; init; }
		public string? Editor		{ get; init; }
		public string? Duration	{ get; init; }
		public string? Year		{ get; init; }
		public string? Description	{ get; init; }
		public string? OpusNumber	{ get; init; }
		public string? WorkLink	{ get; init; }

		/// <summary>
		/// Unlike the other members this is settable, so a matching FoundWorkModel can be attached
		/// after creation; it stays null until then.
		/// </summary>
		public FoundWorkModel? FoundWorkModel { get; set; }
	}
}
