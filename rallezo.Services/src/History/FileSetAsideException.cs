namespace rallezo.Services.History;

/// <summary>
/// A file was moved aside into the history folder and could not be put back: its content now
/// sits at <see cref="SetAsideAt"/>. The cause is the inner exception.
/// </summary>
public sealed class FileSetAsideException(string fullFileName, string setAsideAt, Exception innerException)
    : IOException($"{fullFileName} was set aside at {setAsideAt} and could not be put back.", innerException)
{
    public string FullFileName { get; } = fullFileName;

    public string SetAsideAt { get; } = setAsideAt;
}
