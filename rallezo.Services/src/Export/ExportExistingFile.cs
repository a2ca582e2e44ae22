/*
 * The three choices are to ask, to replace the existing file, or to skip it.
 */
namespace rallezo.Services.Export
{
    /// <summary>Export-all behaviour when a destination file already exists. Persisted chose-once preference (Settings).</summary>
    public enum ExportExistingFile
    {
        ExportExistingAsk,
        ExportExistingReplace,
        ExportExistingSkip,
    }
}
