/*
 * Canvas object that draws an image, with its file name, content type and raw bytes.
 */
namespace rallezo.Services.Editor.Models;

public class ImageCanvasObjectModel : RectangularCanvasObjectModel
{
    public required string ImageFileName { get; set; }
    public required string ImageContentType { get; set; }
    public required byte[] ImageData { get; set; }
}
