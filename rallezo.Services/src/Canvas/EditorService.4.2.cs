/*
 * Builds the factory-default "Tacet Sheet" and "Front Cover" canvas templates in memory, seeds
 * each into the database when it is absent, and reads templates back as models. Every database
 * method opens its own short-lived ApplicationDbContext from _contextFactory. The seeding methods
 * insert the template together with the canvas objects it holds. The front cover seeder can also
 * fill in a missing TemplateTypeId on a row that already exists. GetCanvasTemplateAsync explicitly
 * loads a template's canvas objects, type and selection mappings before wrapping it in a model,
 * while GetCanvasTemplatesAsync reads only the filtered template rows.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Models.Settings;
using rallezo.Services.Settings;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    /// <summary>
    /// Tacet sheet template factory default
    /// </summary>
    private CanvasTemplate GetFactoryDefaultTacetSheetCanvasTemplate()
    {
        // The part-instruments object has no Text or TextTemplate set here, unlike the other three
        // objects in this template.
        var partInstruments = new PartInstrumentsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetPartInstrumentsId,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 10,
            RelativeYMm = 10,
            WidthMm = 60,
            HeightMm = 15,
            Font = "Arial",
            FontSize = 14,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Left,
            IsButtonDefault = false
        };

        // TextTemplate joins two angle-bracket placeholders with a space. The right-aligned text
        // sits in a 100 x 15 box anchored at BottomCentre.
        var composer = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetComposerId,
            PositionAnchor = PageLocation.BottomCentre,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 10,
            RelativeYMm = 25,
            WidthMm = 100,
            HeightMm = 15,
            Font = "Arial",
            FontSize = 14,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Right,
            TextTemplate = "<ComposerFirstName> <ComposerLastName>",
            IsButtonDefault = false
        };

        // At FontSize 28, the title is the second-largest text on the tacet sheet, after the fixed
        // "TACET" text.
        var title = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetTitleId,
            PositionAnchor = PageLocation.TopCentre,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 0,
            RelativeYMm = 15,
            WidthMm = 80,
            HeightMm = 60,
            Font = "Arial",
            FontSize = 28,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Centre,
            TextTemplate = "<Title>",
            IsButtonDefault = false
        };

        // This is the only object in this template with a literal Text instead of a TextTemplate,
        // so its content does not vary.
        var tacet = new TextCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetTacetId,
            PositionAnchor = PageLocation.Centre,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 0,
            RelativeYMm = 0,
            WidthMm = 40,
            HeightMm = 20,
            Font = "Arial",
            FontSize = 32,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Centre,
            Text = "TACET",
            IsButtonDefault = false
        };

        // The fixed Id from DefaultCanvasTemplateSettings is what
        // CreateDefaultTacetSheetCanvasObjectIfRequired tests for. Changing it would make the
        // seeder insert a second template.
        var canvasTemplate = new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId,
            DisplayName = "Tacet Sheet",
            DisplayIndex = 0,
            CanvasObjects = [composer, title, partInstruments, tacet],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = true,
            IsEditable = true,
            Type = PageType.PartPage,
            TemplateTypeId = DefaultCanvasTemplateTypeSettings.TacetSheetId
        };

        return canvasTemplate;
    }

    /// <summary>
    /// Will check if a default tacet sheet template exists in the database, and if not will create it.
    /// </summary>
    /// <returns>Awaitable task</returns>
    private async Task CreateDefaultTacetSheetCanvasObjectIfRequired()
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();

        // Existence is checked by Id alone, so a stored template with this Id is never
        // overwritten, whatever its current contents.
        if (!await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId))
        {
            CanvasTemplate tacetSheetCanvasTemplate = GetFactoryDefaultTacetSheetCanvasTemplate();
            // Adding the template to the context also marks the canvas objects in its
            // CanvasObjects list as added. The single SaveChangesAsync then inserts the template
            // and its objects together.
            context.CanvasTemplates.Add(tacetSheetCanvasTemplate);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Front Cover CanvasTemplate factory default
    /// </summary>
    private CanvasTemplate GetFactoryDefaultFrontCoverCanvasTemplate()
    {
        // The front cover composer is bold at size 28 and sits above the title, which uses YMm 50
        // against the composer's 30 with the same TopCentre anchor.
        var composer = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverComposerId,
            PositionAnchor = PageLocation.TopCentre,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 0,
            RelativeYMm = 30,
            WidthMm = 100,
            HeightMm = 60,
            Font = "Arial",
            FontSize = 28,
            FontHexColor = "#000000",
            IsBold = true,
            IsItalic = false,
            TextAlignment = TextAlignment.Centre,
            TextTemplate = "<ComposerFirstName> <ComposerLastName>",
            IsButtonDefault = false
        };

        var title = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverTitleId,
            PositionAnchor = PageLocation.TopCentre,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 0,
            RelativeYMm = 50,
            WidthMm = 80,
            HeightMm = 60,
            Font = "Arial",
            FontSize = 36,
            FontHexColor = "#000000",
            IsBold = true,
            IsItalic = false,
            TextAlignment = TextAlignment.Centre,
            TextTemplate = "<Title>",
            IsButtonDefault = false
        };

        // Edition is the only italic object in this template. It is anchored at Bottom, while the
        // other three use top anchors.
        var edition = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverEditionId,
            PositionAnchor = PageLocation.Bottom,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 0,
            RelativeYMm = 20,
            WidthMm = 80,
            HeightMm = 20,
            Font = "Arial",
            FontSize = 24,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = true,
            TextAlignment = TextAlignment.Centre,
            TextTemplate = "<Edition>",
            IsButtonDefault = false
        };

        var partInstruments = new PartInstrumentsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverPartInstrumentsId,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.OddAndEven,
            FileScope = FileScope.Score,
            RelativeXMm = 10,
            RelativeYMm = 20,
            WidthMm = 60,
            HeightMm = 15,
            Font = "Arial",
            FontSize = 14,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Left,
            IsButtonDefault = false
        };

        // CanvasTemplate values are the same as the tacet sheet's apart from Id, DisplayName,
        // objects and TemplateTypeId. Both use DisplayIndex 0 and PageType.PartPage.
        var canvasTemplate = new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId,
            DisplayName = "Front Cover",
            DisplayIndex = 0,
            CanvasObjects = [composer, title, edition, partInstruments],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = true,
            IsEditable = true,
            Type = PageType.PartPage,
            TemplateTypeId = DefaultCanvasTemplateTypeSettings.FrontCoverId
        };

        return canvasTemplate;
    }

    /// <summary>
    /// Will check if the default front cover exists in the database, and if not will create it.
    /// </summary>
    /// <returns>Awaitable task</returns>
    private async Task CreateDefaultFrontCoverCanvasObjectIfRequired()
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();

        // There are three cases. If the row exists with a null TemplateTypeId, only that column is
        // set. If no row exists, the full default is inserted. If the row exists with a type
        // already set, nothing happens.
        if (await context.CanvasTemplates.AnyAsync(tco =>
                tco.Id == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId && tco.TemplateTypeId == null))
        {
            // ExecuteUpdateAsync runs a direct UPDATE in the database without loading or tracking
            // the entity, so no SaveChangesAsync call is needed for this branch.
            await context.CanvasTemplates.Where(ct => ct.Id == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId)
                         .ExecuteUpdateAsync(setters => setters.SetProperty(
                                                 p => p.TemplateTypeId,
                                                 DefaultCanvasTemplateTypeSettings.FrontCoverId));
        }
        else
        {
            // This second query is reached only when no row matched both the Id and a null type.
            // Its result separates "missing" from "already typed".
            if (!await context.CanvasTemplates.AnyAsync(tco =>
                    tco.Id == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId))
            {
                CanvasTemplate frontCoverCanvasTemplate = GetFactoryDefaultFrontCoverCanvasTemplate();
                context.CanvasTemplates.Add(frontCoverCanvasTemplate);
                await context.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Get a CanvasTemplate with all the canvas objects from its id.
    /// </summary>
    /// <param name="id">Canvas template to return</param>
    /// <returns>CanvasTemplateModel matching the id</returns>
    public async Task<CanvasTemplateModel> GetCanvasTemplateAsync(Guid id)
    {
        // Sanity checks
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
            
        // The template is fetched by primary key. A missing id throws InvalidOperationException
        // rather than returning null.
        var canvasTemplate = await context.CanvasTemplates.FirstOrDefaultAsync(ct => ct.Id == id);
            
        if (canvasTemplate == null)
            throw new InvalidOperationException($"No canvas template exists with id {id}");

        // Canvas objects are selected through their CanvasTemplates navigation in a separate
        // query, and this list, not the template's own collection, feeds the model.
        var canvasObjects = await context.CanvasObjects
                                         .Where(co => co.CanvasTemplates.Any(ct => ct.Id == id))
                                         .ToListAsync();   
            
        // Need to load related entities explicitly by ids, this loads them into the change tracker
        if (canvasTemplate.TemplateTypeId is { } typeId)
            await context.CanvasTemplateTypes.Where(ctt => ctt.Id == typeId).LoadAsync();
        // Explicit loading with Include brings in each mapping's ManualSelection. The
        // ManualSelectionIds projection below reads ctma.ManualSelection.Id, so this load must
        // come before it.
        await context.Entry(canvasTemplate)
                     .Collection(ct => ct.CanvasTemplateManualSelectionMappings)
                     .Query()
                     .Include(ctma => ctma.ManualSelection)
                     .LoadAsync();
        // This load is the automatic counterpart of the one above and feeds AutomaticSelectionIds
        // in the same way.
        await context.Entry(canvasTemplate)
                     .Collection(ct => ct.CanvasTemplateAutomaticSelectionMappings)
                     .Query()
                     .Include(ctma => ctma.AutomaticSelection)
                     .LoadAsync();
            
        // Now the canvasTemplate can be wrapped in a model
        var canvasTemplateModel = new CanvasTemplateModel(canvasTemplate)
        {
            DisplayTypeId = canvasTemplate.TemplateTypeId,
            ManualSelectionIds = canvasTemplate.CanvasTemplateManualSelectionMappings.Select(ctma => ctma.ManualSelection.Id),
            AutomaticSelectionIds = canvasTemplate.CanvasTemplateAutomaticSelectionMappings.Select(ctma => ctma.AutomaticSelection.Id),
            CanvasObjects = canvasObjects.Select(co => new CanvasObjectModel(co))
        };

        // The Select projections in the model are lazy. Each enumeration re-reads the in-memory
        // collections already loaded above.
        return canvasTemplateModel;
    }

    /// <summary>
    /// Each filter argument left null adds no condition. Supplied filters are combined with AND, so
    /// with all arguments null, every template row is returned.
    /// </summary>
    public async Task<IEnumerable<CanvasTemplateModel>> GetCanvasTemplatesAsync(
        IEnumerable<Guid>? ids = null,
        PageType? pageType = null,
        bool? isMandatory = null,
        bool? isInUse = null)
    {
        await using ApplicationDbContext context = _contextFactory.CreateDbContext();
            
        // The query is only composed here. Nothing runs against the database until ToListAsync.
        IQueryable<CanvasTemplate> query = context.CanvasTemplates;

        // The Contains call is translated into an IN condition. An empty, non-null ids sequence
        // therefore matches no rows, which differs from null.
        if (ids != null)
            query = query.Where(ct => ids.Contains(ct.Id));

        // Comparing ct.Type to the nullable pageType works because the null case is excluded by
        // the surrounding check.
        if (pageType != null)
            query = query.Where(ct => ct.Type == pageType);
            
        if (isMandatory != null)
            query = query.Where(ct => ct.IsMandatory == isMandatory);

        if (isInUse != null)
            query = query.Where(ct => ct.IsInUse == isInUse);

        // No related entities are loaded here, so only the template rows themselves are available
        // to the model constructor.
        List<CanvasTemplate> canvasTemplates = await query.ToListAsync();

        // This Select is deferred. Models are created afresh from the materialized list each time
        // the caller enumerates the result.
        var models = canvasTemplates.Select(ct => new CanvasTemplateModel(ct));

        return models;
    }
    
}
