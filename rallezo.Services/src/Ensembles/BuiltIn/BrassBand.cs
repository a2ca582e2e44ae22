/*
 * Builds the built-in Brass Band ensemble template as static data: twelve section definitions,
 * each with a family, a role, instrument ids and names, plurals and abbreviations in five
 * cultures, plus the template's display names and five section-group presets. Section ids come
 * from small integer keys formatted into one Guid prefix that the ensemble and its preset ids also
 * share, and each section's print-default id is derived from its section id by a fixed character
 * substitution. The Full Band preset, a nested class, holds the complete player layout, and each
 * section-group preset is made by filtering that layout down to a few section ids, so changing a
 * chair in Full Band also changes the matching group preset. Static fields initialise in textual
 * order, so the id fields must stay above SectionDefinitions and SectionPresets, which read them
 * during initialisation. The player-block helpers near the end are shared by the nested Full Band
 * classes to build allocations and player specs.
 */
using System.Linq;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Settings;
using SectionIds = rallezo.Services.Settings.Sections;

namespace rallezo.Services.Ensembles.BuiltIn;

/// <summary>
/// The built-in Brass Band template and its built-in section definitions. Section Ids build on
/// int keys (16-27) in this ensemble's own Id namespace.
/// </summary>
public static partial class BrassBand
{
    /// <summary>The built-in Brass Band template's Id.</summary>
    public static readonly System.Guid EnsembleId = new("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f00");

    /// <summary>
    /// Ids of the built-in section definitions below.
    /// </summary>
    public static readonly System.Guid CornetSectionId = SectionId(16);
    /// <summary>
    /// Each key is written as two lowercase hex digits after the shared prefix, so key 17 gives an
    /// id ending in 2f11 and key 27 ends in 2f1b. Keys 16 to 27 therefore land on 2f10 to 2f1b,
    /// clear of the ensemble id at 2f00 and the preset ids at 2f01 to 2f07. A new section needs an
    /// unused key in that same range.
    /// </summary>
    public static readonly System.Guid FlugelhornSectionId = SectionId(17);
    public static readonly System.Guid TenorHornSectionId = SectionId(18);
    public static readonly System.Guid BaritoneSectionId = SectionId(19);
    public static readonly System.Guid EuphoniumSectionId = SectionId(20);
    public static readonly System.Guid TromboneSectionId = SectionId(21);
    public static readonly System.Guid BassTromboneSectionId = SectionId(22);
    public static readonly System.Guid BassSectionId = SectionId(23);
    public static readonly System.Guid TimpaniSectionId = SectionId(24);
    public static readonly System.Guid PercussionSectionId = SectionId(25);
    /// <summary>
    /// Only this section and the soloist section are built through the Section overload that takes
    /// an explicit role, here SectionRole.Score. Their instrument lists are empty.
    /// </summary>
    public static readonly System.Guid ScoreSectionId = SectionId(26);
    /// <summary>
    /// Soloist is the last key in use, so the next new section would take key 28, which formats as
    /// 1c.
    /// </summary>
    public static readonly System.Guid SoloistSectionId = SectionId(27);

    /// <summary>The orchestra's Percussion section id (Settings.Sections.PercussionSectionId).</summary>
    public static readonly System.Guid PercussionFromOrchestra = SectionIds.PercussionSectionId;

    // Core instrument ids, carried verbatim.
    private static readonly System.Guid Cornet = new("b9bbfae7-9678-49f1-ae5c-1474e0666b37");
    /// <summary>
    /// These private instrument ids appear only inside the section definitions below, which list
    /// them as the instruments each section offers.
    /// </summary>
    private static readonly System.Guid Flugelhorn = new("78504814-fb57-4ccc-bb8d-687abc8dca31");
    private static readonly System.Guid TenorHorn = new("7556153a-1e39-4ac9-951e-354940be1b24");
    private static readonly System.Guid Baritone = new("c07f0317-9c70-407f-9f89-5f721b848c8c");
    private static readonly System.Guid Euphonium = new("7717cd7e-ee9a-4c60-9dad-fb79f032c627");
    private static readonly System.Guid Trombone = new("0b5e5941-cafb-4091-907b-71a7e7edb2f9");
    private static readonly System.Guid BassTrombone = new("f9b7f129-8f3d-409d-8ba1-12e4e1f14535");
    private static readonly System.Guid Tuba = new("de3ce805-2b34-4bc3-b590-67d105bc4b16");
    /// <summary>
    /// Timpani is the only instrument listed in the Timpani section. The Percussion section lists
    /// no instruments at all.
    /// </summary>
    private static readonly System.Guid Timpani = new("2de787bb-0412-45b0-98dd-345ab49aadfd");

    /// <summary>Brass Band-only instruments: Soprano Cornet and the Eb / Bb Basses.</summary>
    public static readonly System.Guid SopranoCornetInstrumentId = new("8f83e610-240c-4def-b2c3-5f0dab01f6e0");
    /// <summary>
    /// The Eb and Bb bass ids are public because the Full Band layouts also name them directly,
    /// giving the Bass section one chair for each, with the abbreviations EbBs and BbBs.
    /// </summary>
    public static readonly System.Guid EbBassInstrumentId = new("e52fa507-8631-484c-99e6-b6ed91343181");
    /// <summary>
    /// The Bass section lists Tuba ahead of these two basses in its instrument array.
    /// </summary>
    public static readonly System.Guid BbBassInstrumentId = new("480080ee-7ff6-451f-8b0a-b4ee938d96ce");

    // Section definitions: id, family, instrument ids and per-culture text.
    public static readonly SectionDefinition[] SectionDefinitions =
    {
        Section(CornetSectionId, Families.BrassFamilyId, new[] { Cornet, SopranoCornetInstrumentId },
            Text("en", "Cornet", "Cornets", "Cnt"),
            Text("fi", "Cornet", "Cornets", "Cnt"),
            Text("fr", "Cornet à pistons", "Cornets à pistons", "Càp"),
            Text("pl", "Kornet", "Kornety", "Crt"),
            Text("sv", "Kornett", "Kornetter", "Cnt")),
        Section(FlugelhornSectionId, Families.BrassFamilyId, new[] { Flugelhorn },
            Text("en", "Flugelhorn", "Flugelhorns", "Flug"),
            Text("fi", "Flugelhorn", "Flugelhorns", "Flug"),
            Text("fr", "Bugle", "Bugles", "Bugle"),
            Text("pl", "Flugelhorn", "Flugelhorny", "Flglhn"),
            Text("sv", "Flygelhorn", "Flygelhorn", "FlHn")),
        Section(TenorHornSectionId, Families.BrassFamilyId, new[] { TenorHorn },
            Text("en", "Tenor Horn", "Tenor Horns", "THn"),
            Text("fi", "Tenor Horn", "Tenor Horns", "THn"),
            Text("fr", "Cor ténor", "Cors ténors", "CorT"),
            Text("pl", "Róg tenorowy", "Rogi tenorowe", "TCor"),
            Text("sv", "Althorn", "Althorn", "AHn")),
        Section(BaritoneSectionId, Families.BrassFamilyId, new[] { Baritone },
            Text("en", "Baritone", "Baritones", "Bar"),
            Text("fi", "Baritone", "Baritones", "Bar"),
            Text("fr", "Cor baryton", "Cors barytons", "CorBar"),
            Text("pl", "Róg barytonowy", "Rogi barytonowe", "BarHn"),
            Text("sv", "Baryton", "Barytoner", "Bar")),
        Section(EuphoniumSectionId, Families.BrassFamilyId, new[] { Euphonium },
            Text("en", "Euphonium", "Euphoniums", "Euph"),
            Text("fi", "Euphonium", "Euphoniums", "Euph"),
            Text("fr", "Euphonium", "Euphoniums", "Euph"),
            Text("pl", "Euphonium", "Euphonia", "Euph"),
            Text("sv", "Eufonium", "Eufonier", "Euph")),
        Section(TromboneSectionId, Families.BrassFamilyId, new[] { Trombone },
            Text("en", "Trombone", "Trombones", "Tbn"),
            Text("fi", "Pasuuna", "Pasuunat", "Trb"),
            Text("fr", "Trombone", "Trombones", "Tb"),
            Text("pl", "Puzon", "Puzony", "Tbn"),
            Text("sv", "Trombon", "Tromboner", "Trb")),
        Section(BassTromboneSectionId, Families.BrassFamilyId, new[] { BassTrombone },
            Text("en", "Bass Trombone", "Bass Trombones", "BTbn"),
            Text("fi", "Bassopasuuna", "Bassopasuunat", "BTrb"),
            Text("fr", "Trombone basse", "Trombones basses", "TrbB"),
            Text("pl", "Puzon basowy", "Puzony basowe", "BTrbn"),
            Text("sv", "Bastrombon", "Bastromboner", "BTb")),
        Section(BassSectionId, Families.BrassFamilyId, new[] { Tuba, EbBassInstrumentId, BbBassInstrumentId },
            Text("en", "Bass", "Basses", "Bs"),
            Text("fi", "Basso", "Bassot", "Bs"),
            Text("fr", "Basse", "Basses", "Bss"),
            Text("pl", "Bas", "Basy", "Bs"),
            Text("sv", "Bas", "Basar", "Bs")),
        Section(TimpaniSectionId, Families.PercussionFamilyId, new[] { Timpani },
            Text("en", "Timpani", "Timpani", "Timp"),
            Text("fi", "Patarumpu", "Patarummut", "Timp"),
            Text("fr", "Timbale", "Timbales", "Timb"),
            Text("pl", "Kocioł", "Kotły", "Timp"),
            Text("sv", "Puka", "Pukor", "Timp")),
        Section(PercussionSectionId, Families.PercussionFamilyId, System.Array.Empty<System.Guid>(),
            Text("en", "Percussion", "Percussion", "Perc"),
            Text("fi", "Lyömäsoitin", "Lyömäsoittimet", "Perc"),
            Text("fr", "Percussion", "Percussions", "Perc"),
            Text("pl", "Perkusja", "Perkusja", "Perc"),
            Text("sv", "Slagverk", "Slagverk", "Perc")),
        Section(ScoreSectionId, Families.ScoreFamilyId, System.Array.Empty<System.Guid>(), SectionRole.Score,
            Text("en", "Score", "Scores", "Score"),
            Text("fi", "Partituuri", "Partituurit", "Part"),
            Text("fr", "Partition", "Partitions", "Part"),
            Text("pl", "Partytura", "Partytury", "Part"),
            Text("sv", "Partitur", "Partitur", "Part")),
        Section(SoloistSectionId, Families.SoloistFamilyId, System.Array.Empty<System.Guid>(), SectionRole.Soloist,
            Text("en", "Soloist", "Soloists", "Solo"),
            Text("fi", "Solisti", "Solistit", "Sol"),
            Text("fr", "Soliste", "Solistes", "Solo"),
            Text("pl", "Solo", "Soli", "Solo"),
            Text("sv", "Solist", "Solister", "Sol")),
    };

    /// <summary>The ensemble's section presets: one per section group, each holding the Full Band
    /// players of its sections.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<Preset> SectionPresets =
    [
        new(new System.Guid("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f03"),
            PresetNames(("en", "Cornets"), ("fi", "Kornetit"), ("fr", "Cornets"), ("pl", "Kornety"), ("sv", "Kornetter")),
            "F15C", FullBandOf(CornetSectionId, FlugelhornSectionId)),
        new(new System.Guid("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f04"),
            PresetNames(("en", "Middle band"), ("fi", "Keskiäänet"), ("fr", "Pupitres médians"), ("pl", "Środek orkiestry"), ("sv", "Mellanstämmor")),
            "F15D", FullBandOf(TenorHornSectionId, BaritoneSectionId, EuphoniumSectionId)),
        new(new System.Guid("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f05"),
            PresetNames(("en", "Trombones"), ("fi", "Pasuunat"), ("fr", "Trombones"), ("pl", "Puzony"), ("sv", "Tromboner")),
            "F15B", FullBandOf(TromboneSectionId, BassTromboneSectionId)),
        new(new System.Guid("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f06"),
            PresetNames(("en", "Basses"), ("fi", "Bassot"), ("fr", "Basses"), ("pl", "Basy"), ("sv", "Basar")),
            "F15D", FullBandOf(BassSectionId)),
        new(new System.Guid("4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f07"),
            PresetNames(("en", "Percussion"), ("fi", "Lyömäsoittimet"), ("fr", "Percussions"), ("pl", "Perkusja"), ("sv", "Slagverk")),
            "F159", FullBandOf(TimpaniSectionId, PercussionSectionId)),
    ];

    /// <summary>
    /// Per-culture display names of the built-in Brass Band template.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Names =
        new System.Collections.Generic.Dictionary<string, string>
        {
            ["en"] = "Brass Band",
            ["fi"] = "Torvisoittokunta",
            ["fr"] = "Brass band",
            ["pl"] = "Zespół dęty blaszany",
            ["sv"] = "Brassband",
        };

    /// <summary>The cultures this ensemble's names and section texts carry.</summary>
    public static readonly string[] Cultures = { "en", "fi", "fr", "pl", "sv" };

    /// <summary>Instrumentation holding the Full Band allocations of the named sections.</summary>
    private static Instrumentation FullBandOf(params System.Guid[] sectionIds) =>
        new(EnsembleId, FullBand.Structure.Sections.Where(s => sectionIds.Contains(s.SectionId)).ToArray());

    // Player-block builders.

    private static PlayerSpec SubNumbered(PlayerSpec player, int subNumber) =>
        player with { SubNumber = subNumber, NumberWithPrevious = subNumber > 1 };

    /// <summary>
    /// The player count is taken from the number of specs passed, so the count and the list can
    /// never disagree. For example, the Full Band cornet block passes five specs and gets a count
    /// of 5, and the separate-parts cornet block passes eight.
    /// </summary>
    private static SectionAllocation WithPlayers(System.Guid sectionId, params PlayerSpec[] players) =>
        new(sectionId, players.Length, players);

    /// <summary>
    /// Builds a player with a single instrument reference, InstrumentRef.SectionDefault(number).
    /// What that number selects is decided by SectionDefault, not here. The designation defaults to
    /// None and the display number to null, and SubNumbered can later add a sub-number to the
    /// result with a with-expression.
    /// </summary>
    private static PlayerSpec Part(
        int number,
        PartDesignation designation = PartDesignation.None,
        int? displayNumber = null) =>
        new([InstrumentRef.SectionDefault(number)], DisplayNumber: displayNumber,
            Designation: designation);

    /// <summary>
    /// A player sounding one named instrument of the section, referenced by abbreviation.
    /// </summary>
    private static PlayerSpec Plays(System.Guid instrumentId, string abbreviation) =>
        new([InstrumentRef.Abbreviation(abbreviation, instrumentId)]);

    /// <summary>Bare player count, no player specs attached.</summary>
    private static SectionAllocation Players(System.Guid sectionId, int count) => new(sectionId, count);

    /// <summary>
    /// Only keys from 0 to 255 give the two hex digits the Guid needs. A larger key adds a third
    /// digit, and a negative key formats as eight digits, so either string has the wrong length and
    /// the Guid constructor throws during static initialisation.
    /// </summary>
    private static System.Guid SectionId(int key) =>
        new($"4b2a9e60-7c1d-4f3a-9e85-1c6d0b7a2f{key:x2}");

    /// <summary>
    /// This overload passes default(SectionRole), the enum's zero value, and all sections except
    /// Score and Soloist are built through it.
    /// </summary>
    private static SectionDefinition Section(
        System.Guid id,
        System.Guid familyId,
        System.Guid[] instrumentIds,
        params SectionText[] texts) =>
        Section(id, familyId, instrumentIds, default, texts);

    /// <summary>
    /// The print-default id is the section id's "D" string with its last four characters replaced
    /// by "30" plus the last two. For CornetSectionId, the ending 7a2f10 becomes 7a3010. The length
    /// stays at 36, so the result is still a valid Guid, and it differs from the section id only in
    /// the "2f" byte. Because of that, it can never equal a section, preset or ensemble id, all of
    /// which keep "2f" there.
    /// </summary>
    private static SectionDefinition Section(
        System.Guid id,
        System.Guid familyId,
        System.Guid[] instrumentIds,
        SectionRole role,
        params SectionText[] texts) =>
        new(id, new System.Guid(id.ToString()[..^4] + "30" + id.ToString()[^2..]), familyId, role,
            instrumentIds, texts);

    /// <summary>Builds one culture's section text.</summary>
    private static SectionText Text(string culture, string name, string plural, string abbreviation) =>
        new(culture, name, plural, abbreviation);

    /// <summary>Per-culture preset names from (culture, name) pairs.</summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, string> PresetNames(
        params (string culture, string name)[] names) => names.ToDictionary(n => n.culture, n => n.name);

    /// <summary>One section preset.</summary>
    /// <param name="Id">The preset's Id.</param>
    /// <param name="Names">Per-culture name.</param>
    /// <param name="Icon">Presentation icon string.</param>
    /// <param name="Structure">The instrumentation - the player blocks this preset carries.</param>
    public sealed record Preset(
        System.Guid Id,
        System.Collections.Generic.IReadOnlyDictionary<string, string> Names,
        string Icon,
        Instrumentation Structure);

    /// <summary>
    /// One section's built-in text in one culture: name, plural and display abbreviation.
    /// </summary>
    public sealed record SectionText(string Culture, string Name, string Plural, string Abbreviation);

    /// <summary>One built-in section: id, print-default id, family, role, instrument ids and the
    /// culture text.</summary>
    public sealed record SectionDefinition(
        System.Guid Id,
        System.Guid PrintDefaultId,
        System.Guid FamilyId,
        SectionRole Role,
        System.Guid[] InstrumentIds,
        SectionText[] Texts)
    {
        /// <summary>The section's English name.</summary>
        public string Name => Texts.Single(t => t.Culture == "en").Name;
    }
}
