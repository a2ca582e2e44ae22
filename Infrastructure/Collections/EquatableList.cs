namespace rallezo.Infrastructure.Collections;

/// <summary>
/// A read-only list that equals another list holding equal items in the same order, so records
/// that hold it compare by their contents.
/// </summary>
public sealed class EquatableList<T> : IReadOnlyList<T>, IEquatable<EquatableList<T>>
{
	private readonly T[] _items;

	public EquatableList(IEnumerable<T> items)
	{
		_items = items.ToArray();
	}

	public T this[int index] => _items[index];

	public int Count => _items.Length;

	public bool Equals(EquatableList<T>? other) =>
		other is not null && _items.SequenceEqual(other._items);

	public override bool Equals(object? obj) => Equals(obj as EquatableList<T>);

	public override int GetHashCode()
	{
		var hash = new HashCode();
		foreach (var item in _items)
		{
			hash.Add(item);
		}

		return hash.ToHashCode();
	}

	public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
