/*
 * A rectangle holding an embedded image as bytes, with its file name and content type.
 */
namespace rallezo.Domain.Entities.Canvas;

public class ImageCanvasObject : RectangularCanvasObject
{
    public string? ImageFileName { get; set; }
    public string? ImageContentType { get; set; }
    public byte[]? ImageData { get; set; }
}
