/*
 * Defines three shared file type filters that open and save pickers pass to the platform to limit
 * which files can be chosen.
 */
using Avalonia.Platform.Storage;

namespace rallezo.Utilities;

public static class FilePickerTypes
{
    public static FilePickerFileType ImageTiff = new("TIFF Image")
    {
        Patterns = new[] { "*.tif", "*.tiff" },
        AppleUniformTypeIdentifiers = new[] { "public.tiff" },
        MimeTypes = new[] { "image/tiff" }
    };

    /// <summary>
    /// JPEG, PNG, TIFF and GIF appear in every list, so the filter covers the same formats
    /// whichever list a platform reads.
    /// </summary>
    public static FilePickerFileType Images = new("Images")
    {
        Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.tif", "*.tiff", "*.gif" },
        AppleUniformTypeIdentifiers = new[] { "public.jpeg", "public.png", "public.tiff", "public.gif" },
        MimeTypes = new[] { "image/jpeg", "image/png", "image/tiff", "image/gif" }
    };

    public static FilePickerFileType ImageGif = new("GIF Image")
    {
        Patterns = new[] { "*.gif" },
        AppleUniformTypeIdentifiers = new[] { "public.gif" },
        MimeTypes = new[] { "image/gif" }
    };
}
