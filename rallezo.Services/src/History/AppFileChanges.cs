namespace rallezo.Services.History;

/// <summary>
/// The files the app itself moved or deleted, so a file found missing afterwards is not reported
/// to the user as gone behind the app's back.
/// </summary>
public static class AppFileChanges
{
    private static readonly object Gate = new();
    private static readonly List<Record> Records = [];

    /// <summary>
    /// Records the file before it is moved or deleted; the record is handed to
    /// <see cref="Forget"/> when the change did not happen after all.
    /// </summary>
    public static Record RecordMovedOrDeleted(string fullFileName)
    {
        var record = new Record(Path.GetFullPath(fullFileName));
        lock (Gate)
        {
            Records.Add(record);
        }

        return record;
    }

    /// <summary>
    /// Drops one record; others for the same file stay.
    /// </summary>
    public static void Forget(Record record)
    {
        lock (Gate)
        {
            Records.Remove(record);
        }
    }

    public static bool WasMovedOrDeleted(string fullFileName)
    {
        var path = Path.GetFullPath(fullFileName);
        lock (Gate)
        {
            return Records.Any(r => string.Equals(r.FullFileName, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One recorded move or delete; each call to <see cref="RecordMovedOrDeleted"/> makes a new one.
    /// </summary>
    public sealed class Record(string fullFileName)
    {
        public string FullFileName { get; } = fullFileName;
    }
}
