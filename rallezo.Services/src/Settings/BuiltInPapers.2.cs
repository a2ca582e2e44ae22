/*
 * Defines the fixed catalog of built-in paper sizes. Each entry gives a built-in key, a fixed
 * Guid, a display name, a PaperKind, a size in millimetres and usage flags. The migration service
 * goes through All in order and uses each entry's Id and key to find canonical rows. It uses the
 * kind, or the name when the kind is Unknown, together with the size to find legacy rows.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Settings;

/// <summary>
/// The migration finds existing rows by Id and BuiltInKey, so changing either value for a shipped
/// entry leaves its rows unrecognized. The usage flags default to false.
/// </summary>
public sealed record PaperDefinition(
    string BuiltInKey,
    Guid Id,
    string Name,
    PaperKind PaperKind,
    double WidthMm,
    double HeightMm,
    bool Single = false,
    bool DoubleLong = false,
    bool DoubleShort = false,
    bool TwoUp = false,
    bool Booklet = false);

public static class BuiltInPapers
{
    /// <summary>
    /// A5 has a known PaperKind, so legacy rows match on kind and size, and the name is ignored.
    /// </summary>
    public static readonly PaperDefinition A5 = new(
        "paper.a5",
        Guid.Parse("26E75E4A-22C2-4C96-A8B0-1EAB437899C0"),
        "A5",
        PaperKind.A5,
        148,
        210);

    /// <summary>
    /// A4 turns on Single and DoubleLong; entries that give no flags keep all five false.
    /// </summary>
    public static readonly PaperDefinition A4 = new(
        "paper.a4",
        Guid.Parse("C8C0E08E-B2E8-40DD-8E3F-5B3E185AAFD4"),
        "A4",
        PaperKind.A4,
        210,
        297,
        Single: true,
        DoubleLong: true);

    public static readonly PaperDefinition A3 = new(
        "paper.a3",
        Guid.Parse("CF2C289A-9D94-4DFA-87E3-B57F30EF4D1F"),
        "A3",
        PaperKind.A3,
        297,
        420,
        Single: true,
        DoubleLong: true,
        TwoUp: true,
        Booklet: true);

    public static readonly PaperDefinition B5 = new(
        "paper.b5",
        Guid.Parse("9E5EDC0E-0D48-47DC-8CD5-BF1A50D96EE5"),
        "B5",
        PaperKind.B5,
        176,
        250);

    public static readonly PaperDefinition B4 = new(
        "paper.b4",
        Guid.Parse("F228CCEA-AD7B-4D16-980F-E11FA6372853"),
        "B4",
        PaperKind.B4,
        250,
        353);

    /// <summary>
    /// SRA4 has PaperKind.Unknown, so legacy rows must match its normalized name SRA4 as well as
    /// its 225×320 size.
    /// </summary>
    public static readonly PaperDefinition Sra4 = new(
        "paper.sra4",
        Guid.Parse("EDBA4919-2423-426C-81B5-F4BB8A2D7EA3"),
        "SRA4",
        PaperKind.Unknown,
        225,
        320);

    public static readonly PaperDefinition Sra3 = new(
        "paper.sra3",
        Guid.Parse("0AE2E7D7-C58E-4A45-A878-4B0BDF2AEE8D"),
        "SRA3",
        PaperKind.Unknown,
        320,
        450);

    /// <summary>
    /// Inch sizes are stored in millimetres at 25.4 mm per inch: 8.5×25.4 = 215.9 and 11×25.4 =
    /// 279.4.
    /// </summary>
    public static readonly PaperDefinition Letter = new(
        "paper.letter",
        Guid.Parse("A2D1B237-2AF6-4B59-9224-D8C5BEB2FB35"),
        "8.5\" x 11\"",
        PaperKind.Unknown,
        215.9,
        279.4);

    public static readonly PaperDefinition NineByTwelve = new(
        "paper.9x12",
        Guid.Parse("E4D5C6B3-BD48-49CC-916D-801EAA9A4336"),
        "9\" x 12\"",
        PaperKind.Unknown,
        228.6,
        304.8);

    public static readonly PaperDefinition NinePointFiveByTwelvePointFive = new(
        "paper.9_5x12_5",
        Guid.Parse("FA692B35-2291-4688-B3A2-9629DFD32134"),
        "9.5\" x 12.5\"",
        PaperKind.Unknown,
        241.3,
        317.5);

    public static readonly PaperDefinition TenByThirteen = new(
        "paper.10x13",
        Guid.Parse("1C6DCEEE-D511-4B61-816A-6E0A4FBAE827"),
        "10\" x 13\"",
        PaperKind.Unknown,
        254,
        330.2);

    /// <summary>
    /// This entry uses PaperKind.Legal, so legacy rows match on kind plus the 254×355.6 size, and
    /// the name is ignored.
    /// </summary>
    public static readonly PaperDefinition TenByFourteen = new(
        "paper.10x14",
        Guid.Parse("0F2AE5DB-BD0E-44A0-9C55-FCDBF0AF112D"),
        "10\" x 14\"",
        PaperKind.Legal,
        254,
        355.6);

    public static readonly PaperDefinition ElevenBySeventeen = new(
        "paper.11x17",
        Guid.Parse("1A7232FD-9D1A-4640-A770-B10940C58A76"),
        "11\" x 17\"",
        PaperKind.Tabloid,
        279.4,
        431.8);

    public static readonly PaperDefinition TwelveByEighteen = new(
        "paper.12x18",
        Guid.Parse("B31A4B94-692F-46F8-8D9F-E0D46ED0CBCE"),
        "12\" x 18\"",
        PaperKind.Unknown,
        304.8,
        457.2);

    public static readonly PaperDefinition TwelvePointFiveByNineteen = new(
        "paper.12_5x19",
        Guid.Parse("FF4D1CE4-9084-4E1A-810A-0204D6DCC9F7"),
        "12.5\" x 19\"",
        PaperKind.Unknown,
        317.5,
        482.6);

    /// <summary>
    /// This entry stays apart from B4 (250×353) through its size, and through its name "B4 (JIS)",
    /// which normalizes to B4(JIS).
    /// </summary>
    public static readonly PaperDefinition B4Jis = new(
        "paper.b4_jis",
        Guid.Parse("7019F4FD-9A58-419B-9E66-9948D54A2987"),
        "B4 (JIS)",
        PaperKind.Unknown,
        257,
        364);

    /// <summary>
    /// The migration handles only entries in this list, one at a time in this order; a new
    /// definition also has to be added here.
    /// </summary>
    public static IReadOnlyList<PaperDefinition> All { get; } =
    [
        A5,
        A4,
        A3,
        B5,
        B4,
        Sra4,
        Sra3,
        Letter,
        NineByTwelve,
        NinePointFiveByTwelvePointFive,
        TenByThirteen,
        TenByFourteen,
        ElevenBySeventeen,
        TwelveByEighteen,
        TwelvePointFiveByNineteen,
        B4Jis
    ];
}
