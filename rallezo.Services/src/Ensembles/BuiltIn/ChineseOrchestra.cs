/*
 * The built-in Chinese orchestra (中国民族乐队) as static data: its ids, names in its two cultures,
 * the plucked-strings family it brings, nineteen instrument sections plus Score and Soloist, the
 * instruments its parsing scheme names, and its presets. Section ids come from small integer keys
 * formatted into one Guid prefix that the ensemble and its preset ids share, and each section's
 * print-default id is derived from its section id as in the other built-in ensembles. Static
 * fields initialise in textual order, so the ids stay above the definitions and presets that read
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles.BuiltIn;

public static class ChineseOrchestra
{
    /// <summary>The built-in Chinese orchestra's Id; its presets take the keys 01 and 02.</summary>
    public static readonly Guid EnsembleId = new("7e3b5c10-2a4d-4c8e-9f61-3b8d5a2c1f00");

    public static readonly Guid NamingGroupId = new("7e3b5c10-2a4d-4c8e-9f61-3b8d5a2c1e00");

    /// <summary>The family of the plucked strings, which the orchestra adds to the library.</summary>
    public static readonly Guid PluckedStringsFamilyId = new("7e3b5c12-2a4d-4c8e-9f61-3b8d5a2c1d00");

    public static readonly Guid DiziSectionId = SectionId(16);
    public static readonly Guid ShengSectionId = SectionId(17);
    public static readonly Guid SuonaSectionId = SectionId(18);
    public static readonly Guid GuanziSectionId = SectionId(19);
    public static readonly Guid YangqinSectionId = SectionId(20);
    public static readonly Guid LiuqinSectionId = SectionId(21);
    public static readonly Guid PipaSectionId = SectionId(22);
    public static readonly Guid ZhongruanSectionId = SectionId(23);
    public static readonly Guid DaruanSectionId = SectionId(24);
    public static readonly Guid SanxianSectionId = SectionId(25);
    public static readonly Guid GuzhengSectionId = SectionId(26);
    public static readonly Guid HarpSectionId = SectionId(27);
    public static readonly Guid PercussionSectionId = SectionId(28);
    public static readonly Guid TimpaniSectionId = SectionId(29);
    public static readonly Guid GaohuSectionId = SectionId(30);
    public static readonly Guid ErhuSectionId = SectionId(31);
    public static readonly Guid ZhonghuSectionId = SectionId(32);
    public static readonly Guid VioloncelloSectionId = SectionId(33);
    public static readonly Guid DoubleBassSectionId = SectionId(34);
    public static readonly Guid ScoreSectionId = SectionId(35);
    public static readonly Guid SoloistSectionId = SectionId(36);
    public static readonly Guid ExtraSectionId = SectionId(37);

    /// <summary>The orchestra's Percussion section, whose instruments 打击乐 takes.</summary>
    public static readonly Guid PercussionFromOrchestra = Sections.PercussionSectionId;

    public static readonly Guid BangdiInstrumentId = InstrumentId(1);
    public static readonly Guid QudiInstrumentId = InstrumentId(2);
    public static readonly Guid XindiInstrumentId = InstrumentId(3);
    public static readonly Guid DadiInstrumentId = InstrumentId(4);
    public static readonly Guid GaoyinShengInstrumentId = InstrumentId(5);
    public static readonly Guid ZhongyinShengInstrumentId = InstrumentId(6);
    public static readonly Guid CizhongyinShengInstrumentId = InstrumentId(7);
    public static readonly Guid DiyinShengInstrumentId = InstrumentId(8);
    public static readonly Guid GaoyinSuonaInstrumentId = InstrumentId(9);
    public static readonly Guid ZhongyinSuonaInstrumentId = InstrumentId(10);
    public static readonly Guid CizhongyinSuonaInstrumentId = InstrumentId(11);
    public static readonly Guid DiyinSuonaInstrumentId = InstrumentId(12);
    public static readonly Guid GaoyinGuanInstrumentId = InstrumentId(13);
    public static readonly Guid ZhongyinGuanInstrumentId = InstrumentId(14);
    public static readonly Guid DiyinGuanInstrumentId = InstrumentId(15);
    public static readonly Guid BeidiyinGuanInstrumentId = InstrumentId(16);
    private static readonly Guid Yangqin = InstrumentId(17);
    private static readonly Guid Liuqin = InstrumentId(18);
    private static readonly Guid Pipa = InstrumentId(19);
    private static readonly Guid Zhongruan = InstrumentId(20);
    private static readonly Guid Daruan = InstrumentId(21);
    private static readonly Guid Sanxian = InstrumentId(22);
    private static readonly Guid Guzheng = InstrumentId(23);
    private static readonly Guid Gaohu = InstrumentId(24);
    private static readonly Guid Erhu = InstrumentId(25);
    private static readonly Guid Zhonghu = InstrumentId(26);

    // Orchestra instruments the orchestra's sections share.
    private static readonly Guid Harp = new("8450d354-17fe-4ba9-bf7e-5db5bca07b29");
    private static readonly Guid Timpani = new("2de787bb-0412-45b0-98dd-345ab49aadfd");
    private static readonly Guid Violoncello = new("b41ba412-8de0-4751-9cc0-1daf8061d563");
    private static readonly Guid DoubleBass = new("e752ab66-81a6-4c50-9ac0-e5519bec9d43");

    /// <summary>
    /// The instruments only this orchestra plays; the shipped instrument list seeds them with their
    /// memberships, so the seed does not add those itself.
    /// </summary>
    public static readonly IReadOnlySet<Guid> InstrumentIds = new HashSet<Guid>(
        Enumerable.Range(1, 26).Select(InstrumentId));

    /// <summary>The cultures this ensemble's names and section texts carry.</summary>
    public static readonly string[] Cultures = ["en", "zh"];

    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        ["en"] = "Chinese Orchestra",
        ["zh"] = "中国民族乐队",
    };

    /// <summary>The plucked-strings family's name and plural per culture.</summary>
    public static readonly IReadOnlyList<(string Culture, string Name, string Plural)> PluckedStringsFamilyTexts =
    [
        ("en", "Plucked Strings", "Plucked Strings"),
        ("zh", "弹拨乐", "弹拨乐"),
    ];

    /// <summary>
    /// In orchestra order: winds, plucked strings, percussion, bowed strings, then Score and
    /// Soloist.
    /// </summary>
    public static readonly BrassBand.SectionDefinition[] SectionDefinitions =
    [
        Section(DiziSectionId, Families.WoodwindFamilyId, [BangdiInstrumentId, QudiInstrumentId, XindiInstrumentId, DadiInstrumentId],
            Text("en", "Dizi", "Dizi", "Di"), Text("zh", "笛子", "笛子", "笛")),
        Section(ShengSectionId, Families.WoodwindFamilyId, [GaoyinShengInstrumentId, ZhongyinShengInstrumentId, CizhongyinShengInstrumentId, DiyinShengInstrumentId],
            Text("en", "Sheng", "Sheng", "Sh"), Text("zh", "笙", "笙", "笙")),
        Section(SuonaSectionId, Families.WoodwindFamilyId, [GaoyinSuonaInstrumentId, ZhongyinSuonaInstrumentId, CizhongyinSuonaInstrumentId, DiyinSuonaInstrumentId],
            Text("en", "Suona", "Suona", "Sn"), Text("zh", "唢呐", "唢呐", "唢")),
        Section(GuanziSectionId, Families.WoodwindFamilyId, [GaoyinGuanInstrumentId, ZhongyinGuanInstrumentId, DiyinGuanInstrumentId, BeidiyinGuanInstrumentId],
            Text("en", "Guanzi", "Guanzi", "Gz"), Text("zh", "管子", "管子", "管")),
        Section(YangqinSectionId, PluckedStringsFamilyId, [Yangqin],
            Text("en", "Yangqin", "Yangqin", "Yq"), Text("zh", "扬琴", "扬琴", "扬")),
        Section(LiuqinSectionId, PluckedStringsFamilyId, [Liuqin],
            Text("en", "Liuqin", "Liuqin", "Lq"), Text("zh", "柳琴", "柳琴", "柳")),
        Section(PipaSectionId, PluckedStringsFamilyId, [Pipa],
            Text("en", "Pipa", "Pipa", "Pp"), Text("zh", "琵琶", "琵琶", "琵")),
        Section(ZhongruanSectionId, PluckedStringsFamilyId, [Zhongruan],
            Text("en", "Zhongruan", "Zhongruan", "Zr"), Text("zh", "中阮", "中阮", "中阮")),
        Section(DaruanSectionId, PluckedStringsFamilyId, [Daruan],
            Text("en", "Daruan", "Daruan", "Dr"), Text("zh", "大阮", "大阮", "大阮")),
        Section(SanxianSectionId, PluckedStringsFamilyId, [Sanxian],
            Text("en", "Sanxian", "Sanxian", "Sx"), Text("zh", "三弦", "三弦", "三弦")),
        Section(GuzhengSectionId, PluckedStringsFamilyId, [Guzheng],
            Text("en", "Guzheng", "Guzheng", "Gzh"), Text("zh", "古筝", "古筝", "筝")),
        Section(HarpSectionId, PluckedStringsFamilyId, [Harp],
            Text("en", "Harp", "Harps", "Hp"), Text("zh", "竖琴", "竖琴", "竖琴")),
        Section(PercussionSectionId, Families.PercussionFamilyId, [],
            Text("en", "Percussion", "Percussion", "Perc"), Text("zh", "打击乐", "打击乐", "打")),
        Section(TimpaniSectionId, Families.PercussionFamilyId, [Timpani],
            Text("en", "Timpani", "Timpani", "Timp"), Text("zh", "定音鼓", "定音鼓", "定音鼓")),
        Section(GaohuSectionId, Families.StringsFamilyId, [Gaohu],
            Text("en", "Gaohu", "Gaohu", "Gh"), Text("zh", "高胡", "高胡", "高胡")),
        Section(ErhuSectionId, Families.StringsFamilyId, [Erhu],
            Text("en", "Erhu", "Erhu", "Eh"), Text("zh", "二胡", "二胡", "二胡")),
        Section(ZhonghuSectionId, Families.StringsFamilyId, [Zhonghu],
            Text("en", "Zhonghu", "Zhonghu", "Zh"), Text("zh", "中胡", "中胡", "中胡")),
        Section(VioloncelloSectionId, Families.StringsFamilyId, [Violoncello],
            Text("en", "Violoncello", "Violoncellos", "Vc"), Text("zh", "大提琴", "大提琴", "大提")),
        Section(DoubleBassSectionId, Families.StringsFamilyId, [DoubleBass],
            Text("en", "Double Bass", "Double Basses", "Db"), Text("zh", "低音提琴", "低音提琴", "低提")),
        Section(ScoreSectionId, Families.ScoreFamilyId, [], SectionRole.Score,
            Text("en", "Score", "Scores", "Score"), Text("zh", "总谱", "总谱", "总谱")),
        Section(SoloistSectionId, Families.SoloistFamilyId, [], SectionRole.Soloist,
            Text("en", "Soloist", "Soloists", "Solo"), Text("zh", "独奏", "独奏", "独奏")),
    ];

    /// <summary>
    /// The full orchestra: the winds by the instrument each player plays, the other sections by
    /// count.
    /// </summary>
    public static readonly BrassBand.Preset FullOrchestra = new(
        new Guid("7e3b5c10-2a4d-4c8e-9f61-3b8d5a2c1f01"),
        new Dictionary<string, string> { ["en"] = "Full Chinese orchestra", ["zh"] = "民族管弦乐队" },
        "F127",
        new Instrumentation(EnsembleId,
        [
            WithPlayers(DiziSectionId, Plays(BangdiInstrumentId, "Bd"), Plays(QudiInstrumentId, "Qd"), Plays(QudiInstrumentId, "Qd"), Plays(XindiInstrumentId, "Xd")),
            WithPlayers(ShengSectionId, Plays(GaoyinShengInstrumentId, "GSh"), Plays(GaoyinShengInstrumentId, "GSh"), Plays(ZhongyinShengInstrumentId, "ZSh"), Plays(DiyinShengInstrumentId, "DSh")),
            WithPlayers(SuonaSectionId, Plays(GaoyinSuonaInstrumentId, "GSn"), Plays(ZhongyinSuonaInstrumentId, "ZSn"), Plays(CizhongyinSuonaInstrumentId, "CSn"), Plays(DiyinSuonaInstrumentId, "DSn")),
            WithPlayers(GuanziSectionId, Plays(ZhongyinGuanInstrumentId, "ZGz"), Plays(DiyinGuanInstrumentId, "DGz")),
            new(YangqinSectionId, 2), new(LiuqinSectionId, 2), new(PipaSectionId, 4), new(ZhongruanSectionId, 4),
            new(DaruanSectionId, 2), new(SanxianSectionId, 1), new(GuzhengSectionId, 1), new(HarpSectionId, 1),
            new(PercussionSectionId, 5), new(TimpaniSectionId, 1),
            new(GaohuSectionId, 8), new(ErhuSectionId, 14), new(ZhonghuSectionId, 8),
            new(VioloncelloSectionId, 8), new(DoubleBassSectionId, 6),
        ]));

    /// <summary>The presets offered besides the full orchestra.</summary>
    public static readonly IReadOnlyList<BrassBand.Preset> OtherPresets =
    [
        new(new Guid("7e3b5c10-2a4d-4c8e-9f61-3b8d5a2c1f02"),
            new Dictionary<string, string> { ["en"] = "Plucked strings", ["zh"] = "弹拨乐" },
            "F15B",
            new Instrumentation(EnsembleId, FullOrchestra.Structure.Sections
                .Where(s => SectionDefinitions.Any(d => d.Id == s.SectionId && d.FamilyId == PluckedStringsFamilyId))
                .ToArray())),
    ];

    /// <summary>
    /// Whether a section is one this orchestra's seed adds, so instruments shipped for it wait
    /// until the seed has run.
    /// </summary>
    public static bool IsDeferredSection(Guid sectionId) =>
        sectionId == ExtraSectionId || SectionDefinitions.Any(d => d.Id == sectionId);

    private static SectionAllocation WithPlayers(Guid sectionId, params PlayerSpec[] players) =>
        new(sectionId, players.Length, players);

    private static PlayerSpec Plays(Guid instrumentId, string abbreviation) =>
        new([InstrumentRef.Abbreviation(abbreviation, instrumentId)]);

    private static Guid SectionId(int key) => new($"7e3b5c10-2a4d-4c8e-9f61-3b8d5a2c1f{key:x2}");

    private static Guid InstrumentId(int key) => new($"7e3b5c11-2a4d-4c8e-9f61-3b8d5a2c1f{key:x2}");

    private static BrassBand.SectionText Text(string culture, string name, string plural, string abbreviation) =>
        new(culture, name, plural, abbreviation);

    private static BrassBand.SectionDefinition Section(
        Guid id, Guid familyId, Guid[] instrumentIds, params BrassBand.SectionText[] texts) =>
        Section(id, familyId, instrumentIds, SectionRole.None, texts);

    /// <summary>
    /// The print-default id is the section id with "30" in place of the "1f" before its key.
    /// </summary>
    private static BrassBand.SectionDefinition Section(
        Guid id, Guid familyId, Guid[] instrumentIds, SectionRole role, params BrassBand.SectionText[] texts) =>
        new(id, new Guid(id.ToString()[..^4] + "30" + id.ToString()[^2..]), familyId, role, instrumentIds, texts);
}
