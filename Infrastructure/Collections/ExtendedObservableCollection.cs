using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace rallezo.Infrastructure.Collections;

/// <summary>
/// An observable collection whose notifications can be held back while a batch of changes is
/// made, and that moves or removes several items at once.
/// </summary>
public class ExtendedObservableCollection<T> : ObservableCollection<T>
{
	private bool _supressNotification;
	private bool _changedWhileSupressed;

	/// <summary>
	/// While true, changes raise no notifications. Setting it back to false after a change raises
	/// one reset, so observers read the whole collection again.
	/// </summary>
	public bool SupressNotification
	{
		get => _supressNotification;
		set
		{
			if (_supressNotification == value)
			{
				return;
			}

			_supressNotification = value;
			if (!value && _changedWhileSupressed)
			{
				_changedWhileSupressed = false;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
				OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
				OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}
	}

	/// <summary>
	/// Moves the items at <paramref name="indices"/>, in the order given, so that they stand
	/// together from <paramref name="targetIndex"/> in the resulting collection; the other items
	/// keep their order around them. Each step is a single move.
	/// </summary>
	public void MoveAll(int targetIndex, IEnumerable<int> indices)
	{
		var moved = indices.Distinct().Where(i => i >= 0 && i < Count).ToList();
		var kept = Enumerable.Range(0, Count).Except(moved).ToList();
		var at = Math.Clamp(targetIndex, 0, kept.Count);
		var order = kept.Take(at).Concat(moved).Concat(kept.Skip(at)).ToList();

		// Positions of the original items as the moves are made.
		var current = Enumerable.Range(0, Count).ToList();
		for (var position = 0; position < order.Count; position++)
		{
			var from = current.IndexOf(order[position]);
			if (from == position)
			{
				continue;
			}

			current.RemoveAt(from);
			current.Insert(position, order[position]);
			Move(from, position);
		}
	}

	/// <summary>
	/// Removes the items at <paramref name="indices"/>, indices counted before any removal.
	/// </summary>
	public void RemoveAllAt(IEnumerable<int> indices)
	{
		foreach (var index in indices.Distinct().OrderDescending())
		{
			if (index >= 0 && index < Count)
			{
				RemoveAt(index);
			}
		}
	}

	protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
	{
		if (_supressNotification)
		{
			_changedWhileSupressed = true;
			return;
		}

		base.OnCollectionChanged(e);
	}

	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		if (_supressNotification)
		{
			_changedWhileSupressed = true;
			return;
		}

		base.OnPropertyChanged(e);
	}
}
