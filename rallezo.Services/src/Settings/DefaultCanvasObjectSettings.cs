/*
 * Holds fixed GUIDs for the built-in canvas objects, so seeding writes the same keys on every run.
 * The objects fall into three groups: general types such as text, shapes, cuts and excerpts; the
 * objects placed on the front cover; and those placed on the tacet sheet. Each cover and tacet set
 * has a composer id beside its title, edition and part-instrument ids.
 */
using System;

namespace rallezo.Services.Settings;

/// <summary>
/// Seeded canvas-object identifiers for the built-in canvas object types.
/// </summary>
public static class DefaultCanvasObjectSettings
{
    /// <summary>
    /// Guid cannot be a const, so these are static readonly fields parsed from their literals
    /// before first use. Changing a literal would no longer match rows already stored under the old
    /// id.
    /// </summary>
    public static readonly Guid TextCanvasObjectId = new("803d8486-7c58-4ccb-b6cc-17ab3d7191fd");
    public static readonly Guid PartNumbersCanvasObjectId = new("56acbd3a-c68c-466b-8f13-90a1daff5443");
    public static readonly Guid PartInstrumentsCanvasObjectId = new("70aaccbc-d8fc-4008-babf-e8784f8013cb");
    public static readonly Guid DeskNumbersCanvasObjectId = new("62addcdb-ced9-4e46-a8da-900a70852cd8");
    public static readonly Guid WorkDetailsCanvasObjectId = new("052a5ba3-a8d9-4b2b-af34-5815937d25c5");
    public static readonly Guid BlankPageForTurnCanvasObjectId = new("8020a6cf-7456-42d6-b9d3-7ca882864b4e");

    // Front cover composer and its CanvasObjects
    public static readonly Guid FrontCoverComposerId = new("f6c53578-4c3c-44b8-88c3-fa92f58c821a");
    /// <summary>
    /// These three sit with FrontCoverComposerId as the front cover set. The tacet sheet has a
    /// parallel set below with different values.
    /// </summary>
    public static readonly Guid FrontCoverTitleId = new("8e93e0d1-7427-4a92-a3be-74411cc8e49d");
    public static readonly Guid FrontCoverEditionId = new("58db1d11-f431-4808-9bee-3cf73d8efef4");
    public static readonly Guid FrontCoverPartInstrumentsId = new("464576a9-20b8-456f-b307-4eaa5ef74bd8");

    /// <summary>
    /// The general object types resume here. Each has a same-named entry in
    /// DefaultCanvasTemplateSettings that holds a different GUID, so object and template ids must
    /// not be swapped.
    /// </summary>
    public static readonly Guid ImageCanvasObjectId = new("fa86d94c-65cc-407f-9e04-33bab8df8a09");
    public static readonly Guid RectangleCanvasObjectId = new("dfb76df4-de86-4755-910e-4e04e0176371");
    public static readonly Guid OvalCanvasObjectId = new("7acccca9-bf02-4947-9a22-0a65629ad81c");
    public static readonly Guid CircleCanvasObjectId = new("5c1e467d-bf61-49c3-bb9a-dbd95e192d34");
    public static readonly Guid LineCanvasObjectId = new("c8b7deb2-d33d-4912-986b-4f4f87d6d78c");
    public static readonly Guid ArrowCanvasObjectId = new("f4af8cd9-ff8a-4302-81c8-03d3c7dcc87e");
    public static readonly Guid FreeformCanvasObjectId = new("dbae1bd5-cc67-4cb7-a75e-fe575c539782");
    public static readonly Guid CutCanvasObjectId = new("a2e3dcde-7567-41f2-aee1-9b38d8fe4ef4");
    public static readonly Guid ExcerptCanvasObjectId = new("d600595a-9379-4b93-a7e1-95c871f3e444");
    public static readonly Guid FreeformLineCanvasObjectId = new("f2c5675b-6122-428e-af28-14248a82ba96");
    public static readonly Guid FreeformArrowCanvasObjectId = new("eae072ed-f0c9-491a-8aef-c893288deca1");

    // Tacet sheet composer and its CanvasObjects
    public static readonly Guid TacetSheetComposerId = new("c712967f-1324-4f72-81bc-e95542550225");
    /// <summary>
    /// Mirrors the front cover set. TacetSheetTacetId below has no front cover counterpart.
    /// </summary>
    public static readonly Guid TacetSheetTitleId = new("18699e3a-af11-4406-b3e9-bba751747275");
    public static readonly Guid TacetSheetEditionId = new("2b862fe4-f6f9-4774-9bb9-2278d6e03efb");
    public static readonly Guid TacetSheetPartInstrumentsId = new("73768790-00da-49af-b63d-ee0e34d4e3e0");
    public static readonly Guid TacetSheetTacetId = new("418454c9-96cd-4898-bf46-41673237c5c5");
}
