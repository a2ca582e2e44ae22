/*
 * Saves the four kinds of canvas element on a template (excerpt ranges, text boxes, work-detail
 * fields and part-instrument lists) so the database matches the edited set. Each method runs the
 * same two passes on its own table. First it loads the template's rows, removes those whose Id is
 * in no model, and saves. Then it reloads the rows and, for each model, either updates the row
 * with that Id or adds a new one with the model's Id, saving after every element. The model's Id
 * alone decides between update and create. Field copying for excerpts is shared through
 * SetMarkedRange.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas;

public partial class EditorService
{
    /// <summary>
    /// Syncs excerpt rows for templateId with canvasObjectModels. For example, with stored rows A
    /// and B and models B and C, A is deleted and saved, the reload yields [B], B is updated and C
    /// is created.
    /// </summary>
    private async Task UpdateOrCreateExcerptCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<ExcerptCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // Get all canvas objects
        var canvasObjectsQuery = context.ExcerptCanvasObjects.Where(co => co.TemplateId == templateId);
        // The query is materialized so the delete filter below runs over these loaded rows rather
        // than being sent to the database.
        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Get all canvas objects that are not in update data and delete them
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));

        // The filter is lazy and runs inside RemoveRange; canvasObjectModels is enumerated once
        // per loaded row here and again in the loop, so it must yield the same items each time. An
        // empty model set deletes every row of this template.
        context.ExcerptCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // Deletions are committed before the update pass, and the query is re-run so canvasObjects
        // holds only the surviving rows.
        await context.SaveChangesAsync();

        // Update canvas objects
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Each model is matched by Id against the surviving rows only; anything added during this
        // loop is never searched.
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Get corresponding canvas object
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            // If canvas object does not exist, create it
            if (canvasObject == null)
            {
                // The model's Id becomes the entity key, so a later save of the same element finds
                // this row and updates it instead of creating a duplicate.
                canvasObject = new ExcerptCanvasObject { Id = canvasObjectModel.Id };
                context.ExcerptCanvasObjects.Add(canvasObject);
            }

            // Shared copy step; ExcerptCanvasObject is passed where a MarkedRangeCanvasObject is
            // expected, and the models likewise as MarkedRangeCanvasObjectModel.
            SetMarkedRange(canvasObject, canvasObjectModel, templateId);
            // Saving once per element means that if a later save throws, the elements already
            // saved stay written.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Copies every marked-range field from the model onto the entity, including TemplateId, so a
    /// newly created entity is tied to the template. Model names differ from entity names
    /// (…Millimeters to …Mm, MarkerStyle to CutMarkerStyle), and no value is checked or converted.
    /// </summary>
    private static void SetMarkedRange(MarkedRangeCanvasObject canvasObject, MarkedRangeCanvasObjectModel canvasObjectModel, Guid templateId)
    {
        // Markers
        canvasObject.TemplateId = templateId;
        // Box placement and page and file targeting, the same set the other element kinds copy.
        canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
        canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
        canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
        canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
        canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
        canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
        canvasObject.FileScope = canvasObjectModel.FileScope;
        // Marker appearance: style, height in millimetres and line width.
        canvasObject.CutMarkerStyle = canvasObjectModel.MarkerStyle;
        canvasObject.MarkerHeightMm = canvasObjectModel.MarkerHeightMillimeters;
        canvasObject.MarkerLineWidth = canvasObjectModel.MarkerLineWidth;
        // Each end of the range is a page index plus x/y in millimetres, so start and end can lie
        // on different pages.
        canvasObject.StartPageIndex = canvasObjectModel.StartPageIndex;
        canvasObject.StartXMm = canvasObjectModel.StartXMillimeters;
        canvasObject.StartYMm = canvasObjectModel.StartYMillimeters;
        canvasObject.EndPageIndex = canvasObjectModel.EndPageIndex;
        canvasObject.EndXMm = canvasObjectModel.EndXMillimeters;
        canvasObject.EndYMm = canvasObjectModel.EndYMillimeters;

        // Labels
        canvasObject.StartLabel = canvasObjectModel.StartLabel;
        canvasObject.EndLabel = canvasObjectModel.EndLabel;
        canvasObject.LabelFont = canvasObjectModel.LabelFont;
        canvasObject.LabelFontSize = canvasObjectModel.LabelFontSize;
        canvasObject.LabelIsBold = canvasObjectModel.LabelIsBold;
        canvasObject.LabelIsItalic = canvasObjectModel.LabelIsItalic;
        // Each label has its own x/y offset, copied separately for start and end.
        canvasObject.StartLabelDxMm = canvasObjectModel.StartLabelDxMillimeters;
        canvasObject.StartLabelDyMm = canvasObjectModel.StartLabelDyMillimeters;
        canvasObject.EndLabelDxMm = canvasObjectModel.EndLabelDxMillimeters;
        canvasObject.EndLabelDyMm = canvasObjectModel.EndLabelDyMillimeters;

        // Colors
        canvasObject.MarkerHexColor = canvasObjectModel.MarkerHexColor;
        canvasObject.LabelHexColor = canvasObjectModel.LabelHexColor;
    }

    /// <summary>
    /// Syncs text-box rows for templateId with the same delete, reload, then update-or-create
    /// passes as the excerpt method. The fields are copied inline rather than through a shared
    /// helper.
    /// </summary>
    private async Task UpdateOrCreateTextCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<TextCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // Get all canvas objects
        var canvasObjectsQuery = context.TextCanvasObjects.Where(co => co.TemplateId == templateId);
        // Loaded into memory so the delete filter below can compare against the models without a
        // database round trip.
        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Get all canvas objects that are not in update data and delete them
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));

        // Removes rows whose Id is absent from canvasObjectModels; an empty model set clears all
        // text boxes of this template.
        context.TextCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // Committed before the reload so the update pass sees only surviving rows.
        await context.SaveChangesAsync();

        // Update canvas objects
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Get corresponding canvas object
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            // If canvas object does not exist, create it
            if (canvasObject == null)
            {
                // New rows take the model's Id, keeping model and row matched on later saves.
                canvasObject = new TextCanvasObject { Id = canvasObjectModel.Id };
                context.TextCanvasObjects.Add(canvasObject);
            }

            // TemplateId is assigned on every pass, covering both new and existing rows.
            canvasObject.TemplateId = templateId;
            canvasObject.Font = canvasObjectModel.Font;
            canvasObject.FontSize = canvasObjectModel.FontSize;
            // The model's HexColor is stored as the font colour.
            canvasObject.FontHexColor = canvasObjectModel.HexColor;
            canvasObject.IsBold = canvasObjectModel.IsBold;
            canvasObject.IsItalic = canvasObjectModel.IsItalic;
            canvasObject.TextAlignment = canvasObjectModel.TextAlignment;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;
            // Text is the box's literal content; the work-detail element stores a TextTemplate
            // instead.
            canvasObject.Text = canvasObjectModel.Text;

            // One save per element, so elements saved before a failing one remain stored.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Syncs work-detail rows for templateId using the same two passes; the rows differ from text
    /// boxes only in holding a TextTemplate.
    /// </summary>
    private async Task UpdateOrCreateWorkDetailsCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<WorkDetailsCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // Get all canvas objects
        var canvasObjectsQuery = context.WorkDetailsCanvasObjects.Where(co => co.TemplateId == templateId);
        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Get all canvas objects that are not in update data and delete them
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));

        context.WorkDetailsCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // Deletions are saved before the reload that drives the update loop.
        await context.SaveChangesAsync();

        // Update canvas objects
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Get corresponding canvas object
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            // If canvas object does not exist, create it
            if (canvasObject == null)
            {
                // Created with the model's Id so the next sync recognises it as existing.
                canvasObject = new WorkDetailsCanvasObject { Id = canvasObjectModel.Id };
                context.WorkDetailsCanvasObjects.Add(canvasObject);
            }

            canvasObject.TemplateId = templateId;
            canvasObject.Font = canvasObjectModel.Font;
            canvasObject.FontSize = canvasObjectModel.FontSize;
            canvasObject.FontHexColor = canvasObjectModel.HexColor;
            canvasObject.IsBold = canvasObjectModel.IsBold;
            canvasObject.IsItalic = canvasObjectModel.IsItalic;
            canvasObject.TextAlignment = canvasObjectModel.TextAlignment;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;
            // The template text is stored unchanged; nothing here fills it in.
            canvasObject.TextTemplate = canvasObjectModel.TextTemplate;

            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Syncs part-instrument rows for templateId the same way. These rows carry only styling and
    /// placement, with no text content of their own.
    /// </summary>
    private async Task UpdateOrCreatePartInstrumentsCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<PartInstrumentsCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // Get all canvas objects
        var canvasObjectsQuery = context.PartInstrumentsCanvasObjects.Where(co => co.TemplateId == templateId);
        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Get all canvas objects that are not in update data and delete them
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));

        context.PartInstrumentsCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // Committed before the reload so deleted rows cannot be matched below.
        await context.SaveChangesAsync();

        // Update canvas objects
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Get corresponding canvas object
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            // If canvas object does not exist, create it
            if (canvasObject == null)
            {
                // Created with the model's Id, so Id equality alone decides between update and
                // create.
                canvasObject = new PartInstrumentsCanvasObject { Id = canvasObjectModel.Id };
                context.PartInstrumentsCanvasObjects.Add(canvasObject);
            }

            canvasObject.TemplateId = templateId;
            canvasObject.Font = canvasObjectModel.Font;
            canvasObject.FontSize = canvasObjectModel.FontSize;
            canvasObject.FontHexColor = canvasObjectModel.HexColor;
            canvasObject.IsBold = canvasObjectModel.IsBold;
            canvasObject.IsItalic = canvasObjectModel.IsItalic;
            canvasObject.TextAlignment = canvasObjectModel.TextAlignment;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            // Only formatting, placement and scope are copied; no content field exists for this
            // kind.
            canvasObject.FileScope = canvasObjectModel.FileScope;

            // Saved per element like the other kinds.
            await context.SaveChangesAsync();
        }
    }

}
