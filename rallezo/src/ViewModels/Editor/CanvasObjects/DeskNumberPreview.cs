namespace rallezo.ViewModels.Editor.CanvasObjects;

/// <summary>
/// Which desk number is shown as a preview.
/// </summary>
public enum DeskNumberPreview
{
    /// <summary>
    /// Preview with the first desk number.
    /// </summary>
    DeskNumberPreviewFirstDesk,

    /// <summary>
    /// Preview with the last desk number.
    /// </summary>
    DeskNumberPreviewLastDesk,

    /// <summary>
    /// Preview with a part copy number.
    /// </summary>
    DeskNumberPreviewPartCopy,

    /// <summary>
    /// Preview with a sub-numbered part.
    /// </summary>
    DeskNumberPreviewSubNumberedPart,
}
