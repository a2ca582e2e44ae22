/*
 * Builds two factory page templates in memory and writes each to the database only when its fixed
 * id is absent. Each Get method assembles a CanvasTemplate whose CanvasObjects list holds
 * positioned text boxes. Each Create method opens its own short-lived context from
 * _contextFactory, checks for the id, then adds and saves the built template. The front cover path
 * can also repair an existing row whose TemplateTypeId is null by updating it in place, without
 * loading or replacing its objects.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Settings;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    /// <summary>
    /// Returns a new template that no context tracks yet. The fixed ids from
    /// DefaultCanvasObjectSettings and DefaultCanvasTemplateSettings are what the Create method
    /// checks for, so an existing row with the same template id makes the seed skip.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultTacetSheetCanvasTemplate()
    {
        // Composer box anchored at TopRight with right-aligned text, so it sits against the anchor
        // side. Its TextTemplate joins two tokens with a single space.
        var composer = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetComposerId,
            PositionAnchor = PageLocation.TopRight,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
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
            IsButtonDefault = false,
        };

        var title = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetTitleId,
            PositionAnchor = PageLocation.TopCenter,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 15,
            WidthMm = 80,
            HeightMm = 60,
            Font = "Arial",
            FontSize = 28,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Center,
            TextTemplate = "<Title>",
            IsButtonDefault = false,
        };

        // Unlike the other boxes, this one sets neither TextTemplate nor Text, so only its layout,
        // font and alignment are seeded here.
        var partInstruments = new PartInstrumentsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetPartInstrumentsId,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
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
            IsButtonDefault = false,
        };

        // The only plain TextCanvasObject in this template. Its Text is fixed, and its zero
        // offsets leave it exactly at the BottomRight anchor.
        var text = new TextCanvasObject
        {
            Id = DefaultCanvasObjectSettings.TacetSheetTacetId,
            PositionAnchor = PageLocation.BottomRight,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 0,
            WidthMm = 40,
            HeightMm = 20,
            Font = "Arial",
            FontSize = 32,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = false,
            TextAlignment = TextAlignment.Center,
            Text = "TACET",
            IsButtonDefault = false,
        };

        // The object list order is composer, title, instruments, then the TACET box.
        // TemplateTypeId links the template to its type.
        var template = new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId,
            DisplayName = "Tacet Sheet",
            DisplayIndex = 0,
            CanvasObjects = [composer, title, partInstruments, text],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = true,
            IsEditable = true,
            Type = PageType.NewPage,
            TemplateTypeId = DefaultCanvasTemplateTypeSettings.TacetSheetId
        };
        return template;
    }

    /// <summary>
    /// Seeds only when no row has the tacet sheet id. An existing row is never touched, even if its
    /// objects or settings differ from the factory values, so changing the defaults above does not
    /// alter databases that already hold it.
    /// </summary>
    private async Task CreateDefaultTacetSheetCanvasObjectIfRequired()
    {
        // await using disposes the context when the method ends, including when the query or the
        // save throws.
        await using var context = _contextFactory.CreateDbContext();
        if (!await context.CanvasTemplates.AnyAsync(tco =>
                tco.Id == DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId))
        {
            var canvasTemplate = GetFactoryDefaultTacetSheetCanvasTemplate();
            context.CanvasTemplates.Add(canvasTemplate);
        
            // Inserts the template together with its four canvas objects, because they are
            // reachable from the added entity.
            await context.SaveChangesAsync();
        }
    }
    
    /// <summary>
    /// Builds the same kind of graph as the tacet sheet, with four boxes: bold composer and title,
    /// italic edition, and left-aligned instruments.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultFrontCoverCanvasTemplate()
    {
        var composer = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverComposerId,
            PositionAnchor = PageLocation.TopCenter,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 30,
            WidthMm = 100,
            HeightMm = 60,
            Font = "Arial",
            FontSize = 28,
            FontHexColor = "#000000",
            IsBold = true,
            IsItalic = false,
            TextAlignment = TextAlignment.Center,
            TextTemplate = "<ComposerFirstName> <ComposerLastName>",
            IsButtonDefault = false,
        };

        var title = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverTitleId,
            PositionAnchor = PageLocation.TopCenter,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 50,
            WidthMm = 80,
            HeightMm = 60,
            Font = "Arial",
            FontSize = 36,
            FontHexColor = "#000000",
            IsBold = true,
            IsItalic = false,
            TextAlignment = TextAlignment.Center,
            TextTemplate = "<Title>",
            IsButtonDefault = false,
        };

        // Edition is the only box anchored at Center. Its RelativeYMm of 20 is measured from that
        // anchor rather than from the top.
        var edition = new WorkDetailsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverEditionId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 20,
            WidthMm = 80,
            HeightMm = 20,
            Font = "Arial",
            FontSize = 24,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = true,
            TextAlignment = TextAlignment.Center,
            TextTemplate = "<Edition>",
            IsButtonDefault = false,
        };

        var partInstruments = new PartInstrumentsCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FrontCoverPartInstrumentsId,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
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
            IsButtonDefault = false,
        };

        var template = new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId,
            DisplayName = "Front Cover",
            DisplayIndex = 0,
            CanvasObjects = [composer, title, edition, partInstruments],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = true,
            IsEditable = true,
            Type = PageType.NewPage,
            TemplateTypeId = DefaultCanvasTemplateTypeSettings.FrontCoverId
        };
        return template;
    }

    /// <summary>
    /// Has three outcomes. A front cover row with a null TemplateTypeId is patched. A missing row
    /// is created. A row that already has any TemplateTypeId is left as it is.
    /// </summary>
    private async Task CreateDefaultFrontCoverCanvasObjectIfRequired()
    {
        await using var context = _contextFactory.CreateDbContext();
        // Matches only a row that has the front cover id and a null TemplateTypeId.
        // ExecuteUpdateAsync then issues the update directly in the database, so no
        // SaveChangesAsync call is needed and the row's canvas objects are not loaded or changed.
        if (await context.CanvasTemplates.AnyAsync(tco =>
                tco.Id == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId &&
                tco.TemplateTypeId == null))
        {
            //in an effort to handle the old seeding issue where the cover type was null
            await context.CanvasTemplates
                .Where(ct => ct.Id == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(p => p.TemplateTypeId, DefaultCanvasTemplateTypeSettings.FrontCoverId));
        } 
        else if (!await context.CanvasTemplates.AnyAsync(tco =>
                     tco.Id == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId))
        {
            // Reached only when no row has the front cover id. A typed row fails both checks and
            // falls through, and a row just patched above never gets here in the same call.
            var canvasTemplate = GetFactoryDefaultFrontCoverCanvasTemplate();
            context.CanvasTemplates.Add(canvasTemplate);
        
            await context.SaveChangesAsync();
        }
    }
}
