/*
 * Holds seventeen fixed Guid identifiers for canvas objects as readonly static fields, parsed once
 * when the class is first accessed and never reassignable afterwards.
 */
namespace rallezo.Services.Settings
{
    public static class DefaultCanvasObjectSettings
    {
        /// <summary>
        /// Guid.Parse runs in the type initializer, so a malformed literal in any field here throws
        /// on first access to the class and leaves every field in it unavailable, not just the
        /// broken one.
        /// </summary>
        public static readonly Guid ImageCanvasObjectId = Guid.Parse("fa86d94c-65cc-407f-9e04-33bab8df8a09");
        public static readonly Guid RectangleCanvasObjectId = Guid.Parse("dfb76df4-de86-4755-910e-4e04e0176371");
        public static readonly Guid TextCanvasObjectId = Guid.Parse("803d8486-7c58-4ccb-b6cc-17ab3d7191fd");
        public static readonly Guid PartNumbersCanvasObjectId = Guid.Parse("56acbd3a-c68c-466b-8f13-90a1daff5443");
        public static readonly Guid PartInstrumentsCanvasObjectId = Guid.Parse("70aaccbc-d8fc-4008-babf-e8784f8013cb");
        public static readonly Guid DeskNumbersCanvasObjectId = Guid.Parse("62addcdb-ced9-4e46-a8da-900a70852cd8");
        public static readonly Guid WorkDetailsCanvasObjectId = Guid.Parse("052a5ba3-a8d9-4b2b-af34-5815937d25c5");
        public static readonly Guid BlankPageForTurnCanvasObjectId = Guid.Parse("8020a6cf-7456-42d6-b9d3-7ca882864b4e");
        /// <summary>
        /// The remaining ids are grouped by prefix: four for the front cover and five for the tacet
        /// sheet, the tacet group adding a Tacet entry that the front cover group lacks.
        /// </summary>
        public static readonly Guid FrontCoverComposerId = Guid.Parse("f6c53578-4c3c-44b8-88c3-fa92f58c821a");
        public static readonly Guid FrontCoverTitleId = Guid.Parse("8e93e0d1-7427-4a92-a3be-74411cc8e49d");
        public static readonly Guid FrontCoverEditionId = Guid.Parse("58db1d11-f431-4808-9bee-3cf73d8efef4");
        public static readonly Guid FrontCoverPartInstrumentsId = Guid.Parse("464576a9-20b8-456f-b307-4eaa5ef74bd8");
        public static readonly Guid TacetSheetComposerId = Guid.Parse("c712967f-1324-4f72-81bc-e95542550225");
        public static readonly Guid TacetSheetTitleId = Guid.Parse("18699e3a-af11-4406-b3e9-bba751747275");
        public static readonly Guid TacetSheetEditionId = Guid.Parse("2b862fe4-f6f9-4774-9bb9-2278d6e03efb");
        public static readonly Guid TacetSheetPartInstrumentsId = Guid.Parse("73768790-00da-49af-b63d-ee0e34d4e3e0");
        public static readonly Guid TacetSheetTacetId = Guid.Parse("418454c9-96cd-4898-bf46-41673237c5c5");
    }
}
