/*
 * Pairs each of twenty orchestral section names with a fixed GUID, matched by member stem; for
 * example, OboeSectionName pairs with OboeSectionId. The sections are finer than the families in
 * Families. Woodwinds split into flute, oboe, clarinet, saxophone and bassoon, and strings split
 * into violin, viola, cello and bass. No member here records which family a section belongs to.
 */
using System;

namespace rallezo.Services.Settings;

/// <summary>
/// Section names and their database IDs.
/// </summary>
public static class Sections
{
    public const string FluteSectionName = "Flute";
    public const string OboeSectionName = "Oboe";
    public const string ClarinetSectionName = "Clarinet";
    public const string SaxophoneSectionName = "Saxophone";
    public const string BassoonSectionName = "Bassoon";
    public const string HornSectionName = "Horn";
    public const string TrumpetSectionName = "Trumpet";
    public const string TromboneSectionName = "Trombone";
    public const string TubaSectionName = "Tuba";
    /// <summary>
    /// Timpani has its own name and id, separate from PercussionSectionName and
    /// PercussionSectionId.
    /// </summary>
    public const string TimpaniSectionName = "Timpani";
    /// <summary>
    /// Percussion, Guitar, Harp, Keyboard, Score and Soloist also appear in Families with the same
    /// text. Equal names do not mean equal ids.
    /// </summary>
    public const string PercussionSectionName = "Percussion";
    public const string GuitarSectionName = "Guitar";
    public const string HarpSectionName = "Harp";
    public const string KeyboardSectionName = "Keyboard";
    public const string ScoreSectionName = "Score";
    public const string SoloistSectionName = "Soloist";
    public const string ViolinSectionName = "Violin";
    public const string ViolaSectionName = "Viola";
    public const string CelloSectionName = "Cello";
    public const string BassSectionName = "Bass";

    /// <summary>
    /// Like the family ids, these are static fields without readonly, set before first use.
    /// </summary>
    public static Guid FluteSectionId = new("33bc2982-02af-475d-a655-dedc40d1a6c3");
    public static Guid OboeSectionId = new("10113bb7-b9a6-4048-9ce5-9d3b6b3cdbbd");
    public static Guid ClarinetSectionId = new("c09c57de-b568-4963-bbe5-ed3cfd85e64d");
    public static Guid SaxophoneSectionId = new("8804c58a-92a6-461f-9dc7-cfeef001a8f0");
    public static Guid BassoonSectionId = new("4ee3f3c2-97de-4269-b00a-b84b6179e8b6");
    public static Guid HornSectionId = new("5fa39512-4a39-41f8-9fa9-830c94501696");
    public static Guid TrumpetSectionId = new("afde86e1-c2a8-461e-882a-5845b41f41e2");
    public static Guid TromboneSectionId = new("effa055a-b77a-4d64-90df-f68037bdece6");
    public static Guid TubaSectionId = new("c4332191-59e0-4866-a704-8ad63855e78d");
    public static Guid TimpaniSectionId = new("d673a20a-1721-4baf-b6e3-06a0a0c201cf");
    public static Guid PercussionSectionId = new("417344cc-752c-40d8-ba4b-9ff8cc3c157f");
    public static Guid GuitarSectionId = new("cf36d4fa-2a39-4019-a372-b91b341765d2");
    public static Guid HarpSectionId = new("3ce70aa2-db47-49c1-af48-420da89a69a9");
    public static Guid KeyboardSectionId = new("6dd9d533-2ed7-4d9e-ab8a-e7fa52b5c836");
    public static Guid ScoreSectionId = new("f421b028-878b-451d-ac82-b5aef42cd20f");
    public static Guid SoloistSectionId = new("24f89ece-4cb6-4abf-a104-26c809e1caa9");

    /// <summary>
    /// There is a single Violin section, while InstrumentationSettings has separate Violin1 and
    /// Violin2 ids. The two sets of ids therefore don't line up one for one.
    /// </summary>
    public static Guid ViolinSectionId = new("44d62b74-5452-4c7f-baf1-a65d00b742db");
    public static Guid ViolaSectionId = new("4d58f1e9-62a4-4927-a947-012f28acbdc2");
    public static Guid CelloSectionId = new("54766b04-18c3-44d7-8028-b05e5c41a861");
    public static Guid BassSectionId = new("80363dcd-f97c-4165-b09a-a0a7793935ce");
}
