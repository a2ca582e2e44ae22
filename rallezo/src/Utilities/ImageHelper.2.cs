/*
 * Loads Avalonia bitmaps either from an application asset URI or by downloading the image bytes
 * over HTTP.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace rallezo.Utilities;

public static class ImageHelper
{
    public static Bitmap? LoadFromResource(Uri resourceUri)
    {
        using var stream = AssetLoader.Open(resourceUri);
        return new Bitmap(stream);
    }

    public static async Task<Bitmap?> LoadFromWeb(Uri url)
    {
        try
        {
            using var httpClient = new HttpClient();
            var response = await httpClient.GetAsync(url);
            // Throw if not a success code.
            response.EnsureSuccessStatusCode();

            // The whole response body is read into memory before the bitmap decodes it.
            var inStream = new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            return new Bitmap(inStream);
        }
        catch (HttpRequestException e)
        {
            // A non-success status makes EnsureSuccessStatusCode throw HttpRequestException, which
            // ends here, so callers get null instead; other exception types still propagate.
            Console.WriteLine($"An error occurred while downloading image '{url}' : {e.Message}");
            return null;
        }
    }
}
