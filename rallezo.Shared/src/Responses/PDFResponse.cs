namespace rallezo.Shared.Responses;

/// <summary>
/// Base class for all PDF response objects.
/// </summary>
public abstract class PDFResponse
{
    /// <summary>
    /// Gets the type of response (as a string).
    /// </summary>
    public abstract string ResponseType { get; }

    /// <summary>
    /// Gets a value indicating whether the operation was successful.
    /// </summary>
    public abstract bool Success { get; }
}
