/*
 * Two exceptions report why a swap stopped. The first is raised before anything moved and lists
 * the changed paths. The second lists files still in the wrong place after a failed rollback and
 * wraps the original cause.
 */
namespace rallezo.Context.History;

// Nothing was touched: the files changed since the change was recorded.
public sealed class HistoryFilesChangedException(IReadOnlyList<string> fullFileNames)
    : Exception($"Changed since: {string.Join(", ", fullFileNames)}")
{
    public IReadOnlyList<string> FullFileNames { get; } = fullFileNames;
}

// Not put back: FullFileName is where the file belongs, Now where it
// actually sits.
public sealed record FileLeftBehind(string FullFileName, string Now);

/// <summary>
/// Derives from IOException, so callers that catch IOException also receive it.
/// </summary>
public sealed class HistoryFilesLeftBehindException(IReadOnlyList<FileLeftBehind> files, Exception innerException)
    : IOException($"Not put back: {string.Join(", ", files.Select(f => $"{f.FullFileName} (now {f.Now})"))}", innerException)
{
    public IReadOnlyList<FileLeftBehind> Files { get; } = files;
}
