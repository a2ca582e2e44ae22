using System.Collections.Generic;

namespace rallezo.Shared.Requests;

/// <summary>
/// Request to render a specific page of a PDF document.
/// </summary>
public class RenderPageRequest : PDFRequest
{
    /// <inheritdoc />
    public override string Command => "RenderPage";

    /// <summary>
    /// Gets the full path to the PDF file from which to render a page.
    /// </summary>
    public required string FilePath { get; set; }

    /// <summary>
    /// Gets the zero-based index of the page to render.
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// Gets the render scale factor.
    /// </summary>
    public double Scale { get; set; }

    /// <summary>
    /// Gets a value indicating whether annotations should be rendered.
    /// </summary>
    public bool RenderAnnotations { get; set; }

    /// <summary>
    /// Gets an optional password for encrypted PDFs.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Gets an optional list of tags identifying objects that should be hidden during rendering.
    /// </summary>
    public List<string>? HiddenObjectTags { get; set; }
}
