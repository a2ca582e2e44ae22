/*
 * Record equality compares all seven values, so rows match only when every field matches.
 */
#pragma warning disable IDE0161
namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// FileNumber and Letter are stored as text, not as numbers.
/// </summary>
public sealed record PlayerRowNumbering(
    string FileNumber,
    bool CanIncrementFileNumber,
    bool CanDecrementFileNumber,
    bool CanCombineWithPrevious,
    string Letter,
    bool CanIncrementLetter,
    bool CanDecrementLetter);
