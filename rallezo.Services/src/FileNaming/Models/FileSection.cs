using rallezo.Services.Printing.Models;
using System;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// An extension for file classes.
/// </summary>
public static class FileSection
{
    /// <summary>
    /// Gets the section ID for the <see cref="IFile"/>, or null when it has no section details.
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public static Guid? SectionId(this IFile file) => file.SectionDetails is SectionPrintModel
        ? (file.SectionDetails as SectionPrintModel)?.SectionId
        : file.SectionDetails?.Id;
}
