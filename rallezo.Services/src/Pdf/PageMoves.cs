namespace rallezo.Services.Pdf;

/// <summary>
/// Works out new orders of pages (or any listed items) and the single moves that give them. An
/// order is an array holding, at each new position, the old index of the item that goes there.
/// </summary>
public static class PageMoves
{
	/// <summary>
	/// The order after the <paramref name="moved"/> items, kept in the order given, are put
	/// together after <paramref name="gap"/> of the other items: 5 items, moved [1,3] and gap 2 give
	/// [0,2,1,3,4]. A gap beyond the other items puts the moved ones last.
	/// </summary>
	public static int[] NewIndices(int count, IEnumerable<int> moved, int gap)
	{
		var block = moved.Distinct().ToList();
		var kept = Enumerable.Range(0, count).Except(block).ToList();
		var at = Math.Clamp(gap, 0, kept.Count);
		return kept.Take(at).Concat(block).Concat(kept.Skip(at)).ToArray();
	}

	/// <summary>
	/// Whether an order moves any item.
	/// </summary>
	public static bool ChangesOrder(IReadOnlyList<int> order)
	{
		for (var position = 0; position < order.Count; position++)
		{
			if (order[position] != position)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The gap that puts the <paramref name="moved"/> items at <paramref name="index"/>: how many of
	/// the other items come before it.
	/// </summary>
	public static int BlockStartForGap(IEnumerable<int> moved, int index) =>
		index - moved.Distinct().Count(m => m < index);

	/// <summary>
	/// The order after every selected item steps one place by <paramref name="step"/> (-1 earlier,
	/// +1 later), each swapping with its neighbour. An item at the end it steps towards stays, and
	/// so do selected items stacked against it. Null when no item can move.
	/// </summary>
	public static int[]? StepEach(int count, IEnumerable<int> selected, int step)
	{
		var direction = Math.Sign(step);
		var chosen = selected.Where(i => i >= 0 && i < count).Distinct().ToList();
		if (direction == 0 || chosen.Count == 0)
		{
			return null;
		}

		var order = Enumerable.Range(0, count).ToArray();
		var stays = new HashSet<int>();
		var moved = false;
		// Items nearest the end they step towards go first, so a stuck one holds back those behind it.
		foreach (var position in direction < 0 ? chosen.Order() : chosen.OrderDescending())
		{
			var target = position + direction;
			if (target < 0 || target >= count || stays.Contains(target))
			{
				stays.Add(position);
				continue;
			}

			(order[target], order[position]) = (order[position], order[target]);
			moved = true;
		}

		return moved ? order : null;
	}

	/// <summary>
	/// Whether <see cref="StepEach"/> would move anything.
	/// </summary>
	public static bool CanStep(int count, IEnumerable<int> selected, int step) =>
		StepEach(count, selected, step) is not null;

	/// <summary>
	/// The single moves, each taking the item at the first index out and putting it in at the
	/// second, that turn the current order into <paramref name="newIndices"/> when made one after
	/// another. Items already in place give no move.
	/// </summary>
	public static List<(int OldIndex, int NewIndex)> SinglePageMoves(IReadOnlyList<int> newIndices)
	{
		var moves = new List<(int OldIndex, int NewIndex)>();
		var current = Enumerable.Range(0, newIndices.Count).ToList();
		for (var position = 0; position < newIndices.Count; position++)
		{
			var from = current.IndexOf(newIndices[position]);
			if (from == position || from < 0)
			{
				continue;
			}

			current.RemoveAt(from);
			current.Insert(position, newIndices[position]);
			moves.Add((from, position));
		}

		return moves;
	}
}
