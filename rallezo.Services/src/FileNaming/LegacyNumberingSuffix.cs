/*
 * Works out, for one name template, which components to drop when the legacy counter token is
 * retired and which punctuation led into it. Convert is generic over the caller's component type
 * and reads tokens, punctuation, use and order through delegates. It returns the removal set,
 * whether the token was used and the separator found.
 */
namespace rallezo.Services.FileNaming;

/// <summary>
/// Convert a template's legacy <c>&lt;NumberingSuffix&gt;</c> component, together with the
/// punctuation it follows.
/// </summary>
public static class LegacyNumberingSuffix
{
    /// <summary>The legacy counter component's token.</summary>
    public const string Token = "<NumberingSuffix>";

    /// <summary>What an in-place conversion does.</summary>
    /// <param name="Remove">The components to remove - every legacy component and, when it
    /// follows a separator, that preceding punctuation.</param>
    /// <param name="WasInUse">Whether the legacy component is used by the name.</param>
    /// <param name="Separator">The punctuation the legacy component followed, or empty.</param>
    public sealed record Conversion<T>(IReadOnlySet<T> Remove, bool WasInUse, string Separator);

    /// <summary>Converts one template's components in place.
    /// <para>
    /// <paramref name="inUse" /> is which components the name actually uses - components not
    /// in use are removed but not considered when detecting the separator.
    /// </para>
    /// <para>The separator is the punctuation directly before the legacy component, taken
    /// only when a non-punctuation component precedes it and the legacy component is last or
    /// followed by punctuation.
    /// </para>
    /// </summary>
    /// <param name="components">Every component in the template.</param>
    /// <param name="token">A component's token.</param>
    /// <param name="isPunctuation">Whether a component is punctuation.</param>
    /// <param name="inUse">Whether a component is used by the name.</param>
    /// <param name="displayIndex">A component's position in the name.</param>
    public static Conversion<T> Convert<T>(
            IReadOnlyCollection<T> components,
            Func<T, string> token,
            Func<T, bool> isPunctuation,
            Func<T, bool> inUse,
            Func<T, int> displayIndex)
            where T : class
    {
        // Reference equality keeps separate component objects apart even if T overrides equality.
        // Every legacy token is removed, whether used or not.
        var remove = new HashSet<T>(ReferenceEqualityComparer.Instance);
        foreach (var legacy in components.Where(c => token(c) == Token))
            remove.Add(legacy);

        var inUseOrdered = components.Where(inUse).OrderBy(displayIndex).ToArray();
        var legacyIndex = Array.FindIndex(inUseOrdered, c => token(c) == Token);
        // When no used component is the legacy token, unused legacy copies are still removed and
        // no separator is reported.
        if (legacyIndex < 0)
            return new Conversion<T>(remove, false, "");

        var separator = "";
        // For example, with the used components Title, '-', legacy, '.', the legacy index is 2.
        // Since '-' is punctuation, Title is not, and '.' follows, '-' becomes the separator and
        // is removed too. If '_' stands directly before '-' instead of Title, nothing is taken.
        var suffixFollows = legacyIndex >= 2
            && isPunctuation(inUseOrdered[legacyIndex - 1])
            && !isPunctuation(inUseOrdered[legacyIndex - 2])
            && (legacyIndex == inUseOrdered.Length - 1 || isPunctuation(inUseOrdered[legacyIndex + 1]));
        if (suffixFollows)
        {
            separator = token(inUseOrdered[legacyIndex - 1]);
            remove.Add(inUseOrdered[legacyIndex - 1]);
        }

        return new Conversion<T>(remove, true, separator);
    }
}
