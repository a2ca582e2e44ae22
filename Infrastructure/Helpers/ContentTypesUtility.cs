namespace rallezo.Infrastructure.Helpers;

/// <summary>
/// Maps file extensions to the MIME types the editor stores with image objects.
/// </summary>
public static class ContentTypesUtility
{
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
    };

    /// <summary>
    /// The MIME type of an extension such as ".png" (with or without the dot, any case);
    /// application/octet-stream for one that is not known.
    /// </summary>
    public static string GetMimeType(string? extension)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return "application/octet-stream";
        }

        var key = extension.StartsWith('.') ? extension : "." + extension;
        return MimeTypes.TryGetValue(key, out var mimeType) ? mimeType : "application/octet-stream";
    }
}
