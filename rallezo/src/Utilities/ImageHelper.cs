/*
 * Builds Avalonia bitmaps from two sources: a packaged asset URI, opened with AssetLoader, or a
 * web URL downloaded over HTTP.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace rallezo.Utilities;

/// <summary>
/// Provides helper methods for loading images from application resources and web URLs in Avalonia applications.
/// </summary>
public static class ImageHelper
{
    /// <summary>
    /// Loads a bitmap image from the specified resource URI within the application's assets.
    /// </summary>
    /// <param name="resourceUri">The URI of the image resource to load. Must point to a valid asset within the application bundle.</param>
    /// <returns>A Bitmap object representing the loaded image.</returns>
    public static Bitmap LoadFromResource(Uri resourceUri)
    {
        // AssetLoader.Open throws when the URI names no asset, and that exception reaches the
        // caller.
        using var stream = AssetLoader.Open(resourceUri);
        return new Bitmap(stream);
    }

    /// <summary>
    /// Asynchronously downloads an image from the specified URL and returns it as a Bitmap instance.
    /// </summary>
    /// <remarks>This method uses a new HttpClient instance for each call. If the request fails,
    /// the method returns null and writes an error message to the console.</remarks>
    /// <param name="url">The URL of the image to download. Must be a valid address pointing to an image file accessible via HTTP or HTTPS.</param>
    /// <returns>A task that represents the asynchronous operation. The result contains a Bitmap if the image is downloaded
    /// successfully; otherwise, null.</returns>
    public static async Task<Bitmap?> LoadFromWeb(Uri url)
    {
        // The client lives only for this call and is disposed when the method returns.
        using var httpClient = new HttpClient();
        try
        {
            var response = await httpClient.GetAsync(url);
            // A non-success status throws HttpRequestException, which is caught below and turned
            // into a null result.
            response.EnsureSuccessStatusCode();
            // The whole body is buffered in memory before decoding. Decoding errors from Bitmap
            // aren't caught here and reach the caller.
            var ms = new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            return new Bitmap(ms);
        }
        catch (HttpRequestException e)
        {
            Console.WriteLine($"An error occurred while downloading image '{url}' : {e.Message}");
            return null;
        }
    }
}
