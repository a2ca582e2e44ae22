/*
 * Defines the file type filters offered by file pickers: one for TIFF, one for GIF, and one that
 * combines JPEG, PNG, TIFF and GIF. Each filter lists glob patterns, Apple uniform type
 * identifiers and MIME types for the same formats.
 */
using Avalonia.Platform.Storage;

namespace rallezo.Utilities;

public static class FilePickerTypes
{
    /// <summary>
    /// Represents a file type for TIF (TIFF) image files, including associated identifiers and MIME type.
    /// </summary>
    /// <remarks>Use this file type to filter or identify files with TIFF image extensions commonly used for
    /// high-quality imaging, scanning, or graphic design. The type covers platform-specific identifiers for Apple systems
    /// and the standard MIME type for web usage.</remarks>
    public static FilePickerFileType ImageTiff = new("TIFF Image")
    {
        Patterns = ["*.tif", "*.tiff"],
        AppleUniformTypeIdentifiers = ["public.tiff"],
        MimeTypes = ["image/tiff"],
    };
    
    // Common image files
    public static FilePickerFileType Images = new("Images")
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.tif", "*.tiff", "*.gif"],
        AppleUniformTypeIdentifiers = ["public.jpeg", "public.png", "public.tiff", "public.gif"],
        MimeTypes = ["image/jpeg", "image/png", "image/tiff", "image/gif"]
    };

    /// <summary>
    /// A picker given only this filter shows only .gif files, while the Images filter accepts them
    /// alongside the other formats.
    /// </summary>
    public static FilePickerFileType ImageGif = new("GIF Image")
    {
        Patterns = ["*.gif"],
        AppleUniformTypeIdentifiers = ["public.gif"],
        MimeTypes = ["image/gif"]
    };
}
