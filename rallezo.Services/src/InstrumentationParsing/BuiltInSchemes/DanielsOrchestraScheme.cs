/*
 * Builds the editable definition of the Daniels orchestral shorthand. Create pairs the caller's
 * separator and bracket lists, or the defaults below wherever an argument is null, with one fixed
 * segment chain. The chain lives in a single static array, so every definition Create returns
 * holds the same segment objects. The woodwind and brass segments are found by position and the
 * other six by keyword. Each segment names the sections it feeds, and some carry options for
 * compound, counted or string forms.
 */
using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Segments;
using rallezo.Services.Settings;
using static rallezo.Services.Settings.Sections;

namespace rallezo.Services.InstrumentationParsing.BuiltInSchemes;

/// <summary>
/// The Daniels (orchestra) scheme as an editable template: separators, brackets, and the segment chain
/// with explicit keywords and section links (blueprint: Parsing schemes).
/// </summary>
public static class DanielsOrchestraScheme
{
    /// <summary>
    /// Passed as the first argument to every definition Create builds, so all of them carry this
    /// same display name.
    /// </summary>
    public const string Name = "Daniels (orchestra)";

    /// <summary>
    /// The segment ids below share this value's prefix and end in 11 through 18, one per segment in
    /// chain order.
    /// </summary>
    public static readonly Guid SchemeId = new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e10");

    /// <summary>
    /// The eight stock segment ids in chain order: woodwinds, brass, saxophones, percussion,
    /// guitars, harps, keyboards, strings.
    /// </summary>
    public static readonly Guid[] SegmentIds =
    {
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e11"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e12"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e13"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e14"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e15"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e16"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e17"),
        new Guid("8e7c1a52-3d4f-4b6e-9a01-6f2d8c4b7e18"),
    };

    /// <summary>Daniels splits primary items at " - " (or an em dash).</summary>
    public static readonly string[] DefaultPrimarySeparators = { " - ", " — " };
    /// <summary>
    /// Create falls back to a single space for the secondary separator when the caller passes null.
    /// </summary>
    public static readonly string[] DefaultSecondarySeparators = { " " };
    /// <summary>
    /// When the caller passes null, both a full stop and a comma act as tertiary separators.
    /// </summary>
    public static readonly string[] DefaultTertiarySeparators = { ".", "," };
    /// <summary>
    /// Listed in the same order as the right brackets, so each index holds a matching pair: "[" at
    /// 0 with "]" at 0, and so on.
    /// </summary>
    public static readonly string[] DefaultLeftBrackets = { "[", "{", "(", "<" };
    /// <summary>
    /// Adding or reordering an entry here needs the same change in the left brackets, or the pairs
    /// shift out of line.
    /// </summary>
    public static readonly string[] DefaultRightBrackets = { "]", "}", ")", ">" };

    /// <param name="primarySeparators">null ⇒ the defaults (configurable template: blueprint).</param>
    public static ParsingSchemeDefinition Create(
        IReadOnlyList<string>? primarySeparators = null,
        IReadOnlyList<string>? secondarySeparators = null,
        IReadOnlyList<string>? tertiarySeparators = null,
        IReadOnlyList<string>? leftBrackets = null,
        IReadOnlyList<string>? rightBrackets = null) =>
        new(Name,
            primarySeparators ?? DefaultPrimarySeparators,
            secondarySeparators ?? DefaultSecondarySeparators,
            tertiarySeparators ?? DefaultTertiarySeparators,
            leftBrackets ?? DefaultLeftBrackets,
            rightBrackets ?? DefaultRightBrackets,
            Segments);

    // Keyword source over the instrument abbreviations of one section.
    private static KeywordSource Instruments(Guid sectionId) => new(KeywordSourceKind.InstrumentAbbreviations, sectionId, null, 1);

    /// <summary>
    /// Entry order must follow SegmentIds, woodwinds first and strings last. In the percussion
    /// entry the three patterns run from most to least specific, and only the first has a "+". In
    /// it n0 uses \d* and may be empty, while n1 needs at least one digit. So "T+3" gives an empty
    /// n0 and n1 = 3, and it is formatted by the rule for groups 0 and 1. In the strings entry the
    /// counts {2, 1, 1, 1} sum to 5, matching the five section ids, where violin appears twice.
    /// </summary>
    private static readonly ParsingSegmentDefinition[] Segments =
    {
        // Woodwinds — positional count vector over [Flute, Oboe, Clarinet, Bassoon] (table order).
        new(SegmentKind.CountVector, SegmentLocator.Positional(0),
            new[] { FluteSectionId, OboeSectionId, ClarinetSectionId, BassoonSectionId }, null, null),

        // Brass — positional group [Horn, Trumpet, Trombone, Tuba].
        new(SegmentKind.CountVector, SegmentLocator.Positional(1),
            new[] { HornSectionId, TrumpetSectionId, TromboneSectionId, TubaSectionId }, null, null),

        // Saxophones — keyword list link.
        new(SegmentKind.InstrumentList, SegmentLocator.Keyword(Instruments(SaxophoneSectionId)),
            new[] { SaxophoneSectionId }, null, null),

        // Percussion — keyword link honouring "T" (Timpani) AND the "perc" group, with the compound
        // form `T+N` → Timpani + percussion N.
        new(SegmentKind.CompoundPattern,
            SegmentLocator.Keyword(Instruments(TimpaniSectionId),
                new KeywordSource(KeywordSourceKind.SectionAbbreviations, PercussionSectionId, null, 2)),
            new[] { TimpaniSectionId, PercussionSectionId },
            new CompoundPatternOptions(
                new[]
                {
                    new CompoundPattern("^\\s*(?<n0>\\d*)\\s*{k0}\\s*\\+\\s*(?<n1>\\d+)\\s*$"),
                    new CompoundPattern("^\\s*(?<n0>\\d*)\\s*{k0}\\s*$"),
                    new CompoundPattern("^\\s*(?<n1>\\d*)\\s*{k1}\\s*$"),
                },
                new[]
                {
                    new CompoundFormatRule(new[] { 0, 1 }, "{n0?}Timp+{n1}"),
                    new CompoundFormatRule(new[] { 0 }, "{n0?}Timp"),
                    new CompoundFormatRule(new[] { 1 }, "{n1}perc"),
                })),

        // Guitars — keyword link only.
        new(SegmentKind.InstrumentList, SegmentLocator.Keyword(Instruments(GuitarSectionId)),
            new[] { GuitarSectionId }, null, null),

        // Harps — counted keyword.
        new(SegmentKind.CountedKeyword, SegmentLocator.Keyword(Instruments(HarpSectionId)),
            new[] { HarpSectionId }, new CountedKeywordOptions("hp"), null),

        // Keyboards — keyword link only.
        new(SegmentKind.InstrumentList, SegmentLocator.Keyword(Instruments(KeyboardSectionId)),
            new[] { KeyboardSectionId }, null, null),

        // Strings — trailing keyword with a negative branch.
        new(SegmentKind.StringsVector,
            SegmentLocator.Keyword(new KeywordSource(KeywordSourceKind.Literal, ViolinSectionId, "str", 1)),
            new[] { ViolinSectionId, ViolaSectionId, CelloSectionId, BassSectionId },
            new StringsVectorOptions(
                "str", "no str",
                new[] { 2, 1, 1, 1 },
                new[] { "vn", "va", "vc", "db" },
                new[]
                {
                    ViolinSectionId, ViolinSectionId, ViolaSectionId, CelloSectionId, BassSectionId,
                }),
            null),
    };
}
