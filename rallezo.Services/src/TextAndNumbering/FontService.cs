/*
 * Lists installed font families with the styles they really provide, and supplies a face's file
 * bytes for export. Families come from Avalonia's system list, but each style is resolved strictly
 * through SkiaSharp and fingerprinted from its font tables. A family is kept only if Regular
 * resolves and can be fingerprinted; Bold, Italic and BoldItalic are added only when their
 * fingerprint is new. The list is built once on first read, and bytes are cached per family and
 * style.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.TextAndNumbering.Models;
using SkiaSharp;
using FontStyle = rallezo.Domain.Entities.FontStyle;

namespace rallezo.Services.TextAndNumbering;

public sealed class FontService : IFontService
{
    private readonly ILogger<FontService> _logger;

    /// <summary>
    /// Null until Fonts is first read; after that it holds the fully built list for the rest of the
    /// service's life.
    /// </summary>
    private IList<FontFamilyModel> _fonts;
    private readonly object _fontsLock = new();

    // Cache: FamilyName+Style -> TTF/OTF bytes (best-effort; only populated for fonts SkiaSharp can open)
    private readonly ConcurrentDictionary<(string family, FontStyle style), byte[]> _fontDataCache =
        new ConcurrentDictionary<(string family, FontStyle style), byte[]>();

    private readonly ConcurrentDictionary<(string family, FontStyle style), FontFile> _fontFileCache = new();
    private readonly ConcurrentDictionary<(string family, int weight, bool italic), FontFile?> _fallbackFileCache = new();

    public FontService(ILogger<FontService> logger)
    {
        _logger = logger;
    }

    public IList<FontFamilyModel> Fonts
    {
        get
        {
            // The fast path skips the lock once the list is loaded; inside the lock, ??= makes
            // sure that only one thread runs LoadFonts and the others reuse its list.
            if (_fonts != null) return _fonts;

            lock (_fontsLock)
            {
                // ToList runs the lazy iterator here, so a failure to enumerate system fonts is
                // logged at this point and leaves an empty list that stays cached.
                return _fonts ??= LoadFonts().ToList();
            }
        }
    }

    public byte[] GetFontBytes(TypefaceModel typeface)
    {
        if (typeface == null) throw new ArgumentNullException(nameof(typeface));

        var familyName = typeface.FontFamilyModel?.Name;
        if (familyName == null)
            throw new ArgumentException("TypefaceModel has no FontFamilyModel.");

        // The key compares family names with default string equality, so names that differ only in
        // case are cached separately.
        var key = (familyName, typeface.FontStyle);

        // If the factory throws, nothing is stored and a later call tries again; under contention
        // the factory may run more than once, but only one array is kept.
        return _fontDataCache.GetOrAdd(key, k =>
        {
            var bytes = TryResolveFontBytes(k.family, k.style);
            if (bytes == null || bytes.Length == 0)
                throw new InvalidOperationException($"Unable to resolve font bytes for '{k.family}' ({k.style}).");

            return bytes;
        });
    }

    /// <summary>
    /// The file of one of the listed families' faces, with the face's place in it. Throws
    /// InvalidOperationException when the face can't be resolved exactly.
    /// </summary>
    public FontFile GetFontFile(TypefaceModel typeface)
    {
        if (typeface == null) throw new ArgumentNullException(nameof(typeface));

        var familyName = typeface.FontFamilyModel?.Name
            ?? throw new ArgumentException("TypefaceModel has no FontFamilyModel.");

        return _fontFileCache.GetOrAdd((familyName, typeface.FontStyle), k =>
        {
            if (!TryResolveTypeface(k.family, k.style, out var tf))
                throw new InvalidOperationException($"Unable to resolve font file for '{k.family}' ({k.style}).");

            using (tf)
            {
                return ReadFontFile(tf)
                    ?? throw new InvalidOperationException($"Unable to read font file for '{k.family}' ({k.style}).");
            }
        });
    }

    /// <summary>
    /// The file of an installed face by family, weight and slant, such as a fallback face a text
    /// was laid out with; null when the system has no such family.
    /// </summary>
    public FontFile? TryGetFontFile(string family, int weight, bool italic) =>
        _fallbackFileCache.GetOrAdd((family, weight, italic), k =>
        {
            using var tf = SKFontManager.Default.MatchFamily(k.family,
                new SKFontStyle(k.weight, (int)SKFontStyleWidth.Normal, k.italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright));
            // The manager may answer with a default family; only the family asked for will do.
            if (tf == null || !string.Equals(tf.FamilyName, k.family, StringComparison.OrdinalIgnoreCase))
                return null;

            return ReadFontFile(tf);
        });

    /// <summary>The whole font file a face is in, with the face's index in it, or null.</summary>
    private static FontFile? ReadFontFile(SKTypeface tf)
    {
        using var stream = tf.OpenStream(out var faceIndex);
        if (stream == null) return null;

        using var data = SKData.Create(stream);
        return data is { Size: > 0 } ? new FontFile(data.ToArray(), faceIndex) : null;
    }

    private IEnumerable<FontFamilyModel> LoadFonts()
    {
        // Enumerate system fonts from Avalonia
        List<FontFamily> families;
        try
        {
            families = FontManager.Current.SystemFonts.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enumerate system fonts via Avalonia FontManager.");
            yield break;
        }

        // Stable order (alphabetical) for UX + reduced churn
        families.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        foreach (var family in families)
        {
            // Must resolve Regular, or we skip this family
            if (!TryResolveTypeface(family.Name, FontStyle.Regular, out var regularTf))
                continue;

            // Because yield return sits inside this using block, the Regular typeface stays open
            // until the consumer asks for the next family.
            using (regularTf)
            {
                var regularSig = TryGetTypefaceSignature(regularTf);
                if (regularSig == null) continue; // can't identify -> skip

                // The set starts with Regular's signature and gains each accepted style's
                // signature, so a BoldItalic identical to an accepted Bold is dropped too.
                var seen = new HashSet<string>(StringComparer.Ordinal) { regularSig };

                var model = new FontFamilyModel(family);
                // Style entries take the form system:<family>:<style>, for example
                // system:<family>:BoldItalic.
                model.FontStyles[FontStyle.Regular] = $"system:{family.Name}:Regular";

                TryAddStyleIfDistinct(model, family.Name, FontStyle.Bold, seen);
                TryAddStyleIfDistinct(model, family.Name, FontStyle.Italic, seen);
                TryAddStyleIfDistinct(model, family.Name, FontStyle.Bold_Italic, seen);

                yield return model;
            }
        }
    }

    private void TryAddStyleIfDistinct(FontFamilyModel model, string familyName, FontStyle style, HashSet<string> seenSigs)
    {
        if (!TryResolveTypeface(familyName, style, out var tf))
            return;

        using (tf)
        {
            var sig = TryGetTypefaceSignature(tf);
            if (sig == null) return; // unknown -> don't guess

            // Add returns false when the signature is already present, meaning the resolver
            // returned a face that is already listed.
            if (!seenSigs.Add(sig))
                return; // clone/fallback -> omit
        }

        model.FontStyles[style] = $"system:{familyName}:{StyleToken(style)}";
    }

    private static string StyleToken(FontStyle style) => style switch
    {
        FontStyle.Bold_Italic => "BoldItalic",
        _ => style.ToString(),
    };

    // ------------------------------------------------------------
    // Resolve a specific style strictly: must match requested slant/weight, else fail.
    // ------------------------------------------------------------
    private static bool TryResolveTypeface(string familyName, FontStyle style, out SKTypeface typeface)
    {
        typeface = null;

        var (wanted, wantedSlant) = ToSkiaStyle(style);

        // MatchFamily can return a nearby face instead of the exact request, which is why slant
        // and weight are checked below.
        typeface = SKFontManager.Default.MatchFamily(
            familyName,
            new SKFontStyle(wanted, SKFontStyleWidth.Normal, wantedSlant));

        if (typeface == null)
            return false;

        var s = typeface.FontStyle;

        // Reject “fake italic” (no italic/oblique available)
        if (wantedSlant == SKFontStyleSlant.Italic && s.Slant == SKFontStyleSlant.Upright)
        {
            typeface.Dispose();
            typeface = null;
            return false;
        }

        // Reject “fake bold” (no bold available)
        var boldWanted = (wanted == SKFontStyleWeight.Bold);
        // Bold counts only at exactly weight 700, so a 600 or 800 face returned for a Bold request
        // is rejected, just as an upright slant is rejected for an Italic request.
        var gotBold = (s.Weight == (int)SKFontStyleWeight.Bold);
        if (boldWanted && !gotBold)
        {
            typeface.Dispose();
            typeface = null;
            return false;
        }

        return true;
    }

    // ------------------------------------------------------------
    // Identity signature: used to de-dupe Bold/Italic that fall back to Regular.
    // Built from stable OpenType tables (not from MetadataKey methods).
    // ------------------------------------------------------------
    private static string TryGetTypefaceSignature(SKTypeface tf)
    {
        try
        {
            // Open once to obtain the collection index of the font.
            var ttcIndex = -1;
            // The stream is opened only to read the face's index within its file and is disposed
            // at once.
            using (tf.OpenStream(out ttcIndex))
            {
            }

            if (!tf.TryGetTableTags(out var tags) || tags == null)
                return null;

            // Sorting the tags makes the byte layout, and so the hash, independent of the order in
            // which the tables are reported.
            Array.Sort(tags);

            using var ms = new MemoryStream(capacity: 4096);
            using var bw = new BinaryWriter(ms);

            // Include the collection index and the table directory (helps OTC/TTC)
            bw.Write(ttcIndex);
            bw.Write(tags.Length);

            foreach (var tag in tags)
            {
                bw.Write(tag);
                bw.Write(tf.GetTableSize(tag));
            }

            // Hash a few key tables (fast, and enough to distinguish A vs B)
            AppendTableHashIfPresent(tf, bw, Tag("head"));
            AppendTableHashIfPresent(tf, bw, Tag("name"));

            // Two faces share a signature only when the index, the table list with sizes, and the
            // head and name contents all match; any exception yields null, which callers treat as
            // unidentifiable.
            var hash = SHA256.HashData(ms.ToArray());
            return Convert.ToHexString(hash);
        }
        catch
        {
            // If we can't produce a signature, caller will skip (no clone).
            return null;
        }
    }

    private static void AppendTableHashIfPresent(SKTypeface tf, BinaryWriter bw, uint tag)
    {
        try
        {
            var size = tf.GetTableSize(tag);
            // Absent, empty and unreadable tables all write the same 0 marker; a present table
            // writes the digest length 32 followed by its SHA-256 digest.
            if (size <= 0)
            {
                bw.Write(0);
                return;
            }

            // Copy of the requested table (safe to read)
            if (!tf.TryGetTableData(tag, out var data) || data == null || data.Length == 0)
            {
                bw.Write(0);
                return;
            }

            var h = SHA256.HashData(data);
            bw.Write(h.Length);
            bw.Write(h);
        }
        catch
        {
            bw.Write(0);
        }
    }

    private static uint Tag(string t)
    {
        if (t == null || t.Length != 4) throw new ArgumentException("Tag must be 4 chars.", nameof(t));
        // Packs four characters big-endian into an OpenType tag, so "name" becomes 0x6E616D65
        // (n=0x6E, a=0x61, m=0x6D, e=0x65).
        return ((uint)t[0] << 24) | ((uint)t[1] << 16) | ((uint)t[2] << 8) | t[3];
    }

    // ------------------------------------------------------------
    // Bytes for export/render (SkiaSharp)
    // ------------------------------------------------------------
    private static byte[] TryResolveFontBytes(string familyName, FontStyle style)
    {
        // Returns null when strict resolution or opening the stream fails, and GetFontBytes turns
        // a null or empty result into an InvalidOperationException.
        if (!TryResolveTypeface(familyName, style, out var tf))
            return null;

        using (tf)
        {
            using var stream = tf.OpenStream(out _);
            if (stream == null) return null;

            using var ms = new MemoryStream();
            // The whole font stream is copied into memory through a 16 KiB buffer, and the loop
            // ends when Read returns 0.
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = stream.Read(buffer, buffer.Length)) > 0)
                ms.Write(buffer, 0, read);

            return ms.ToArray();
        }
    }

    /// <summary>
    /// Any value other than Bold, Italic or BoldItalic maps to normal weight and upright slant.
    /// </summary>
    private static (SKFontStyleWeight weight, SKFontStyleSlant slant) ToSkiaStyle(FontStyle style) => style switch
    {
        FontStyle.Bold => (SKFontStyleWeight.Bold, SKFontStyleSlant.Upright),
        FontStyle.Italic => (SKFontStyleWeight.Normal, SKFontStyleSlant.Italic),
        FontStyle.Bold_Italic => (SKFontStyleWeight.Bold, SKFontStyleSlant.Italic),
        _ => (SKFontStyleWeight.Normal, SKFontStyleSlant.Upright),
    };
}
