using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata.Models;

namespace rallezo.Services.Metadata;

/// <summary>
/// Reads and saves the work and part details a file carries in its PDF metadata.
/// </summary>
public interface IFileDetailsService
{
    FileDetails Read(IFile file);

    /// <summary>
    /// Saves all details into <paramref name="file"/> and the work details into each of
    /// <paramref name="alsoWorkTo"/>; returns the files that could not be written.
    /// </summary>
    IReadOnlyList<IFile> Save(IFile file, FileWorkDetails work, string partInstruments, string partAbbreviations, IEnumerable<IFile> alsoWorkTo);
}
