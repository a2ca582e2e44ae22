/*
 * Mutable record of one file's two versions: its path, its model, and a fingerprint and page
 * states for both the kept side and the live side. A swap exchanges the paired fields.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.History;

namespace rallezo.Context.History;

public sealed class FileVersion(string fullFileName, IFile? file)
{
    public string FullFileName { get; } = fullFileName;
    public IFile? File { get; set; } = file;

    // Where the kept version is set aside; null when there is none.
    public string? KeptPath { get; set; }

    // Fingerprints of the kept version and of the file at FullFileName.
    public FileFingerprint? Kept { get; set; }
    public FileFingerprint? Live { get; set; }

    /// <summary>
    /// Paired with Kept and Live, and exchanged together with them in every swap.
    /// </summary>
    public IReadOnlyList<PageState>? KeptPages { get; set; }
    public IReadOnlyList<PageState>? LivePages { get; set; }
}
