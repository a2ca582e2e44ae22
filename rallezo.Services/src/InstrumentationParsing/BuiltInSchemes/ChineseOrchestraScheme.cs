/*
 * Defines the built-in scheme for Chinese orchestra strings as four positional segments with fixed
 * identities. Create combines the name, the token lists and the Segments table into a new
 * ParsingSchemeDefinition on each call. The section and instrument IDs come from ChineseOrchestra,
 * and each slot ties a digit position to a section or to a specific instrument within it.
 */
using rallezo.Services.Ensembles.BuiltIn;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Segments;

namespace rallezo.Services.InstrumentationParsing.BuiltInSchemes;

/// <summary>
/// Built-in parsing scheme for Chinese orchestra instrumentation strings: wind sections and
/// plucked strings as digit vectors, percussion and timpani as an instrument list, and the
/// bowed strings as a final digit vector.
/// </summary>
public static class ChineseOrchestraScheme
{
    /// <summary>
    /// Display name, passed first to the definition.
    /// </summary>
    public const string Name = "Chinese orchestra";
    /// <summary>
    /// The single word listed for the timpani section in the percussion segment's options.
    /// </summary>
    public const string TimpaniWord = "Timp";
    /// <summary>
    /// Passed as the percussion segment's token for having no percussion.
    /// </summary>
    public const string NoPercussion = "0";
    /// <summary>
    /// Passed as the suffix used by the percussion segment's instrument list.
    /// </summary>
    public const string PercussionSuffix = "perc";

    /// <summary>
    /// Fixed literal rather than generated, so every run produces the same scheme ID.
    /// </summary>
    public static readonly Guid SchemeId =
        new("c4a1e5d0-2b7f-4c3e-8a91-5d2e6f7a3c00");

    /// <summary>
    /// Four IDs, the same count as the entries in Segments.
    /// </summary>
    public static readonly Guid[] SegmentIds =
    [
        new("c4a1e5d0-2b7f-4c3e-8a91-5d2e6f7a3c01"),
        new("c4a1e5d0-2b7f-4c3e-8a91-5d2e6f7a3c02"),
        new("c4a1e5d0-2b7f-4c3e-8a91-5d2e6f7a3c03"),
        new("c4a1e5d0-2b7f-4c3e-8a91-5d2e6f7a3c04"),
    ];

    /// <summary>
    /// Segments is declared below but is read only when Create runs, after static initialization
    /// has finished. The arguments are three space-padded dash forms (hyphen, em dash, en dash), a
    /// space, a period, and opening and closing bracket lists given in the same order.
    /// </summary>
    public static ParsingSchemeDefinition Create() => new(
        Name,
        [" - ", " — ", " – "],
        [" "],
        ["."],
        ["[", "("],
        ["]", ")"],
        Segments);

    /// <summary>
    /// Shorthand for a slot that names both a section and a specific instrument; slots built
    /// directly with a null instrument name only the section.
    /// </summary>
    private static DigitSlot Plays(Guid sectionId, Guid instrumentId) =>
        new(sectionId, instrumentId);

    /// <summary>
    /// Four segments, located at positions 0 to 3, each listing the sections it fills. The first
    /// list in each DigitVectorOptions is a list of slot groups: segment 0 has one group per wind
    /// section, with three or four named instruments each, while segments 1 and 3 have a single
    /// group of section-only slots. The second list holds extra slots: dadi, cizhongyin sheng and a
    /// bare guanzi slot in segment 0; sanxian, guzheng and harp in segment 1; null in segment 3.
    /// Segment 2 instead passes the timpani section, the timpani word, the no-percussion token and
    /// the percussion suffix.
    /// </summary>
    private static readonly ParsingSegmentDefinition[] Segments =
    [
        // === Segment 0: DIZI, SHENG, SUONA, GUANZI ===
        new(
            SegmentKind.DigitVector,
            SegmentLocator.Positional(0),
            [
                ChineseOrchestra.DiziSectionId,
                ChineseOrchestra.ShengSectionId,
                ChineseOrchestra.SuonaSectionId,
                ChineseOrchestra.GuanziSectionId,
            ],
            new DigitVectorOptions(
                [
                    // DIZI: bangdi 1, qudi 2, xindi 3.
                    [
                        Plays(ChineseOrchestra.DiziSectionId, ChineseOrchestra.BangdiInstrumentId),
                        Plays(ChineseOrchestra.DiziSectionId, ChineseOrchestra.QudiInstrumentId),
                        Plays(ChineseOrchestra.DiziSectionId, ChineseOrchestra.XindiInstrumentId),
                    ],
                    // SHENG: gaoyin 1, zhongyin 2, diyin 3.
                    [
                        Plays(ChineseOrchestra.ShengSectionId, ChineseOrchestra.GaoyinShengInstrumentId),
                        Plays(ChineseOrchestra.ShengSectionId, ChineseOrchestra.ZhongyinShengInstrumentId),
                        Plays(ChineseOrchestra.ShengSectionId, ChineseOrchestra.DiyinShengInstrumentId),
                    ],
                    // SUONA: gaoyin 1, zhongyin 2, cizhongyin 3, diyin 4.
                    [
                        Plays(ChineseOrchestra.SuonaSectionId, ChineseOrchestra.GaoyinSuonaInstrumentId),
                        Plays(ChineseOrchestra.SuonaSectionId, ChineseOrchestra.ZhongyinSuonaInstrumentId),
                        Plays(ChineseOrchestra.SuonaSectionId, ChineseOrchestra.CizhongyinSuonaInstrumentId),
                        Plays(ChineseOrchestra.SuonaSectionId, ChineseOrchestra.DiyinSuonaInstrumentId),
                    ],
                    // GUANZI: gaoyin 1, zhongyin 2, diyin 3, beidiyin 4.
                    [
                        Plays(ChineseOrchestra.GuanziSectionId, ChineseOrchestra.GaoyinGuanInstrumentId),
                        Plays(ChineseOrchestra.GuanziSectionId, ChineseOrchestra.ZhongyinGuanInstrumentId),
                        Plays(ChineseOrchestra.GuanziSectionId, ChineseOrchestra.DiyinGuanInstrumentId),
                        Plays(ChineseOrchestra.GuanziSectionId, ChineseOrchestra.BeidiyinGuanInstrumentId),
                    ],
                ],
                [
                    Plays(ChineseOrchestra.DiziSectionId, ChineseOrchestra.DadiInstrumentId),
                    Plays(ChineseOrchestra.ShengSectionId, ChineseOrchestra.CizhongyinShengInstrumentId),
                    new DigitSlot(ChineseOrchestra.GuanziSectionId, null),
                ])),

        // === Segment 1: YANGQIN, LIUQIN, PIPA, ZHONGRUAN, DARUAN, SANXIAN, GUZHENG, HARP ===
        new(
            SegmentKind.DigitVector,
            SegmentLocator.Positional(1),
            [
                ChineseOrchestra.YangqinSectionId,
                ChineseOrchestra.LiuqinSectionId,
                ChineseOrchestra.PipaSectionId,
                ChineseOrchestra.ZhongruanSectionId,
                ChineseOrchestra.DaruanSectionId,
                ChineseOrchestra.SanxianSectionId,
                ChineseOrchestra.GuzhengSectionId,
                ChineseOrchestra.HarpSectionId,
            ],
            new DigitVectorOptions(
                [
                    [
                        new DigitSlot(ChineseOrchestra.YangqinSectionId, null),
                        new DigitSlot(ChineseOrchestra.LiuqinSectionId, null),
                        new DigitSlot(ChineseOrchestra.PipaSectionId, null),
                        new DigitSlot(ChineseOrchestra.ZhongruanSectionId, null),
                        new DigitSlot(ChineseOrchestra.DaruanSectionId, null),
                    ],
                ],
                [
                    new DigitSlot(ChineseOrchestra.SanxianSectionId, null),
                    new DigitSlot(ChineseOrchestra.GuzhengSectionId, null),
                    new DigitSlot(ChineseOrchestra.HarpSectionId, null),
                ])),

        // === Segment 2: percussion/timpani instrument list ===
        new(
            SegmentKind.InstrumentList,
            SegmentLocator.Positional(2),
            [
                ChineseOrchestra.PercussionSectionId,
                ChineseOrchestra.TimpaniSectionId,
            ],
            new InstrumentListOptions(
                ChineseOrchestra.TimpaniSectionId,
                [TimpaniWord],
                NoPercussion,
                PercussionSuffix)),

        // === Segment 3: GAOHU, ERHU, ZHONGHU, VIOLONCELLO, DOUBLEBASS ===
        new(
            SegmentKind.DigitVector,
            SegmentLocator.Positional(3),
            [
                ChineseOrchestra.GaohuSectionId,
                ChineseOrchestra.ErhuSectionId,
                ChineseOrchestra.ZhonghuSectionId,
                ChineseOrchestra.VioloncelloSectionId,
                ChineseOrchestra.DoubleBassSectionId,
            ],
            new DigitVectorOptions(
                [
                    [
                        new DigitSlot(ChineseOrchestra.GaohuSectionId, null),
                        new DigitSlot(ChineseOrchestra.ErhuSectionId, null),
                        new DigitSlot(ChineseOrchestra.ZhonghuSectionId, null),
                        new DigitSlot(ChineseOrchestra.VioloncelloSectionId, null),
                        new DigitSlot(ChineseOrchestra.DoubleBassSectionId, null),
                    ],
                ],
                null)),
    ];
}
