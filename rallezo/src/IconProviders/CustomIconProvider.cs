/*
 * Two icon providers turn prefixed icon keys into vector IconModels. Each opens a bundled SVG
 * asset, pulls the viewBox and path data out with regexes, and caches the model per key. The "cus"
 * provider uses the rest of the key as the file name. The "ins" provider looks the whole key up in
 * a table of asset names. Each instance keeps its own cache, so only the first GetIcon for a key
 * reads the asset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.Models;

namespace rallezo.IconProviders
{
    /// <summary>
    /// Opens the avares asset through AssetLoader, passes the stream to the Bitmap base
    /// constructor and disposes it once the bitmap is decoded.
    /// </summary>
    public class BitmapExtensions : Bitmap
    {
        public BitmapExtensions(Uri uri) : this(AssetLoader.Open(uri))
        { }

        private BitmapExtensions(Stream stream) : base(stream)
        {
            stream.Dispose();
        }
    }

    public class CustomIconProvider : IIconProvider, IIconReader
    {
        private const string _cusProviderPrefix = "cus";

        public string Prefix => _cusProviderPrefix;

        /// <summary>
        /// The doubled braces survive interpolation as a literal {0}, which string.Format later
        /// fills with the icon name.
        /// </summary>
        private static readonly string _resourceNameTemplate = $"avares://rallezo/Assets/Icons/{{0}}.svg";
        /// <summary>
        /// Keyed by the full key, prefix included.
        /// </summary>
        private readonly Dictionary<string, IconModel> _icons = new();

        /// <summary>
        /// Only digits, dots and spaces match, so a viewBox with a minus sign leaves Groups[1]
        /// empty and the later float.Parse throws.
        /// </summary>
        private static readonly Regex _viewBoxRegex = new("viewBox=\"([0-9. ]+)\"");
        /// <summary>
        /// Without Singleline the path data must be on the tag's line, and greedy .+ runs to the
        /// last quote on that line.
        /// </summary>
        private static readonly Regex _pathRegex = new("<path d=\"(.+)\"");

        /// <summary>
        /// A failed load throws before the assignment, so nothing is cached for that key.
        /// </summary>
        public IconModel GetIcon(string value)
        {
            if (_icons.TryGetValue(value, out var icon))
            {
                return icon;
            }
            else
            {
                icon = GetIconFromResource(value);
            }
            return _icons[value] = icon;
        }

        /// <summary>
        /// Each viewBox number is parsed with the invariant culture and truncated toward zero, e.g.
        /// "0 0 24.5 24" gives 0, 0, 24, 24. Fewer than four numbers throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static IconModel GetIconFromResource(string value)
        {
            using Stream stream = GetIconResourceStream(value);
            using TextReader reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            var viewboxString = _viewBoxRegex.Match(content).Groups[1].Value;
            var pathString = _pathRegex.Match(content).Groups[1].Value;
            // A double space yields an empty entry, which float.Parse rejects.
            var viewboxValues = viewboxString.Split(' ');

            return new IconModel(
                new ViewBoxModel(
                    (int)float.Parse(viewboxValues[0], CultureInfo.InvariantCulture),
                    (int)float.Parse(viewboxValues[1], CultureInfo.InvariantCulture),
                    (int)float.Parse(viewboxValues[2], CultureInfo.InvariantCulture),
                    (int)float.Parse(viewboxValues[3], CultureInfo.InvariantCulture)
                ),
                new PathModel(pathString)
            );
        }

        /// <summary>
        /// Turns a false lookup into KeyNotFoundException naming the key.
        /// </summary>
        private static Stream GetIconResourceStream(string value)
        {
            if (TryGetIconResourceStream(value, out var stream))
            {
                return stream!;
            }
            else
            {
                throw new KeyNotFoundException($"Custom Icon \"{value}\" not found!");
            }
        }

        private static bool TryGetIconResourceStream(string value, out Stream? stream)
        {
            stream = null;
            // A key no longer than the prefix plus one character, such as "cus-" (4 characters),
            // leaves no name and is rejected.
            if (value.Length <= _cusProviderPrefix.Length + 1)
            {
                return false;
            }

            // The skipped characters are not checked, so "cusXlogo" also resolves to "logo".
            var iconName = value[(_cusProviderPrefix.Length + 1)..];
            var resourceUri = new Uri(string.Format(_resourceNameTemplate, iconName));
            stream = AssetLoader.Open(resourceUri);
            return stream is not null;
        }
    }

    /// <summary>
    /// Looks the full key up in _iconMap and opens the lower-cased mapped name under
    /// Assets/Icons/Instruments, e.g. "ins-flute" maps to "F124" and opens f124.svg.
    /// </summary>
    internal class InstrumentIconProvider : IIconProvider, IIconReader
    {
        private const string _cusProviderPrefix = "ins";

        public string Prefix => _cusProviderPrefix;

        private static readonly string _resourceNameTemplate = $"avares://rallezo/Assets/Icons/Instruments/{{0}}.svg";
        private readonly Dictionary<string, IconModel> _icons = new();

        /// <summary>
        /// Minus signs are allowed here, so negative viewBox origins parse.
        /// </summary>
        private static readonly Regex _viewBoxRegex = new("viewBox=\"([0-9. -]+)\"");
        /// <summary>
        /// Singleline lets . cross newlines, and both quantifiers are greedy, so the capture ends
        /// at the last quote in the file.
        /// </summary>
        private static readonly Regex _pathRegex = new("<path.*d=\"(.+)\"", RegexOptions.Singleline);

        /// <summary>
        /// Keys include the prefix. Violin and viola map to the same asset.
        /// </summary>
        private static Dictionary<string, string> _iconMap = new()
        {
            {"ins-flute", "F124"},
            {"ins-oboe", "F13D"},
            {"ins-clarinet", "F14F"},
            {"ins-saxophone", "F14E"},
            {"ins-bassoon", "F109"},
            {"ins-horn", "F12C"},
            {"ins-trumpet", "F15C"},
            {"ins-trombone", "F15B"},
            {"ins-tuba", "F15D"},

            {"ins-timpani", "F159"},
            {"ins-triangle", "F15A"},
            {"ins-drum", "F11C"},
            {"ins-drum-kit", "F11D"},
            {"ins-side-drum", "F152"},
            {"ins-tambourine", "F155"},

            {"ins-guitar", "F15E"},
            {"ins-harp", "F12B"},
            {"ins-piano", "F13F"},
            {"ins-violin", "F15F"},
            {"ins-viola", "F15F"},
            {"ins-cello", "F11B"},
            {"ins-bass", "F10F"},
        };

        public IconModel GetIcon(string value)
        {
            if (_icons.TryGetValue(value, out var icon))
            {
                return icon;
            }
            else
            {
                icon = GetIconFromResource(value);
            }
            return _icons[value] = icon;
        }

        /// <summary>
        /// Same parsing as the custom provider, e.g. viewBox "-1 -1 26 26" gives -1, -1, 26, 26.
        /// </summary>
        private static IconModel GetIconFromResource(string value)
        {
            using Stream stream = GetIconResourceStream(value);
            using TextReader reader = new StreamReader(stream);
            var content = reader.ReadToEnd();

            var viewboxString = _viewBoxRegex.Match(content).Groups[1].Value;
            var pathString = _pathRegex.Match(content).Groups[1].Value;
            var viewboxValues = viewboxString.Split(' ');

            return new IconModel(
                new ViewBoxModel(
                    (int)float.Parse(viewboxValues[0], CultureInfo.InvariantCulture),
                    (int)float.Parse(viewboxValues[1], CultureInfo.InvariantCulture),
                    (int)float.Parse(viewboxValues[2], CultureInfo.InvariantCulture),
                    (int)float.Parse(viewboxValues[3], CultureInfo.InvariantCulture)
                ),
                new PathModel(pathString)
            );
        }

        private static Stream GetIconResourceStream(string value)
        {
            if (TryGetIconResourceStream(value, out var stream))
            {
                return stream!;
            }
            else
            {
                throw new KeyNotFoundException($"Instrument Icon \"{value}\" not found!");
            }
        }

        private static bool TryGetIconResourceStream(string value, out Stream? stream)
        {
            stream = null;
            // Only length is checked here, so a longer key that is missing from _iconMap makes the
            // indexer below throw KeyNotFoundException without the "not found" message.
            if (value.Length <= _cusProviderPrefix.Length + 1)
            {
                return false;
            }

            var iconName = _iconMap[value].ToLower();
            var resourceUri = new Uri(string.Format(_resourceNameTemplate, iconName));
            stream = AssetLoader.Open(resourceUri);
            return stream is not null;
        }
    }
}
