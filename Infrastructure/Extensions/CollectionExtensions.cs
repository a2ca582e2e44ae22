namespace rallezo.Infrastructure.Extensions;

/// <summary>
/// Adds and removes many items at once on collections that only do one at a time.
/// </summary>
public static class CollectionExtensions
{
    /// <summary>
    /// Adds the items one by one, in order.
    /// </summary>
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>
    /// Removes every item that matches, from the end backwards so indices stay valid; returns how
    /// many were removed.
    /// </summary>
    public static int RemoveAll<T>(this IList<T> list, Func<T, bool> match)
    {
        var removed = 0;
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (match(list[i]))
            {
                list.RemoveAt(i);
                removed++;
            }
        }

        return removed;
    }
}
