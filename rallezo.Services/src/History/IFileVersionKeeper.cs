namespace rallezo.Services.History
{
    /// <summary>
    /// Keeps prior versions of local files that the app rewrites. The operation asks it for each target and reports the
    /// outcome.
    /// </summary>
    public interface IFileVersionKeeper
    {
        /// <summary>Whether a run is active.</summary>
        bool IsOpen { get; }

        /// <summary>Where to copy the version of a target file; null to keep nothing.</summary>
        string KeepPathFor(string target);

        /// <summary>The file was rewritten: keep <paramref name="keptAt"/> (<paramref name="existed"/> = whether it was
        /// there before) or discard it (<paramref name="keptAt"/> == null).</summary>
        void Written(string target, string keptAt, bool existed);

        /// <summary>It was not rewritten: discard any kept version.</summary>
        void NotWritten(string target, string keptAt);

        /// <summary>The file was renamed, after <see cref="Written"/>: carry its kept version to the new path.</summary>
        void Moved(string from, string to);
    }
}
