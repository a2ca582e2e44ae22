/// <summary>
/// Three severity levels, ordered Info, Warning, Error by their underlying values.
/// </summary>
public enum ErrorLevel
{
    Info,
    Warning,
    Error,
}
