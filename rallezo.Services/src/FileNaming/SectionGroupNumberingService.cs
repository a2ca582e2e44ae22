/*
 * Assigns each player a number and formatted name, counting separately per naming group from the
 * configuration. Players are walked in part order, with each group's highest used number kept in a
 * dictionary, and are written back only after all of them are planned.
 */
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Applies stateful section-group numbering in the current part order.
/// </summary>
public sealed class SectionGroupNumberingService
	: ISectionGroupNumberingService
{
	/// <summary>
	/// Assigns numbers in one pass. A player numbered with the previous one shares
	/// its number when both are consecutive in the same section and within-orchestra part.
	/// </summary>
	public void Apply(
		IReadOnlyList<PlayerModel> completePlayers,
		Models.SectionGroupNumberingConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(completePlayers);
		ArgumentNullException.ThrowIfNull(configuration);

		// Sorting puts players with the same part index next to each other, which the sibling test
		// below needs.
		var ordered = completePlayers
			.OrderBy(p => p.PlayerWithinOrchestraIndex)
			.ThenBy(p => p.SubNumberValue)
			.ToArray();
		var last = new Dictionary<Guid, int>();
		var planned = new List<(PlayerModel Player, int Number, string Name)>();
		PlayerModel? previousPlayer = null;
		foreach (var player in ordered)
		{
			if (player.Section is null)
				throw new InvalidOperationException("A player has no section.");

			var groupId = configuration.GetGroupId(player.Section.Id);
			last.TryGetValue(groupId, out var previousNumber);
			var sameSibling = player.NumberedWithPrevious &&
				previousPlayer?.Section?.Id == player.Section.Id &&
				previousPlayer.PlayerWithinOrchestraIndex == player.PlayerWithinOrchestraIndex;
			var number = sameSibling && planned.Count > 0
				? planned[^1].Number
				: checked(previousNumber + player.NumbersSkippedBefore + 1);
			// Example: last is 2, with one number skipped before and two after, so the number is 4
			// and last becomes 6. Max stops a shared sibling number from lowering it.
			last[groupId] = Math.Max(previousNumber, number + player.NumbersSkippedAfter);

			planned.Add((
				player,
				number,
				configuration.Format(player.Section.Id, number, player.SubNumberValue)));
			previousPlayer = player;
		}

		// A throw above leaves every player unchanged.
		foreach (var item in planned)
			item.Player.SetSectionGroupNumber(item.Number, item.Name);
	}
}
