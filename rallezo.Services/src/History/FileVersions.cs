namespace rallezo.Services.History;

/// <summary>
/// Where file writes report to: the open history step keeps the earlier version of each file it
/// rewrites, and writes made while no step is open are announced instead.
/// </summary>
public static class FileVersions
{
    private static volatile IFileVersionKeeper? _keeper;

    /// <summary>
    /// The keeper set by the history when a step begins; reads as null once that step has closed.
    /// </summary>
    public static IFileVersionKeeper? Keeper
    {
        get => _keeper is { IsOpen: true } keeper ? keeper : null;
        set => _keeper = value;
    }

    /// <summary>
    /// Raised with the full file name of a file written while no step was open.
    /// </summary>
    public static event Action<string>? WrittenOutsideStep;

    public static void OnWrittenOutsideStep(string fullFileName) => WrittenOutsideStep?.Invoke(fullFileName);
}
