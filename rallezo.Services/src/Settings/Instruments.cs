/*
 * Defines instrument families and sections, each entry a name string paired with a fixed Guid.
 * Names are compile-time constants, copied into callers when they are compiled, while the ids are
 * static fields set by Guid.Parse when each class is first accessed. Families and Sections
 * initialize separately, so a bad literal in one does not block the other. Several name strings
 * appear in both classes with different ids.
 */
namespace rallezo.Services.Settings
{
    public static class Families
    {
        /// <summary>
        /// Nine names here and nine ids below, listed in the same order, so the n-th name goes with
        /// the n-th id, Woodwind first and Soloist last.
        /// </summary>
        public const string WoodwindFamilyName = "Woodwind";
        public const string BrassFamilyName = "Brass";
        public const string PercussionFamilyName = "Percussion";
        public const string GuitarFamilyName = "Guitar";
        public const string HarpFamilyName = "Harp";
        public const string KeyboardFamilyName = "Keyboard";
        public const string StringsFamilyName = "Strings";
        public const string ScoreFamilyName = "Score";
        public const string SoloistFamilyName = "Soloist";
        /// <summary>
        /// Unlike the ids in the other settings classes, these fields are not readonly, so a read
        /// returns whatever value the field currently holds rather than one fixed at class
        /// initialization.
        /// </summary>
        public static Guid WoodwindFamilyId = Guid.Parse("918e4790-c63c-4133-a840-d8041917dd6c");
        public static Guid BrassFamilyId = Guid.Parse("330d770d-31a1-47fb-91e6-2ad8158ec2a8");
        public static Guid PercussionFamilyId = Guid.Parse("3e0ddf3d-c687-4bbe-9679-f32297f0bb14");
        public static Guid GuitarFamilyId = Guid.Parse("040f969e-35fc-4805-805f-56b434990fb0");
        public static Guid HarpFamilyId = Guid.Parse("db2dd881-4446-4b48-8aa4-001881b9c41b");
        public static Guid KeyboardFamilyId = Guid.Parse("3f041b23-34d3-42ac-93ba-0b9adb5561e7");
        public static Guid StringsFamilyId = Guid.Parse("811fe2f7-8632-48ae-b0d3-0ef4df4ae1f6");
        public static Guid ScoreFamilyId = Guid.Parse("bfbe2d70-14e6-4b7d-9cb5-e319907689e9");
        public static Guid SoloistFamilyId = Guid.Parse("98917a8d-b18c-472d-8ead-4f8b5d60916f");
    }

    /// <summary>
    /// Twenty name and id pairs in matching order. Six names, Percussion, Guitar, Harp, Keyboard,
    /// Score and Soloist, equal a family name string exactly, yet every one of their ids differs
    /// from the family id, so a name alone does not tell whether a family or a section is meant.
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
        public const string TimpaniSectionName = "Timpani";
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
        /// Same non-readonly static fields as in Families; Guid.Parse runs in the type initializer,
        /// so a malformed literal here throws when Sections is first accessed.
        /// </summary>
        public static Guid FluteSectionId = Guid.Parse("33bc2982-02af-475d-a655-dedc40d1a6c3");
        public static Guid OboeSectionId = Guid.Parse("10113bb7-b9a6-4048-9ce5-9d3b6b3cdbbd");
        public static Guid ClarinetSectionId = Guid.Parse("c09c57de-b568-4963-bbe5-ed3cfd85e64d");
        public static Guid SaxophoneSectionId = Guid.Parse("8804c58a-92a6-461f-9dc7-cfeef001a8f0");
        public static Guid BassoonSectionId = Guid.Parse("4ee3f3c2-97de-4269-b00a-b84b6179e8b6");
        public static Guid HornSectionId = Guid.Parse("5fa39512-4a39-41f8-9fa9-830c94501696");
        public static Guid TrumpetSectionId = Guid.Parse("afde86e1-c2a8-461e-882a-5845b41f41e2");
        public static Guid TromboneSectionId = Guid.Parse("effa055a-b77a-4d64-90df-f68037bdece6");
        public static Guid TubaSectionId = Guid.Parse("c4332191-59e0-4866-a704-8ad63855e78d");
        public static Guid TimpaniSectionId = Guid.Parse("d673a20a-1721-4baf-b6e3-06a0a0c201cf");
        public static Guid PercussionSectionId = Guid.Parse("417344cc-752c-40d8-ba4b-9ff8cc3c157f");
        public static Guid GuitarSectionId = Guid.Parse("cf36d4fa-2a39-4019-a372-b91b341765d2");
        public static Guid HarpSectionId = Guid.Parse("3ce70aa2-db47-49c1-af48-420da89a69a9");
        public static Guid KeyboardSectionId = Guid.Parse("6dd9d533-2ed7-4d9e-ab8a-e7fa52b5c836");
        public static Guid ScoreSectionId = Guid.Parse("f421b028-878b-451d-ac82-b5aef42cd20f");
        public static Guid SoloistSectionId = Guid.Parse("24f89ece-4cb6-4abf-a104-26c809e1caa9");
        /// <summary>
        /// A single Violin section id, distinct in value from both the Violin1 and Violin2 ids in
        /// InstrumentationSettings.
        /// </summary>
        public static Guid ViolinSectionId = Guid.Parse("44d62b74-5452-4c7f-baf1-a65d00b742db");
        public static Guid ViolaSectionId = Guid.Parse("4d58f1e9-62a4-4927-a947-012f28acbdc2");
        public static Guid CelloSectionId = Guid.Parse("54766b04-18c3-44d7-8028-b05e5c41a861");
        public static Guid BassSectionId = Guid.Parse("80363dcd-f97c-4165-b09a-a0a7793935ce");
    }
}
