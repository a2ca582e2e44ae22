/*
 * Lets an Image take an asset link as text and show that bitmap, or, under the dark theme, a
 * sibling asset with a "-dark" suffix when one exists. Setting the link, and every later theme
 * change, runs Show. Show resolves the link and loads the asset through a shared cache keyed by
 * the link text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace rallezo.Behaviors;

public static class ThemedImage
{
    /// <summary>
    /// The source of the image. It is converted to the real link that is used for showing the images.
    /// <br/>
    /// Any dark image link is the same as the original image, but the filename is suffixed with "-dark".
    /// <example>
    /// <b>Source</b>: <code>avares://rallezo/Assets/Example.svg</code>
    /// <b>Dark image</b>: <code>avares://rallezo/Assets/Example-dark.svg</code>
    /// </example>
    /// If no dark image can be found this image is used.
    /// </summary>
    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ThemedImage));

    /// <summary>
    /// Missing assets are cached as null, so each link is checked for existence only once per run.
    /// Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> Loaded = [];

    static ThemedImage() =>
        SourceProperty.Changed.AddClassHandler<Image>((image, e) =>
        {
            // A null old value marks the first assignment. That is when the theme listener is
            // hooked, so the image swaps itself on later theme changes.
            if (e.OldValue == null)
            {
                image.ActualThemeVariantChanged += (_, _) => Show(image);
            }
            Show(image);
        });

    public static string? GetSource(Image image) => image.GetValue(SourceProperty);

    public static void SetSource(Image image, string? value) => image.SetValue(SourceProperty, value);

    private static void Show(Image image)
    {
        var link = GetSource(image);
        if (link == null || link.Length == 0)
        {
            image.Source = null;
            return;
        }
        // Falls back to the plain link when the theme is not dark or no dark asset exists.
        var darkImage = image.ActualThemeVariant == ThemeVariant.Dark ? Load(DarkLink(link)) : null;
        image.Source = darkImage ?? Load(link);
    }

    private static string DarkLink(string link)
    {
        var extDot = link.LastIndexOf('.');
        return extDot > link.LastIndexOf('/')
            ? link[..extDot] + "-dark" + link[extDot..]
            : link + "-dark";
    }

    private static Bitmap? Load(string link)
    {
        if (!Loaded.TryGetValue(link, out var image))
        {
            // The link must be an absolute URI; a relative or malformed one makes this constructor
            // throw.
            var uri = new Uri(link);
            image = null;
            if (AssetLoader.Exists(uri))
            {
                using var stream = AssetLoader.Open(uri);
                image = new Bitmap(stream);
            }
            Loaded[link] = image;
        }
        return image;
    }
}
