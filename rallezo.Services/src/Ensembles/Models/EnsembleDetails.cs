using System.Collections.Generic;

namespace rallezo.Services.Ensembles.Models;

/// <summary>
/// An ensemble with every one of its names (one per culture).
/// </summary>
public sealed record EnsembleDetails(
    Guid Id,
    bool IsBuiltIn,
    int DisplayIndex,
    IReadOnlyDictionary<string, string> Names);
