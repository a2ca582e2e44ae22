/*
 * Keeps the drawing objects stored for one template in step with the editor's in-memory models,
 * with one private method per object kind. Each method loads the template's rows, deletes those
 * whose Id matches no model, saves, reloads, then for each model finds the row by Id or creates
 * and adds one, copies the model's values onto it and saves again. All methods work on the
 * ApplicationDbContext they are given, so every SaveChangesAsync commits whatever that context is
 * tracking at that moment. Freeform outlines, freeform paths, cut curves and cut backgrounds are
 * stored as JSON strings produced by the geometry serializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    #region Update object

    /// <summary>
    /// Makes the template's oval rows match canvasObjectModels exactly. An empty model sequence
    /// deletes every oval of the template and adds nothing, and a model whose Id is not yet stored
    /// becomes a new row.
    /// </summary>
    private async Task UpdateOrCreateOvalCanvasObjectsAsync(ApplicationDbContext context,
        IEnumerable<OvalCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // The query stays unexecuted so it can be run twice: once to find rows to delete and once
        // more after that deletion is saved.
        var canvasObjectsQuery =
            context.OvalCanvasObjects.Where(co => co.TemplateId == templateId);

        // Loads every stored oval of the template into memory; all matching below is done against
        // this list, not in the database.
        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Remove all shapes that are not in the model.
        var canvasObjectsToDelete = canvasObjects.Where(i =>
            canvasObjectModels.Any(m => m.Id == i.Id) == false);
        // The filtered sequence is evaluated here, and Any scans the models once per loaded row.
        // For example, rows A, B and C with models A and C leave only B to remove.
        context.OvalCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // Deletions are committed before the reload, so the second query no longer returns the
        // removed rows.
        await context.SaveChangesAsync();

        // Create new canvas objects or modify the existing ones.
        canvasObjects = await canvasObjectsQuery.ToListAsync();
        // The list used for lookup is not updated when a row is added, so a later model repeating
        // a new Id would not find the entity created for the earlier one.
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // A match means an existing row to overwrite; no match means the model is new.
            var canvasObject =
                canvasObjects.FirstOrDefault(tco
                    => tco.Id == canvasObjectModel.Id);

            if (canvasObject is null)
            {
                // The row takes the model's Id, so the editor and the database keep one identity
                // per shape. The other properties are filled in below on both the new and the
                // existing path.
                canvasObject = new OvalCanvasObject
                {
                    Id = canvasObjectModel.Id
                };

                // Add only marks the entity for insertion; the values assigned after it are still
                // written, because the context tracks this instance.
                context.OvalCanvasObjects.Add(canvasObject);
            }

            // For an existing row this rewrites the same template id, since the query filtered on
            // it; for a new row it attaches the row to the template.
            canvasObject.TemplateId = templateId;
            // Position and size are copied in millimetres without conversion; the model's
            // Millimeters values map one to one onto the entity's Mm columns.
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo  = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;

            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;
            canvasObject.IsCircle = canvasObjectModel.IsCircle;
            // Saving inside the loop commits each object on its own, so if a later save fails, the
            // deletions and the earlier objects are already stored.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same delete, reload and upsert sequence as for ovals, with the line's start corner, style
    /// and arrowheads added to the shared fields.
    /// </summary>
    private async Task UpdateOrCreateLineCanvasObjectsAsync(ApplicationDbContext context,
        IEnumerable<LineCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        var canvasObjectsQuery =
            context.LineCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Remove all shapes that are not in the model.
        var canvasObjectsToDelete = canvasObjects.Where(i =>
            canvasObjectModels.Any(m => m.Id == i.Id) == false);
        // Removes line rows whose Id matches no model; for example, three stored lines and models
        // for two of them remove the third.
        context.LineCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        // Create new canvas objects or modify the existing ones.
        canvasObjects = await canvasObjectsQuery.ToListAsync();
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject =
                canvasObjects.FirstOrDefault(tco
                    => tco.Id == canvasObjectModel.Id);

            // No stored line has this Id, so a new row is created for it.
            if (canvasObject is null)
            {
                canvasObject = new LineCanvasObject
                {
                    Id = canvasObjectModel.Id
                };

                context.LineCanvasObjects.Add(canvasObject);
            }

            // Base
            canvasObject.TemplateId = templateId;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo  = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;

            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;

            // Line-specific
            canvasObject.StartCorner = canvasObjectModel.StartCorner;
            canvasObject.LineStyle = canvasObjectModel.LineStyle;
            canvasObject.StartArrowHead = canvasObjectModel.StartArrowHead;
            canvasObject.EndArrowHead = canvasObjectModel.EndArrowHead;
            // Commits this line before the next model is handled.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same sequence for freeform shapes, whose outline geometry is kept as a JSON string instead
    /// of as columns.
    /// </summary>
    private async Task UpdateOrCreateFreeformCanvasObjectsAsync(ApplicationDbContext context,
        IEnumerable<FreeformCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        var canvasObjectsQuery =
            context.FreeformCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        var canvasObjectsToDelete = canvasObjects.Where(i =>
            canvasObjectModels.Any(m => m.Id == i.Id) == false);
        // Freeform shapes whose Id matches no model are deleted and saved before the reload below.
        context.FreeformCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        canvasObjects = await canvasObjectsQuery.ToListAsync();
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject =
                canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            if (canvasObject is null)
            {
                canvasObject = new FreeformCanvasObject
                {
                    Id = canvasObjectModel.Id
                };

                context.FreeformCanvasObjects.Add(canvasObject);
            }

            canvasObject.TemplateId = templateId;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo  = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;

            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;
            // The outline is serialized again on every save, so an existing row's JSON is replaced
            // even if the shape did not change.
            canvasObject.OutlineJson = FreeformGeometry.Serialize(canvasObjectModel.Outline);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same sequence for freeform lines, combining line style and arrowheads with a path serialized
    /// to JSON.
    /// </summary>
    private async Task UpdateOrCreateFreeformLineCanvasObjectsAsync(ApplicationDbContext context,
        IEnumerable<FreeformLineCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        var canvasObjectsQuery =
            context.FreeformLineCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        var canvasObjectsToDelete = canvasObjects.Where(i =>
            canvasObjectModels.Any(m => m.Id == i.Id) == false);
        // Freeform lines whose Id matches no model are deleted and saved before the reload below.
        context.FreeformLineCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        canvasObjects = await canvasObjectsQuery.ToListAsync();
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject =
                canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            if (canvasObject is null)
            {
                canvasObject = new FreeformLineCanvasObject
                {
                    Id = canvasObjectModel.Id
                };

                context.FreeformLineCanvasObjects.Add(canvasObject);
            }

            canvasObject.TemplateId = templateId;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo  = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;

            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;
            canvasObject.LineStyle = canvasObjectModel.LineStyle;
            canvasObject.StartArrowHead = canvasObjectModel.StartArrowHead;
            canvasObject.EndArrowHead = canvasObjectModel.EndArrowHead;
            // The path is stored as JSON produced by FreeformLineGeometry.Serialize and replaced
            // on each save.
            canvasObject.PathJson = FreeformLineGeometry.Serialize(canvasObjectModel.Path);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same sequence for cut marks. Here the template id is not assigned directly but handed, with
    /// the model, to SetMarkedRange.
    /// </summary>
    private async Task UpdateOrCreateCutCanvasObjectsAsync(ApplicationDbContext context,
        IEnumerable<CutCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        var canvasObjectsQuery =
            context.CutCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        var canvasObjectsToDelete = canvasObjects.Where(i =>
            canvasObjectModels.Any(m => m.Id == i.Id) == false);
        // Cut marks whose Id matches no model are deleted and saved before the reload below.
        context.CutCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        canvasObjects = await canvasObjectsQuery.ToListAsync();
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject =
                canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            if (canvasObject is null)
            {
                canvasObject = new CutCanvasObject
                {
                    Id = canvasObjectModel.Id
                };

                context.CutCanvasObjects.Add(canvasObject);
            }

            // This is the only place this method passes templateId to the row, so a new cut mark
            // gets its template link through this call.
            SetMarkedRange(canvasObject, canvasObjectModel, templateId);
            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;
            // The model's LinkStyle is stored under the entity's CutLinkStyle name.
            canvasObject.CutLinkStyle = canvasObjectModel.LinkStyle;
            canvasObject.ArrowHeadsPerPage =
                canvasObjectModel.ArrowHeadsPerPage;
            canvasObject.CornerMarginMm =
                canvasObjectModel.CornerMarginMillimeters;
            // The curves are stored as one JSON string built by CutGeometry.SerializeCurves.
            canvasObject.CurvesJson = CutGeometry.SerializeCurves(
                canvasObjectModel.Curves);
            canvasObject.ArrowHexColor = canvasObjectModel.ArrowHexColor;
            canvasObject.HasBackground = canvasObjectModel.HasBackground;
            // The model's backgrounds are copied into a new dictionary with the same keys, each
            // value cast to IReadOnlyList<LinePoint> as SerializeBackgrounds requires, then stored
            // as JSON.
            canvasObject.BackgroundsJson = CutGeometry.SerializeBackgrounds(
                canvasObjectModel.Backgrounds.ToDictionary(
                    page => page.Key,
                    page => (IReadOnlyList<LinePoint>)page.Value));
            // Commits this cut mark, including its JSON columns, before the next model is handled.
            await context.SaveChangesAsync();
        }
    }

    #endregion
}
