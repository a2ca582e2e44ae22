/*
 * Extension that lifts a PdfSharp document's version number to at least 17 and never lowers it.
 */
using PdfSharp.Pdf;

namespace rallezo.Services.Helpers;

/// <summary>
/// Raises a document's PDF version to at least what the added features require
/// </summary>
public static class PdfSharpVersion
{
    /// <summary>
    /// 17 = PDF 1.7
    /// </summary>
    private const int MinimumVersion = 17;

    /// <summary>
    /// Raises the document's version to <see cref="MinimumVersion"/>; a higher version stays.
    /// </summary>
    public static void RaiseToMinimum(this PdfDocument document)
    {
        // For example, a document at 14 becomes 17 and one at 20 stays 20.
        if (document.Version < MinimumVersion)
        {
            document.Version = MinimumVersion;
        }
    }
}
