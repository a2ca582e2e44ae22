/*
 * Defines the fixed catalogue of built-in paper sizes the migration reconciles against. Each entry
 * pairs a stable key and fixed Id with a display name, paper kind, size in millimetres and default
 * capability flags.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Settings;

/// <summary>
/// The Ids here become the primary keys of canonical paper rows, so every reference repointed by
/// the migration depends on them staying the same.
/// </summary>
public static class BuiltInPapers
{
    /// <summary>
    /// Arguments are key, Id, name, kind, width and height in millimetres, then capability flags
    /// that default to false, so A5 starts with none enabled.
    /// </summary>
    public static readonly PaperDefinition A5 = new("paper.a5", new Guid("26E75E4A-22C2-4C96-A8B0-1EAB437899C0"), "A5", PaperKind.A5, 148, 210);
    public static readonly PaperDefinition A4 = new("paper.a4", new Guid("C8C0E08E-B2E8-40DD-8E3F-5B3E185AAFD4"), "A4", PaperKind.A4, 210, 297, Single: true, DoubleLong: true);
    public static readonly PaperDefinition A3 = new("paper.a3", new Guid("CF2C289A-9D94-4DFA-87E3-B57F30EF4D1F"), "A3", PaperKind.A3, 297, 420, Single: true, DoubleLong: true, TwoUp: true, Booklet: true);
    public static readonly PaperDefinition B5 = new("paper.b5", new Guid("9E5EDC0E-0D48-47DC-8CD5-BF1A50D96EE5"), "B5", PaperKind.B5, 176, 250);
    public static readonly PaperDefinition B4 = new("paper.b4", new Guid("F228CCEA-AD7B-4D16-980F-E11FA6372853"), "B4", PaperKind.B4, 250, 353);
    /// <summary>
    /// Entries with PaperKind.Custom can only be matched to legacy rows by name and size, so their
    /// Name strings take part in matching.
    /// </summary>
    public static readonly PaperDefinition Sra4 = new("paper.sra4", new Guid("EDBA4919-2423-426C-81B5-F4BB8A2D7EA3"), "SRA4", PaperKind.Custom, 225, 320);
    public static readonly PaperDefinition Sra3 = new("paper.sra3", new Guid("0AE2E7D7-C58E-4A45-A878-4B0BDF2AEE8D"), "SRA3", PaperKind.Custom, 320, 450);
    /// <summary>
    /// Inch sizes are stored in millimetres at 25.4 per inch: 8.5 x 25.4 = 215.9 and 11 x 25.4 =
    /// 279.4.
    /// </summary>
    public static readonly PaperDefinition Letter = new("paper.letter", new Guid("A2D1B237-2AF6-4B59-9224-D8C5BEB2FB35"), "8.5\" x 11\"", PaperKind.Custom, 215.9, 279.4);
    public static readonly PaperDefinition NineByTwelve = new("paper.9x12", new Guid("E4D5C6B3-BD48-49CC-916D-801EAA9A4336"), "9\" x 12\"", PaperKind.Custom, 228.6, 304.8);
    public static readonly PaperDefinition NinePointFiveByTwelvePointFive = new("paper.9_5x12_5", new Guid("FA692B35-2291-4688-B3A2-9629DFD32134"), "9.5\" x 12.5\"", PaperKind.Custom, 241.3, 317.5);
    public static readonly PaperDefinition TenByThirteen = new("paper.10x13", new Guid("1C6DCEEE-D511-4B61-816A-6E0A4FBAE827"), "10\" x 13\"", PaperKind.Custom, 254, 330.2);
    public static readonly PaperDefinition TenByFourteen = new("paper.10x14", new Guid("0F2AE5DB-BD0E-44A0-9C55-FCDBF0AF112D"), "10\" x 14\"", PaperKind.Standard10x14, 254, 355.6);
    public static readonly PaperDefinition ElevenBySeventeen = new("paper.11x17", new Guid("1A7232FD-9D1A-4640-A770-B10940C58A76"), "11\" x 17\"", PaperKind.Standard11x17, 279.4, 431.8);
    public static readonly PaperDefinition TwelveByEighteen = new("paper.12x18", new Guid("B31A4B94-692F-46F8-8D9F-E0D46ED0CBCE"), "12\" x 18\"", PaperKind.Custom, 304.8, 457.2);
    public static readonly PaperDefinition TwelvePointFiveByNineteen = new("paper.12_5x19", new Guid("FF4D1CE4-9084-4E1A-810A-0204D6DCC9F7"), "12.5\" x 19\"", PaperKind.Custom, 317.5, 482.6);
    public static readonly PaperDefinition B4Jis = new("paper.b4_jis", new Guid("7019F4FD-9A58-419B-9E66-9948D54A2987"), "B4 (JIS)", PaperKind.Custom, 257, 364);

    /// <summary>
    /// The migration walks the definitions in this order, so an earlier entry claims a matching
    /// legacy row first.
    /// </summary>
    public static IReadOnlyList<PaperDefinition> All { get; } =
    [
        A5, A4, A3, B5, B4, Sra4, Sra3, Letter, NineByTwelve, NinePointFiveByTwelvePointFive,
        TenByThirteen, TenByFourteen, ElevenBySeventeen, TwelveByEighteen,
        TwelvePointFiveByNineteen, B4Jis
    ];
}

/// <summary>
/// Positional record, so two definitions with the same values compare equal.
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
