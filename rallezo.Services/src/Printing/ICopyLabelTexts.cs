namespace rallezo.Services.Printing;

/// <summary>
/// The texts of copy labels that come from the app's translations.
/// </summary>
public interface ICopyLabelTexts
{
    /// <summary>
    /// The label of a spare copy when none is set.
    /// </summary>
    string DefaultSpareLabel { get; }
}
