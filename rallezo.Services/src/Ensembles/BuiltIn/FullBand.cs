using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.Ensembles.BuiltIn;

public static partial class BrassBand
{
    /// <summary>
    /// The Full Band preset: every instrument section with its built-in players.
    /// </summary>
    public static class FullBand
    {
        /// <summary>Brass Band's Full Band preset Id.</summary>
        public static readonly System.Guid Id = new("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f01");

        /// <summary>Brass Band's Full Band preset icon glyph.</summary>
        public const string Icon = "F15C";

        /// <summary>Brass Band's Full Band name per culture.</summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Names =
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["en"] = "Full Band",
                ["fi"] = "Täysi kokoonpano",
                ["fr"] = "Formation complète",
                ["pl"] = "Pełny skład",
                ["sv"] = "Full besättning",
            };

        /// <summary>Brass Band's Full Band instrumentation - the player blocks this preset carries.</summary>
        public static readonly Instrumentation Structure = new(EnsembleId,
        [
            WithPlayers(CornetSectionId,
                // Soprano Cornet chair, then solo, repiano and two second chairs.
                Plays(SopranoCornetInstrumentId, "SopCnt"),
                Part(2, PartDesignation.Solo), Part(3, PartDesignation.Repiano),
                Part(2), Part(3)),
            Players(FlugelhornSectionId, 1),
            WithPlayers(TenorHornSectionId,
                // 3 chairs: solo first, first and second.
                Part(1, PartDesignation.Solo), Part(1), Part(2)),
            Players(BaritoneSectionId, 2),
            Players(EuphoniumSectionId, 1),
            Players(TromboneSectionId, 2),
            Players(BassTromboneSectionId, 1),
            // 2 chairs: Eb Bass and Bb Bass.
            WithPlayers(BassSectionId, Plays(EbBassInstrumentId, "EbBs"), Plays(BbBassInstrumentId, "BbBs")),
            Players(TimpaniSectionId, 1),
            Players(PercussionSectionId, 3),
        ]);
    }
}
