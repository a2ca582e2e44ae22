/*
 * Defines the built-in quick instrumentation options as constant data, each pairing a setting id,
 * legacy setting name, English name, icon, display index and editability with an orchestra
 * structure. Small helpers build player specs and section allocations, and reusable arrays
 * describe the woodwind, brass, percussion and string groups. Of concatenates the chosen groups
 * into one Instrumentation for the symphony orchestra ensemble. In All, display indexes run 0 to
 * 11 in list order, and the single string entries use "na" as legacy name and are not editable.
 * The structure seed passes All to the quick instrumentation service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Settings;

namespace rallezo.Services.QuickInstrumentations.BuiltIn;

/// <summary>The single place the built-in Quick Instrumentation models and their structures are defined.</summary>
public sealed record BuiltInQuickInstrumentation(
    Guid Id,
    string LegacySettingName,
    string EnglishName,
    string Icon,
    int DisplayIndex,
    bool IsEditable,
    Instrumentation Structure
);

/// <summary>The constant orchestra structures behind the built-in Quick Instrumentation options.</summary>
public static class OrchestraQuickInstrumentations
{
    /// <summary>
    /// Every structure built by Of is tied to this ensemble. This field and the group arrays must
    /// stay above All, because static initializers run in textual order and All reads them; moving
    /// All higher would make it see null arrays.
    /// </summary>
    private static readonly Guid Orchestra = BuiltInEnsembles.SymphonyOrchestraId;

    /// <summary>
    /// Builds a player on the section's default instrument for the given number, e.g. Part(2) holds
    /// one InstrumentRef.SectionDefault(2). Violin 2 copies Part(2) with SkipNumbersBefore set to 1
    /// through a with expression.
    /// </summary>
    private static PlayerSpec Part(int number) => new([InstrumentRef.SectionDefault(number)]);

    /// <summary>
    /// Builds one player holding one abbreviation reference per argument, in order. Plays("pno",
    /// "cel") is a single player with two references, not two players.
    /// </summary>
    private static PlayerSpec Plays(params string[] instruments) =>
        new(instruments.Select(i => InstrumentRef.Abbreviation(i)).ToArray());

    /// <summary>
    /// Gives each woodwind section three players, numbers 1 and 2 plus a third on the given
    /// abbreviation; flutes, for example, get 1, 2 and "p".
    /// </summary>
    private static readonly SectionAllocation[] Woodwind =
    [
        TwoAndOne(Sections.FluteSectionId, "p"),
        TwoAndOne(Sections.OboeSectionId, "ca"),
        TwoAndOne(Sections.ClarinetSectionId, "bcl"),
        TwoAndOne(Sections.BassoonSectionId, "cbsn"),
    ];

    private static readonly SectionAllocation[] Brass =
    [
        Count(Sections.HornSectionId, 4),
        Count(Sections.TrumpetSectionId, 3),
        Count(Sections.TromboneSectionId, 3),
        Count(Sections.TubaSectionId, 1),
    ];

    private static readonly SectionAllocation[] Percussion =
    [
        Count(Sections.TimpaniSectionId, 1),
        Count(Sections.PercussionSectionId, 3),
    ];

    private static readonly SectionAllocation[] Strings =
    [
        Count(Sections.ViolinSectionId, 2),
        Count(Sections.ViolaSectionId, 1),
        Count(Sections.CelloSectionId, 1),
        Count(Sections.BassSectionId, 1),
    ];

    /// <summary>
    /// Fixes the count at 3 so that it always matches the three specs given.
    /// </summary>
    private static SectionAllocation TwoAndOne(Guid sectionId, string third) =>
        new(sectionId, 3, [Part(1), Part(2), Plays(third)]);

    /// <summary>
    /// Sets only a player count and gives no explicit player specs.
    /// </summary>
    private static SectionAllocation Count(Guid sectionId, int count) => new(sectionId, count);

    /// <summary>
    /// Flattens the groups in argument order, so the section order in the structure follows the
    /// call. The Orchestra entry therefore holds 18 allocations: 4 woodwind, 4 brass, saxophone, 2
    /// percussion, guitar, harp, keyboard and 4 strings. WBP holds 11.
    /// </summary>
    private static Instrumentation Of(params IEnumerable<SectionAllocation>[] groups) =>
        new(Orchestra, [.. groups.SelectMany(g => g)]);

    /// <summary>The built-in options in display order.</summary>
    public static IReadOnlyList<BuiltInQuickInstrumentation> All { get; } =
    [
        new(
            InstrumentationSettings.DefaultOrchestraInstrumentationId,
            "InstrumentationSettings.DefaultOrchestraInstrumentation",
            "Orchestra",
            "F12B",
            0,
            true,
            Of(Woodwind, Brass, [new SectionAllocation(Sections.SaxophoneSectionId, 1, [Plays("asx")])], Percussion,
                [new SectionAllocation(Sections.GuitarSectionId, 1, [Plays("egtr")]), Count(Sections.HarpSectionId, 1), new(Sections.KeyboardSectionId, 1, [Plays("pno", "cel")])],
                Strings)
        ),
        new(
            InstrumentationSettings.DefaultStringInstrumentationId,
            "InstrumentationSettings.DefaultStringInstrumentation",
            "Strings",
            "F15F",
            1,
            true,
            Of(Strings)
        ),
        new(
            InstrumentationSettings.DefaultWBPInstrumentationId,
            "InstrumentationSettings.DefaultWBPInstrumentation",
            "WBP",
            "F12C",
            2,
            true,
            Of(Woodwind, Brass, Percussion, [Count(Sections.HarpSectionId, 1)])
        ),
        new(
            InstrumentationSettings.DefaultWoodwindInstrumentationId,
            "InstrumentationSettings.DefaultWoodwindInstrumentation",
            "Woodwind",
            "F13D",
            3,
            true,
            Of(Woodwind)
        ),
        new(
            InstrumentationSettings.DefaultBrassInstrumentationId,
            "InstrumentationSettings.DefaultBrassInstrumentation",
            "Brass",
            "F15C",
            4,
            true,
            Of(Brass)
        ),
        new(
            InstrumentationSettings.DefaultPercussionInstrumentationId,
            "InstrumentationSettings.DefaultPercussionInstrumentation",
            "Percussion",
            "F15A",
            5,
            true,
            Of(Percussion)
        ),
        new(
            InstrumentationSettings.DefaultHarpInstrumentationId,
            "InstrumentationSettings.DefaultHarpInstrumentation",
            "Harp",
            "F12B",
            6,
            true,
            Of([Count(Sections.HarpSectionId, 1)])
        ),
        new(
            InstrumentationSettings.DefaultViolin1InstrumentationId,
            "na",
            "Violin 1",
            "F15F",
            7,
            false,
            Of([new SectionAllocation(Sections.ViolinSectionId, 1,
            [
                new PlayerSpec([InstrumentRef.Abbreviation("vn1")]),
            ])])
        ),
        new(
            InstrumentationSettings.DefaultViolin2InstrumentationId,
            "na",
            "Violin 2",
            "F15F",
            8,
            false,
            Of([new SectionAllocation(Sections.ViolinSectionId, 1,
            [
                Part(2) with { SkipNumbersBefore = 1 },
            ])])
        ),
        new(
            InstrumentationSettings.DefaultViolaInstrumentationId,
            "na",
            "Viola",
            "F15F",
            9,
            false,
            Of([Count(Sections.ViolaSectionId, 1)])
        ),
        new(
            InstrumentationSettings.DefaultCelloInstrumentationId,
            "na",
            "Cello",
            "F11B",
            10,
            false,
            Of([Count(Sections.CelloSectionId, 1)])
        ),
        new(
            InstrumentationSettings.DefaultBassInstrumentationId,
            "na",
            "Bass",
            "F10F",
            11,
            false,
            Of([Count(Sections.BassSectionId, 1)])
        ),
    ];
}
