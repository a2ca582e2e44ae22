/*
 * Holds ten fixed Guid identifiers for canvas templates as readonly static fields, parsed once
 * when the class is first accessed.
 */
namespace rallezo.Services.Settings
{
    public static class DefaultCanvasTemplateSettings
    {
        /// <summary>
        /// Eight of these share a name with an id in DefaultCanvasObjectSettings, while FrontCover
        /// and TacetSheet match the prefixed groups there; the order differs from that class, so
        /// pair them by name, not by position.
        /// </summary>
        public static readonly Guid TextCanvasTemplateId = Guid.Parse("78f33448-adf8-4e17-bea2-f6b7d9dcba5d");
        public static readonly Guid PartNumbersCanvasTemplateId = Guid.Parse("8db4e3e1-5b17-4e62-81dd-d887411f79af");
        public static readonly Guid PartInstrumentsCanvasTemplateId = Guid.Parse("dbc7fd24-2e1f-40bb-9449-8dfb7027b2cc");
        public static readonly Guid DeskNumbersCanvasTemplateId = Guid.Parse("5941fd0b-8784-43f7-aef7-dec9b400084b");
        public static readonly Guid WorkDetailsCanvasTemplateId = Guid.Parse("21b80d66-00f1-4440-ae20-57566c249fdd");
        public static readonly Guid BlankPageForTurnCanvasTemplateId = Guid.Parse("a2670d8e-edf7-4d21-8763-6cd51f6f2c16");
        public static readonly Guid FrontCoverCanvasTemplateId = Guid.Parse("81d6fd4c-6b19-4a2c-b77e-3f063d25e249");
        public static readonly Guid ImageCanvasTemplateId = Guid.Parse("18b11299-6a8a-4445-9c55-6799c4920849");
        public static readonly Guid RectangleCanvasTemplateId = Guid.Parse("7da58580-b650-4682-8f41-89843beff05b");
        public static readonly Guid TacetSheetCanvasTemplateId = Guid.Parse("3a446f43-ff55-455f-bcff-b1fe6da354a0");
    }
}
