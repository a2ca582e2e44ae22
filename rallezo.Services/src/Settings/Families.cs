/*
 * Pairs each of ten instrument family names with a fixed GUID, matched by member stem; for
 * example, BrassFamilyName pairs with BrassFamilyId. Several names here, such as Percussion, Harp
 * and Score, recur in Sections with different ids, so a family and a section of the same name are
 * distinct rows.
 */
using System;

namespace rallezo.Services.Settings;

/// <summary>
/// Family names and their database IDs.
/// </summary>
public static class Families
{
    public const string WoodwindFamilyName = "Woodwind";
    public const string BrassFamilyName = "Brass";
    public const string PercussionFamilyName = "Percussion";
    public const string GuitarFamilyName = "Guitar";
    public const string HarpFamilyName = "Harp";
    public const string KeyboardFamilyName = "Keyboard";
    public const string StringsFamilyName = "Strings";
    public const string ScoreFamilyName = "Score";
    public const string SoloistFamilyName = "Soloist";
    public const string ExtraFamilyName = "Extra";

    /// <summary>
    /// The ids are static fields without readonly, set before first use. Unlike the const names,
    /// they are not fixed at compile time.
    /// </summary>
    public static Guid WoodwindFamilyId = new("918e4790-c63c-4133-a840-d8041917dd6c");
    public static Guid BrassFamilyId = new("330d770d-31a1-47fb-91e6-2ad8158ec2a8");
    public static Guid PercussionFamilyId = new("3e0ddf3d-c687-4bbe-9679-f32297f0bb14");
    public static Guid GuitarFamilyId = new("040f969e-35fc-4805-805f-56b434990fb0");
    public static Guid HarpFamilyId = new("db2dd881-4446-4b48-8aa4-001881b9c41b");
    public static Guid KeyboardFamilyId = new("3f041b23-34d3-42ac-93ba-0b9adb5561e7");
    public static Guid StringsFamilyId = new("811fe2f7-8632-48ae-b0d3-0ef4df4ae1f6");
    public static Guid ScoreFamilyId = new("bfbe2d70-14e6-4b7d-9cb5-e319907689e9");
    public static Guid SoloistFamilyId = new("98917a8d-b18c-472d-8ead-4f8b5d60916f");
    public static Guid ExtraFamilyId = new("6f1c2d3e-4b5a-4c6d-8e7f-9a0b1c2d3e00");
}
