/*
 * Image object holding raw bytes, content type and file name, all required when the model is
 * constructed.
 */
namespace rallezo.Services.Editor.Models;

public class ImageCanvasObjectModel : RectangularCanvasObjectModel
{
    public required string ImageFileName { get; set; }
    public required string ImageContentType { get; set; }
    public required byte[] ImageData { get; set; }
}
