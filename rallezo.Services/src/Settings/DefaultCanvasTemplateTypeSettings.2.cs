/*
 * Holds five fixed Guid identifiers for canvas template types; FrontCover and TacetSheet here have
 * different values from the same-named ids in DefaultCanvasTemplateSettings, so the two cannot be
 * swapped.
 */
namespace rallezo.Services.Settings
{
    public static class DefaultCanvasTemplateTypeSettings
    {
        public static readonly Guid FrontCoverId = Guid.Parse("b9292109-0635-4b4b-bf69-3f78624bfec1");
        public static readonly Guid BlankPageId = Guid.Parse("327c6e5f-1408-4dd8-93d5-9e67d3162b5d");
        public static readonly Guid FrontMatterId = Guid.Parse("0b5c8e25-5d60-482b-b9b1-a53798e9673e");
        public static readonly Guid BackCoverId = Guid.Parse("807a9857-60ee-4713-b4bd-4f700e85848b");
        public static readonly Guid TacetSheetId = Guid.Parse("ac9eec7e-b5b4-47c4-8bd3-01e5be3ae389");
    }
}
