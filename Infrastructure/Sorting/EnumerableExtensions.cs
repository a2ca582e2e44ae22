namespace rallezo.Infrastructure.Sorting;

public static class EnumerableExtensions
{
	/// <summary>
	/// Orders the items by a text key with numbers in number order, e.g. "Horn 2" before "Horn 10".
	/// The sort is stable, so items with equal keys keep their order.
	/// </summary>
	public static IOrderedEnumerable<T> OrderByAlphaNumeric<T>(this IEnumerable<T> source, Func<T, string> keySelector) =>
		source.OrderBy(keySelector, AlphaNumericComparer.Instance);
}
