/*
 * Shows as its display name wherever it is turned into text, as in lists.
 */
namespace rallezo.Services.Ensembles.Models;

/// <summary>
/// An ensemble with its display name in the current language.
/// </summary>
public sealed record EnsembleModel(Guid Id, string DisplayName, bool IsBuiltIn, int DisplayIndex)
{
    public override string ToString() => DisplayName;
}
