using System.Collections.ObjectModel;

namespace rallezo.Infrastructure.Extensions;

/// <summary>
/// Turns sequences into the collections views bind to.
/// </summary>
public static class EnumerableExtensions
{
    /// <summary>
    /// A new observable collection holding the items in order.
    /// </summary>
    public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) => new(source);
}
