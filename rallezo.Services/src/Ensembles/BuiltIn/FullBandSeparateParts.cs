using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.Ensembles.BuiltIn;

public static partial class BrassBand
{
    /// <summary>
    /// Full band with separate parts: sub-numbered solo cornets "1"-"4" and percussion "1"-"3".
    /// </summary>
    public static class FullBandSeparateParts
    {
        /// <summary>Brass Band's Full Band (separate parts) preset Id.</summary>
        public static readonly System.Guid Id = new("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f02");

        /// <summary>Brass Band's Full Band (separate parts) preset icon glyph.</summary>
        public const string Icon = "F15C";

        /// <summary>Brass Band's Full Band (separate parts) name per culture.</summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Names =
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["en"] = "Full Band (separate parts)",
                ["fi"] = "Täysi kokoonpano (erilliset stemmat)",
                ["fr"] = "Formation complète (parties séparées)",
                ["pl"] = "Pełny skład (osobne partie)",
                ["sv"] = "Full besättning (separata stämmor)",
            };

        /// <summary>Brass Band's Full Band (separate parts) instrumentation - the player blocks this
        /// preset carries.</summary>
        public static readonly Instrumentation Structure = new(EnsembleId,
        [
            WithPlayers(CornetSectionId,
                Plays(SopranoCornetInstrumentId, "SopCnt"),
                // 8 Cornets: soprano, 4 sub-numbered solo chairs, repiano and 2 second chairs.
                SubNumbered(Part(2, PartDesignation.Solo, displayNumber: 1), 1),
                SubNumbered(Part(3, PartDesignation.Solo, displayNumber: 2), 2),
                SubNumbered(Part(4, PartDesignation.Solo, displayNumber: 3), 3),
                SubNumbered(Part(5, PartDesignation.Solo, displayNumber: 4), 4),
                Part(6, PartDesignation.Repiano),
                Part(2), Part(3)),
            Players(FlugelhornSectionId, 1),
            WithPlayers(TenorHornSectionId,
                // 3 chairs.
                Part(1, PartDesignation.Solo), Part(1), Part(2)),
            Players(BaritoneSectionId, 2),
            Players(EuphoniumSectionId, 1),
            Players(TromboneSectionId, 2),
            Players(BassTromboneSectionId, 1),
            // 2 chairs: Eb Bass and Bb Bass.
            WithPlayers(BassSectionId, Plays(EbBassInstrumentId, "EbBs"), Plays(BbBassInstrumentId, "BbBs")),
            Players(TimpaniSectionId, 1),
            // Block sub-numbering "1"-"3".
            WithPlayers(PercussionSectionId,
                SubNumbered(Part(1), 1), SubNumbered(Part(2), 2), SubNumbered(Part(3), 3)),
        ]);
    }
}
