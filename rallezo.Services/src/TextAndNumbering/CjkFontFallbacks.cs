/*
 * Builds the interface's font fallback list for East Asian text from the current cultures and the
 * operating system. The culture decides which script's families come first, the platform picks
 * between the macOS and Windows family lists, and every entry shares one Unicode range. Options
 * then keeps only families that are installed and pass CanBeSaved.
 */
using System.Globalization;
using Avalonia.Media;
using PdfSharp.Fonts;
using SkiaSharp;

namespace rallezo.Services.TextAndNumbering;

public static partial class CjkFontFallbacks
{
    public enum Script { SimplifiedChinese, TraditionalChinese, Japanese, Korean }

    public static readonly UnicodeRange Range = UnicodeRange.Parse("U+1100-11FF, U+2E80-9FFF, U+A960-A97F, U+AC00-D7FF, U+F900-FAFF, U+FE30-FE4F, U+FF00-FFEF, U+16FE0-16FFF, U+1B000-1B16F, U+1F200-1F2FF, U+20000-323AF");

    private static readonly IReadOnlyDictionary<Script, string[]> Windows = new Dictionary<Script, string[]>
    {
        [Script.SimplifiedChinese] = ["Microsoft YaHei UI", "Microsoft YaHei", "SimSun"],
        [Script.TraditionalChinese] = ["Microsoft JhengHei UI", "Microsoft JhengHei", "MingLiU"],
        [Script.Japanese] = ["Yu Gothic UI", "Meiryo UI", "MS Gothic"],
        [Script.Korean] = ["Malgun Gothic"],
    };

    private static readonly IReadOnlyDictionary<Script, string[]> Mac = new Dictionary<Script, string[]>
    {
        [Script.SimplifiedChinese] = ["PingFang SC", "Hiragino Sans GB", "Heiti SC"],
        [Script.TraditionalChinese] = ["PingFang TC", "PingFang HK", "Heiti TC"],
        [Script.Japanese] = ["Hiragino Sans", "Hiragino Kaku Gothic ProN"],
        [Script.Korean] = ["Apple SD Gothic Neo"],
    };

    /// <summary>
    /// Table tags packed by Tag; "CFF " becomes 0x43464620.
    /// </summary>
    private static readonly uint[] SavableOutlines = [Tag("glyf"), Tag("CFF "), Tag("CFF2")];
    private static readonly Lazy<HashSet<string>> Families = new(() => SKFontManager.Default.GetFontFamilies().ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Filtering keeps the order from For, so a missing family just lets the next one move up.
    /// </summary>
    public static FontManagerOptions Options() => new()
    {
        FontFallbacks = For(First(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture), OperatingSystem.IsMacOS())
            .Where(fallback => IsInstalled(fallback.FontFamily.Name) && CanBeSaved(fallback.FontFamily.Name)).ToArray(),
    };

    /// <summary>
    /// Big-endian packing, first character in the top byte; the string needs at least four
    /// characters.
    /// </summary>
    private static uint Tag(string tag) => (uint)tag[0] << 24 | (uint)tag[1] << 16 | (uint)tag[2] << 8 | tag[3];

    /// <summary>
    /// Whether the family's regular face has outlines a PDF can embed, so that text set in it can
    /// be saved; bitmap-only faces have none.
    /// </summary>
    public static bool CanBeSaved(string family)
    {
        using var typeface = SKFontManager.Default.MatchFamily(family);
        return typeface is not null
            && typeface.TryGetTableTags(out var tags)
            && tags.Any(tag => SavableOutlines.Contains(tag));
    }

    public static bool IsInstalled(string family)
    {
        if (OperatingSystem.IsWindows())
        {
            // The matched typeface is disposed at once; only whether a match exists matters. Other
            // platforms use the name set, built once on first use and compared ignoring case.
            using var match = SKFontManager.Default.MatchFamily(family);
            return match is not null;
        }
        return Families.Value.Contains(family);
    }

    /// <summary>
    /// Puts the chosen script first, then the rest in enum order, each expanded to its platform
    /// families; Japanese on Windows gives three Japanese, three Simplified, three Traditional,
    /// then one Korean family.
    /// </summary>
    public static FontFallback[] For(Script first, bool mac) => [.. new[] { first }.Concat(Enum.GetValues<Script>().Where(script => script != first))
        .SelectMany(script => (mac ? Mac : Windows)[script])
        .Select(family => new FontFallback { FontFamily = new FontFamily(family), UnicodeRange = Range })];

    /// <summary>
    /// Options passes CurrentUICulture as display, so the interface language wins; with no script
    /// from either culture, Simplified Chinese leads.
    /// </summary>
    public static Script First(CultureInfo format, CultureInfo display) => ScriptOf(display) ?? ScriptOf(format) ?? Script.SimplifiedChinese;

    private static Script? ScriptOf(CultureInfo culture)
    {
        var name = Name(culture);
        // Explicit Hant or Hans tags win over the region, so "zh-Hant-SG" gives Traditional
        // Chinese.
        if (name.Contains("-Hant", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-CHT", StringComparison.OrdinalIgnoreCase)) return Script.TraditionalChinese;
        if (name.Contains("-Hans", StringComparison.OrdinalIgnoreCase) || name.Equals("zh-CHS", StringComparison.OrdinalIgnoreCase)) return Script.SimplifiedChinese;
        // Chinese turns Traditional for TW, HK or MO; other languages use the region alone, so
        // "en-SG" gives Simplified Chinese and "en-US" gives null.
        return culture.TwoLetterISOLanguageName switch
        {
            "zh" => Region(culture) is "TW" or "HK" or "MO" ? Script.TraditionalChinese : Script.SimplifiedChinese,
            "ja" => Script.Japanese,
            "ko" => Script.Korean,
            _ => Region(culture) switch
            {
                "TW" or "HK" or "MO" => Script.TraditionalChinese,
                "CN" or "SG" => Script.SimplifiedChinese,
                "JP" => Script.Japanese,
                "KR" => Script.Korean,
                _ => null,
            },
        };
    }

    private static string? Region(CultureInfo culture)
    {
        var parts = Name(culture).Split('-');
        // Only a two-letter last part counts: "zh-Hans-SG" gives "SG", while "zh" and "es-419"
        // give null.
        return parts.Length > 1 && parts[^1].Length == 2 ? parts[^1].ToUpperInvariant() : null;
    }

    /// <summary>
    /// Drops anything after an underscore, so "de-DE_phoneb" becomes "de-DE".
    /// </summary>
    private static string Name(CultureInfo culture) => culture.Name.Split('_')[0];
}
