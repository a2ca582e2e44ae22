/*
 * Holds the built-in wind band as static data: localized ensemble names, section ids built from
 * the ensemble id by changing its last byte, literal instrument ids, and a catalogue of section
 * definitions with per-culture labels. FullBand.Structure sets the player allocations for each
 * section. The section-group presets are cut out of that line-up by filtering, so any edit to
 * FullBand flows into them. The helpers at the bottom build the allocation, player and text
 * records, and they derive each section's print-default id from its section id. The presets are
 * built lazily, on the first read of SectionPresets.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Settings;
using Families = rallezo.Services.Settings.Families;

namespace rallezo.Services.Ensembles.BuiltIn;

/// <summary>
/// The built-in Wind Band ensemble. Identity is a fixed GUID (never localized).
/// </summary>
public static class WindBand
{
    /// <summary>
    /// Culture codes used as keys in Names, FullBand.Names and every preset's names. Each section
    /// lists one text per code, in this same order.
    /// </summary>
    public static readonly string[] Cultures = ["en", "fi", "fr", "pl", "sv"];

    /// <summary>
    /// Root of the derived ids. Section and preset ids share everything but its final two hex
    /// digits: 2f00 is the ensemble, 2f01 to 2f05 are the presets, and 2f10 upward are the
    /// sections.
    /// </summary>
    public static readonly Guid EnsembleId = new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f00");
    /// <summary>
    /// Same prefix as EnsembleId but with 2e in place of 2f, so it can't match any 2f-prefixed
    /// section or preset id, or any 30-prefixed print-default id.
    /// </summary>
    public static readonly Guid NamingGroupId = new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2e00");

    /// <summary>
    /// Display name of the ensemble per culture code; the keys match Cultures.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        ["en"] = "Wind Band",
        ["fi"] = "Puhallinorkesteri",
        ["fr"] = "Orchestre d'harmonie",
        ["pl"] = "Orkiestra dęta",
        ["sv"] = "Blåsorkester"
    };

    // --- SECTION ids, derived from the ensemble id. ---
    public static readonly Guid FluteSectionId = SectionId(16);
    /// <summary>
    /// SectionId formats its key as two hex digits, so Flute's 16 becomes ...2f10 and this 17
    /// becomes ...2f11. The keys start at 16, so they stay clear of the 2f00 to 2f05 ids of the
    /// ensemble and presets.
    /// </summary>
    public static readonly Guid OboeSectionId = SectionId(17);
    public static readonly Guid BassoonSectionId = SectionId(18);
    public static readonly Guid ClarinetSectionId = SectionId(19);
    public static readonly Guid SaxophoneSectionId = SectionId(20);
    public static readonly Guid TrumpetSectionId = SectionId(21);
    public static readonly Guid HornSectionId = SectionId(22);
    public static readonly Guid TromboneSectionId = SectionId(23);
    public static readonly Guid EuphoniumSectionId = SectionId(24);
    public static readonly Guid TubaSectionId = SectionId(25);
    public static readonly Guid DoubleBassSectionId = SectionId(26);
    public static readonly Guid HarpSectionId = SectionId(27);
    public static readonly Guid KeyboardSectionId = SectionId(28);
    public static readonly Guid TimpaniSectionId = SectionId(29);
    public static readonly Guid PercussionSectionId = SectionId(30);
    /// <summary>
    /// Score and Soloist (keys 31 and 32) get their own roles in SectionDefinitions and have no
    /// entry in FullBand.Structure.
    /// </summary>
    public static readonly Guid ScoreSectionId = SectionId(31);
    public static readonly Guid SoloistSectionId = SectionId(32);
    public static readonly Guid ExtraSectionId = SectionId(33);

    // --- INSTRUMENT ids. Fixed UUIDs. ---
    public static readonly Guid FluteInstrumentId = new("fde18489-d6e9-4ee7-8876-098637bfa4a9");
    /// <summary>
    /// Unlike the section ids, instrument ids are literals with no shared prefix, so none can be
    /// rebuilt from a key. Each one appears in exactly one section's instrument list.
    /// </summary>
    public static readonly Guid PiccoloInstrumentId = new("32d73023-c6b5-409c-876a-d05282a636b9");
    private static readonly Guid AltoFlute = new("b1e2b0f0-4a3e-472f-bca2-b252ae7581ce");
    private static readonly Guid Oboe = new("5c6c3a60-0c6c-4ee7-8df9-d92dfab3db45");
    private static readonly Guid CorAnglais = new("2c1d9c06-06fd-4b83-a17a-9378e410a863");
    private static readonly Guid Bassoon = new("f4e23992-e205-4490-bf19-98c57a6f784b");
    private static readonly Guid Contrabassoon = new("e136cce3-2931-458e-980a-f44c08ea8e2f");
    private static readonly Guid Clarinet = new("977bbb86-5aea-46e9-8975-b066ad17ab6b");
    public static readonly Guid EbClarinetInstrumentId = new("e6afcc6e-0a95-47c2-8c39-d476c38d12a1");
    private static readonly Guid AltoClarinet = new("9ff16dfe-19bc-4d67-9989-9977dc1c7617");
    public static readonly Guid BassClarinetInstrumentId = new("85f97b04-22ab-47a7-a403-319985d90ef9");
    private static readonly Guid ContraAltoClarinet = new("07167056-249e-4ed9-9022-4e110cbaf868");
    private static readonly Guid ContrabassClarinet = new("9af71fc2-3012-46e0-9a31-e7ec7f6bc4db");
    private static readonly Guid SopranoSaxophone = new("7056bdd8-1ad9-4a46-97c0-fb05546286cb");
    public static readonly Guid AltoSaxophoneInstrumentId = new("e93a5085-e1d2-4172-a033-ffa2b7d9a0a7");
    public static readonly Guid TenorSaxophoneInstrumentId = new("3e6361ea-45be-4655-ad77-1d3a9314a21b");
    public static readonly Guid BaritoneSaxophoneInstrumentId = new("0ee60c3f-2682-4bbf-8e92-1fbe49d50060");
    private static readonly Guid BassSaxophone = new("bd8e649a-b8d2-43a6-b34e-38f6915c8751");
    private static readonly Guid Trumpet = new("5880c882-24a7-4372-a2cb-8aaf6b2c45ec");
    private static readonly Guid Cornet = new("b9bbfae7-9678-49f1-ae5c-1474e0666b37");
    private static readonly Guid Flugelhorn = new("78504814-fb57-4ccc-bb8d-687abc8dca31");
    private static readonly Guid Horn = new("680b87ce-2b85-41de-9e8c-40ca8bbba170");
    private static readonly Guid Trombone = new("0b5e5941-cafb-4091-907b-71a7e7edb2f9");
    public static readonly Guid BassTromboneInstrumentId = new("f9b7f129-8f3d-409d-8ba1-12e4e1f14535");
    private static readonly Guid Euphonium = new("7717cd7e-ee9a-4c60-9dad-fb79f032c627");
    private static readonly Guid Baritone = new("c07f0317-9c70-407f-9f89-5f721b848c8c");
    private static readonly Guid Tuba = new("de3ce805-2b34-4bc3-b590-67d105bc4b16");
    private static readonly Guid DoubleBass = new("e752ab66-81a6-4c50-9ac0-e5519bec9d43");
    private static readonly Guid Harp = new("8450d354-17fe-4ba9-bf7e-5db5bca07b29");
    private static readonly Guid Timpani = new("2de787bb-0412-45b0-98dd-345ab49aadfd");

    /// <summary>
    /// One catalogue entry. PrintDefaultId is computed from Id by the role-taking Section helper.
    /// InstrumentIds is empty for Keyboard and Percussion, which set FromOrchestra instead, and
    /// also for Score and Soloist. Texts holds one BrassBand.SectionText per culture.
    /// </summary>
    public sealed record SectionDefinition(
        Guid Id, Guid PrintDefaultId, Guid FamilyId, SectionRole Role,
        Guid[] InstrumentIds, Guid? FromOrchestra, BrassBand.SectionText[] Texts)
    {
        /// <summary>
        /// Single throws InvalidOperationException unless exactly one English text exists, so every
        /// definition must carry one and only one "en" entry.
        /// </summary>
        public string Name => Texts.Single(t => t.Culture == "en").Name;
    }

    /// <summary>
    /// Seventeen definitions. All use the plain Section role except Score and Soloist, which go
    /// through the role-taking overload. Keyboard and Percussion list no instruments and carry ids
    /// from Sections as FromOrchestra.
    /// </summary>
    public static readonly SectionDefinition[] SectionDefinitions =
    [
        Section(FluteSectionId, Families.WoodwindFamilyId, [FluteInstrumentId, PiccoloInstrumentId, AltoFlute], null,
            Text("en", "Flute", "Flutes", "Fl"), Text("fi", "Huilu", "Huilut", "Fl"),
            Text("fr", "Flûte", "Flûtes", "Fl"), Text("pl", "Flet", "Flety", "Fl"),
            Text("sv", "Flöjt", "Flöjter", "Fl")),
        Section(OboeSectionId, Families.WoodwindFamilyId, [Oboe, CorAnglais], null,
            Text("en", "Oboe", "Oboes", "Ob"), Text("fi", "Oboe", "Oboet", "Ob"),
            Text("fr", "Hautbois", "Hautbois", "Hb"), Text("pl", "Obój", "Oboje", "Ob"),
            Text("sv", "Oboe", "Oboer", "Ob")),
        Section(BassoonSectionId, Families.WoodwindFamilyId, [Bassoon, Contrabassoon], null,
            Text("en", "Bassoon", "Bassoons", "Bsn"), Text("fi", "Fagotti", "Fagotit", "Fg"),
            Text("fr", "Basson", "Bassons", "Bsn"), Text("pl", "Fagot", "Fagoty", "Fg"),
            Text("sv", "Fagott", "Fagotter", "Fg")),
        Section(ClarinetSectionId, Families.WoodwindFamilyId,
            [Clarinet, EbClarinetInstrumentId, AltoClarinet, BassClarinetInstrumentId, ContraAltoClarinet, ContrabassClarinet], null,
            Text("en", "Clarinet", "Clarinets", "Cl"), Text("fi", "Klarinetti", "Klarinetit", "Kl"),
            Text("fr", "Clarinette", "Clarinettes", "Cl"), Text("pl", "Klarnet", "Klarnety", "Cl"),
            Text("sv", "Klarinett", "Klarinetter", "Kl")),
        Section(SaxophoneSectionId, Families.WoodwindFamilyId,
            [SopranoSaxophone, AltoSaxophoneInstrumentId, TenorSaxophoneInstrumentId, BaritoneSaxophoneInstrumentId, BassSaxophone], null,
            Text("en", "Saxophone", "Saxophones", "Sax"), Text("fi", "Saksofoni", "Saksofonit", "Saks"),
            Text("fr", "Saxophone", "Saxophones", "Sax"), Text("pl", "Saksofon", "Saksofony", "Sax"),
            Text("sv", "Saxofon", "Saxofoner", "Saks")),
        Section(TrumpetSectionId, Families.BrassFamilyId, [Trumpet, Cornet, Flugelhorn], null,
            Text("en", "Trumpet", "Trumpets", "Tpt"), Text("fi", "Trumpetti", "Trumpetit", "Tr"),
            Text("fr", "Trompette", "Trompettes", "Tp"), Text("pl", "Trąbka", "Trąbki", "Tr"),
            Text("sv", "Trumpet", "Trumpeter", "Tr")),
        Section(HornSectionId, Families.BrassFamilyId, [Horn], null,
            Text("en", "Horn", "Horns", "Hn"), Text("fi", "Käyrätorvi", "Käyrätorvet", "Hn"),
            Text("fr", "Cor", "Cors", "Cor"), Text("pl", "Waltornia", "Waltornie", "Cor"),
            Text("sv", "Valthorn", "Valthorn", "Hn")),
        Section(TromboneSectionId, Families.BrassFamilyId, [Trombone, BassTromboneInstrumentId], null,
            Text("en", "Trombone", "Trombones", "Tbn"), Text("fi", "Pasuuna", "Pasuunat", "Trb"),
            Text("fr", "Trombone", "Trombones", "Tb"), Text("pl", "Puzon", "Puzony", "Tbn"),
            Text("sv", "Trombon", "Tromboner", "Trb")),
        Section(EuphoniumSectionId, Families.BrassFamilyId, [Euphonium, Baritone], null,
            Text("en", "Euphonium", "Euphoniums", "Euph"), Text("fi", "Euphonium", "Euphoniums", "Euph"),
            Text("fr", "Euphonium", "Euphoniums", "Euph"), Text("pl", "Euphonium", "Euphonia", "Euph"),
            Text("sv", "Eufonium", "Eufonier", "Euph")),
        Section(TubaSectionId, Families.BrassFamilyId, [Tuba], null,
            Text("en", "Tuba", "Tubas", "Tub"), Text("fi", "Tuuba", "Tuubat", "Tb"),
            Text("fr", "Tuba", "Tubas", "Tuba"), Text("pl", "Tuba", "Tuby", "Tuba"),
            Text("sv", "Tuba", "Tubor", "Tb")),
        Section(DoubleBassSectionId, Families.StringsFamilyId, [DoubleBass], null,
            Text("en", "Double Bass", "Double Basses", "Db"), Text("fi", "Kontrabasso", "Kontrabassot", "Cb"),
            Text("fr", "Contrebasse", "Contrebasses", "Cb"), Text("pl", "Kontrabas", "Kontrabasy", "Cb"),
            Text("sv", "Kontrabas", "Kontrabasar", "Cb")),
        Section(HarpSectionId, Families.HarpFamilyId, [Harp], null,
            Text("en", "Harp", "Harps", "Hp"), Text("fi", "Harppu", "Harput", "Hp"),
            Text("fr", "Harpe", "Harpes", "Hp"), Text("pl", "Harfa", "Harfy", "Ar"),
            Text("sv", "Harpa", "Harpor", "Hp")),
        Section(KeyboardSectionId, Families.KeyboardFamilyId, [], Sections.KeyboardSectionId,
            Text("en", "Keyboard", "Keyboards", "Key"), Text("fi", "Kosketinsoitin", "Kosketinsoittimet", "Keyb"),
            Text("fr", "Clavier", "Claviers", "Clav"), Text("pl", "Klawiszowy", "Klawiszowe", "Clav"),
            Text("sv", "Klaviaturinstrument", "Klaviaturinstrument", "Keyb")),
        Section(TimpaniSectionId, Families.PercussionFamilyId, [Timpani], null,
            Text("en", "Timpani", "Timpani", "Timp"), Text("fi", "Patarumpu", "Patarummut", "Timp"),
            Text("fr", "Timbale", "Timbales", "Timb"), Text("pl", "Kocioł", "Kotły", "Timp"),
            Text("sv", "Puka", "Pukor", "Timp")),
        Section(PercussionSectionId, Families.PercussionFamilyId, [], Sections.PercussionSectionId,
            Text("en", "Percussion", "Percussion", "Perc"), Text("fi", "Lyömäsoitin", "Lyömäsoittimet", "Perc"),
            Text("fr", "Percussion", "Percussions", "Perc"), Text("pl", "Perkusja", "Perkusja", "Perc"),
            Text("sv", "Slagverk", "Slagverk", "Perc")),
        Section(ScoreSectionId, Families.ScoreFamilyId, [], null, SectionRole.Score,
            Text("en", "Score", "Scores", "Sc"), Text("fi", "Partituuri", "Partituurit", "Part"),
            Text("fr", "Partition", "Partitions", "Part"), Text("pl", "Partytura", "Partytury", "Part"),
            Text("sv", "Partitur", "Partitur", "Part")),
        Section(SoloistSectionId, Families.SoloistFamilyId, [], null, SectionRole.Soloist,
            Text("en", "Soloist", "Soloists", "Solo"), Text("fi", "Solisti", "Solistit", "Sol"),
            Text("fr", "Soliste", "Solistes", "Solo"), Text("pl", "Solo", "Soli", "Solo"),
            Text("sv", "Solist", "Solister", "Sol"))
    ];

    /// <summary>
    /// Section-level preset layouts. Each is a subset of <see cref="FullBand"/> containing
    /// only the sections of one family group, taken from <see cref="FullBand.Structure"/>.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Preset>> LazySectionPresets = new(() =>
    [
        new Preset(
            Id: new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f02"),
            Names: PresetNames(("en", "Woodwinds"), ("fi", "Puupuhaltimet"),
                ("fr", "Bois"), ("pl", "Instrumenty dęte drewniane"), ("sv", "Träblås")),
            Icon: "F13D",
            Structure: FullBandOf(FluteSectionId, OboeSectionId, BassoonSectionId, ClarinetSectionId, SaxophoneSectionId)),

        new Preset(
            Id: new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f03"),
            Names: PresetNames(("en", "Brass"), ("fi", "Vaskipuhaltimet"),
                ("fr", "Cuivres"), ("pl", "Instrumenty dęte blaszane"), ("sv", "Bleckblås")),
            Icon: "F15C",
            Structure: FullBandOf(TrumpetSectionId, HornSectionId, TromboneSectionId, EuphoniumSectionId, TubaSectionId)),

        new Preset(
            Id: new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f04"),
            Names: PresetNames(("en", "Percussion"), ("fi", "Lyömäsoittimet"),
                ("fr", "Percussions"), ("pl", "Perkusja"), ("sv", "Slagverk")),
            Icon: "F15A",
            Structure: FullBandOf(TimpaniSectionId, PercussionSectionId)),

        new Preset(
            Id: new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f05"),
            Names: PresetNames(("en", "Double Bass"), ("fi", "Kontrabasso"),
                ("fr", "Contrebasse"), ("pl", "Kontrabas"), ("sv", "Kontrabas")),
            Icon: "F10F",
            Structure: FullBandOf(DoubleBassSectionId))
    ]);

    /// <summary>
    /// Built once on first read and cached by Lazy. Building calls FullBandOf, which reads
    /// FullBand.Structure, so FullBand's type initializer runs no later than this read. Woodwinds,
    /// for example, keeps flute, oboe, bassoon, clarinet and saxophone with 3, 2, 2, 5 and 4
    /// players.
    /// </summary>
    public static IReadOnlyList<Preset> SectionPresets => LazySectionPresets.Value;

    /// <summary>
    /// The full-band standard preset.
    /// </summary>
    public static class FullBand
    {
        /// <summary>
        /// Icon code for the full line-up, in the same form as the section presets' Icon values.
        /// </summary>
        public const string Icon = "F12C";
        /// <summary>
        /// Preset id ending 2f01. The section presets take 2f02 to 2f05, so these five ids plus
        /// EnsembleId fill 2f00 to 2f05.
        /// </summary>
        public static readonly Guid Id = new("9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f01");

        /// <summary>
        /// Display names of the full line-up per culture; the keys match Cultures.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
        {
            ["en"] = "Full Band",
            ["fi"] = "Täysi kokoonpano",
            ["fr"] = "Formation complète",
            ["pl"] = "Pełny skład",
            ["sv"] = "Full besättning"
        };

        /// <summary>
        /// Each entry is either a bare count (Players) or an explicit player list (WithPlayers,
        /// whose count is the list length). Flute, for example, becomes three players: piccolo
        /// under abbreviation P, then section parts 1 and 2. The line-up totals 33 players across
        /// 13 sections. Harp, Keyboard, Score and Soloist are absent, so no section preset can hold
        /// them. The two alto saxophones share one instrument id and differ only by ASx1 and ASx2.
        /// </summary>
        public static readonly Instrumentation Structure = new(EnsembleId,
        [
            WithPlayers(FluteSectionId, Plays(PiccoloInstrumentId, "P"), Part(1), Part(2)),
            Players(OboeSectionId, 2),
            Players(BassoonSectionId, 2),
            WithPlayers(ClarinetSectionId,
                Plays(EbClarinetInstrumentId, "EbCl"), Part(1), Part(2), Part(3),
                Plays(BassClarinetInstrumentId, "BCl")),
            WithPlayers(SaxophoneSectionId,
                Plays(AltoSaxophoneInstrumentId, "ASx1"), Plays(AltoSaxophoneInstrumentId, "ASx2"),
                Plays(TenorSaxophoneInstrumentId, "TSx"), Plays(BaritoneSaxophoneInstrumentId, "BarSx")),
            Players(TrumpetSectionId, 3),
            Players(HornSectionId, 4),
            WithPlayers(TromboneSectionId, Part(1), Part(2), Plays(BassTromboneInstrumentId, "BTb")),
            Players(EuphoniumSectionId, 1),
            Players(TubaSectionId, 1),
            Players(DoubleBassSectionId, 1),
            Players(TimpaniSectionId, 1),
            Players(PercussionSectionId, 3)
        ]);
    }

    /// <summary>
    /// Id, localized names, icon code and allocation list of one selectable section-group line-up,
    /// as built in LazySectionPresets.
    /// </summary>
    public sealed record Preset(
        Guid Id, IReadOnlyDictionary<string, string> Names, string Icon, Instrumentation Structure);

    /// <summary>
    /// Keeps FullBand's order, not the argument order. An id absent from FullBand.Structure adds
    /// nothing, so passing only HarpSectionId would give an empty section list.
    /// </summary>
    private static Instrumentation FullBandOf(params Guid[] sectionIds) => new(
        EnsembleId, FullBand.Structure.Sections.Where(s => sectionIds.Contains(s.SectionId)).ToArray());

    /// <summary>
    /// ToDictionary throws ArgumentException if a culture code is given twice.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PresetNames(params (string Culture, string Name)[] names)
        => names.ToDictionary(n => n.Culture, n => n.Name);

    /// <summary>
    /// The player count is taken from the list length, so the count and the specs can't disagree;
    /// UnisonParts stays null.
    /// </summary>
    private static SectionAllocation WithPlayers(Guid sectionId, params PlayerSpec[] players)
        => new SectionAllocation(sectionId, players.Length, players, SubNumberRange: null);

    /// <summary>
    /// A player holding a single InstrumentRef from InstrumentRef.SectionDefault(number), with no
    /// explicit instrument id.
    /// </summary>
    private static PlayerSpec Part(int number)
        => new([InstrumentRef.SectionDefault(number)]);

    /// <summary>
    /// A player holding a single InstrumentRef that ties the printed abbreviation to a fixed
    /// instrument id, as in Plays(BassClarinetInstrumentId, "BCl").
    /// </summary>
    private static PlayerSpec Plays(Guid instrumentId, string abbreviation)
        => new([InstrumentRef.Abbreviation(abbreviation, instrumentId)]);

    /// <summary>
    /// Only a count: Players is null, so unlike WithPlayers no per-player instrument is given.
    /// </summary>
    private static SectionAllocation Players(Guid sectionId, int count)
        => new SectionAllocation(sectionId, count, Players: null, SubNumberRange: null);

    /// <summary>
    /// Uses the BrassBand record type, so both ensembles share one section-text shape. The
    /// arguments are culture, singular, plural and abbreviation.
    /// </summary>
    private static BrassBand.SectionText Text(string culture, string name, string plural, string abbreviation)
        => new(culture, name, plural, abbreviation);

    /// <summary>
    /// Appends the key as two lowercase hex digits to the shared prefix: 16 gives ...2f10 and 29
    /// gives ...2f1d. A key above 255 gives three digits, and the Guid constructor throws
    /// FormatException. Keys 0 to 5 would reproduce the ensemble or preset ids.
    /// </summary>
    private static Guid SectionId(int key) => new($"9c5e2a40-3b7d-4e1f-8a62-0d4c7b9e2f{key:x2}");

    /// <summary>
    /// Sections declared without a role are plain <see cref="SectionRole.None"/> sections.
    /// </summary>
    private static SectionDefinition Section(
        Guid id, Guid familyId, Guid[] instrumentIds,
        Guid? fromOrchestra, params BrassBand.SectionText[] texts)
        => Section(id, familyId, instrumentIds, fromOrchestra, SectionRole.None, texts);

    /// <summary>
    /// Both overloads end here, so every definition gets a PrintDefaultId computed from its own id.
    /// </summary>
    private static SectionDefinition Section(
        Guid id, Guid familyId, Guid[] instrumentIds,
        Guid? fromOrchestra, SectionRole role, params BrassBand.SectionText[] texts)
    {
        // Guid.ToString gives the 36-character lowercase form. [..^4] drops the last four hex
        // digits, "30" replaces the first two of them, and [^2..] keeps the final two. Flute's
        // ...2f10 thus yields ...3010 and Soloist's ...2f20 yields ...3020, both distinct from
        // every 2f-prefixed id.
        var sectionId = Guid.Parse(id.ToString()[..^4] + "30" + id.ToString()[^2..]);
        return new SectionDefinition(id, sectionId, familyId, role, instrumentIds, fromOrchestra, texts);
    }
}
