namespace rallezo.Shared.Requests;


/// <summary>
/// Base class for all PDF request objects.
/// </summary>
public abstract class PDFRequest
{
    /// <summary>
    /// Gets the command type for this request.
    /// </summary>
    public abstract string Command { get; }
}
