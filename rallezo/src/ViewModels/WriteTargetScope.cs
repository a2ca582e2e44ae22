namespace rallezo.ViewModels;

/// <summary>
/// The set of documents content may be written to.
/// </summary>
public enum WriteTargetScope
{
    /// <summary>
    /// Only the selected document.
    /// </summary>
    SelectedFile,

    /// <summary>
    /// The checked documents.
    /// </summary>
    CheckedFiles
}
