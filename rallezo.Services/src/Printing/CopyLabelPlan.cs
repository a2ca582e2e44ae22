using System;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.Printing;

/// <summary>
/// The plain-data answer to "what should the copy label read for that copy?", per key.
/// Holds the labels of each copy, the clashes found while planning them, and optional
/// start numbers and page counts, all keyed by the same key as the labels.
/// </summary>
public sealed record CopyLabelPlan(
    IReadOnlyList<CopyLabel> Labels,
    IReadOnlyList<string> Clashes,
    IReadOnlyDictionary<object, CopyLabelStart>? Starts = null,
    IReadOnlyDictionary<object, IReadOnlyDictionary<rallezo.Domain.Entities.CopyTotal, int?>>? Counts = null)
{
    /// <summary>The label <paramref name="copy"/> of key <paramref name="key"/> reads.</summary>
    public string TextOf(object key, int copy) =>
        Labels.Single(l => Equals(l.Key, key) && l.Copy == copy).Text;

    /// <summary>The start number planned for <paramref name="key"/>, or <c>null</c> where
    /// none is planned for it or the plan has no start numbers.</summary>
    public CopyLabelStart? StartOf(object key) => Starts?.GetValueOrDefault(key);

    /// <summary>The page counts planned for <paramref name="key"/>, or <c>null</c> where
    /// none are planned for it or the plan has no page counts.</summary>
    public IReadOnlyDictionary<rallezo.Domain.Entities.CopyTotal, int?>? CountsOf(object key) =>
        Counts?.GetValueOrDefault(key);
}
