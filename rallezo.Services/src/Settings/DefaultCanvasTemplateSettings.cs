/*
 * Gives each built-in canvas template a fixed GUID so seeding writes the same keys every time.
 * Most names pair with a canvas object in DefaultCanvasObjectSettings. The front cover and tacet
 * sheet get one template id each here, against several object ids there.
 */
using System;

namespace rallezo.Services.Settings;

/// <summary>
/// Seeded canvas-template identifiers for the built-in canvas templates.
/// </summary>
public static class DefaultCanvasTemplateSettings
{
    /// <summary>
    /// The name matches DefaultCanvasObjectSettings.TextCanvasObjectId but the value differs;
    /// template and object ids are separate sets.
    /// </summary>
    public static readonly Guid TextCanvasTemplateId = new("78f33448-adf8-4e17-bea2-f6b7d9dcba5d");
    public static readonly Guid PartNumbersCanvasTemplateId = new("8db4e3e1-5b17-4e62-81dd-d887411f79af");
    public static readonly Guid PartInstrumentsCanvasTemplateId = new("dbc7fd24-2e1f-40bb-9449-8dfb7027b2cc");
    public static readonly Guid DeskNumbersCanvasTemplateId = new("5941fd0b-8784-43f7-aef7-dec9b400084b");
    public static readonly Guid WorkDetailsCanvasTemplateId = new("21b80d66-00f1-4440-ae20-57566c249fdd");
    public static readonly Guid BlankPageForTurnCanvasTemplateId = new("a2670d8e-edf7-4d21-8763-6cd51f6f2c16");
    /// <summary>
    /// This is a single template for the front cover, whereas DefaultCanvasObjectSettings lists
    /// composer, title, edition and part-instrument ids for it.
    /// </summary>
    public static readonly Guid FrontCoverCanvasTemplateId = new("81d6fd4c-6b19-4a2c-b77e-3f063d25e249");

    public static readonly Guid ImageCanvasTemplateId = new("18b11299-6a8a-4445-9c55-6799c4920849");
    public static readonly Guid RectangleCanvasTemplateId = new("7da58580-b650-4682-8f41-89843beff05b");
    public static readonly Guid OvalCanvasTemplateId = new("6a777cb7-be22-4bdf-b6d2-ce7070e6bc77");
    public static readonly Guid CircleCanvasTemplateId = new("bd82e931-cbfd-4d49-8239-7699f96a9fa2");
    public static readonly Guid LineCanvasTemplateId = new("8c08befd-812a-4c13-a30e-9eaab46f4f7b");
    public static readonly Guid ArrowCanvasTemplateId = new("2ce276ab-c56c-4f54-b58c-c297359b3e57");
    public static readonly Guid FreeformCanvasTemplateId = new("98c4287c-dd62-4987-a925-a1128a4f4d8e");
    public static readonly Guid CutCanvasTemplateId = new("7eb39eef-961d-4b28-a5ff-48a7ab52c341");
    public static readonly Guid ExcerptCanvasTemplateId = new("34f8f5cf-dcb1-41b8-8d39-7b10d913b46b");
    public static readonly Guid FreeformLineCanvasTemplateId = new("22c8e94d-c98f-4c34-8de2-c9b818dd4399");
    public static readonly Guid FreeformArrowCanvasTemplateId = new("c62157d8-aaf3-4cae-95e7-06a3db7d54a1");
    /// <summary>
    /// It sits after the drawing tools rather than beside FrontCoverCanvasTemplateId. No field here
    /// depends on another, so the order affects nothing.
    /// </summary>
    public static readonly Guid TacetSheetCanvasTemplateId = new("3a446f43-ff55-455f-bcff-b1fe6da354a0");
}
