namespace rallezo.Domain.Entities.Canvas;

public class ImageCanvasObject : RectangularCanvasObject
{
    public string? ImageFileName { get; set; }         // e.g. DefaultLogo
    public string? ImageContentType { get; set; }      // e.g. image/png
    /// <summary>
    /// ImageContentType describes these bytes and should be kept in step with them.
    /// </summary>
    public byte[]? ImageData { get; set; }             // raw image bytes (stored as BLOB in database)
}
