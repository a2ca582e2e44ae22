/*
 * Reads canvas items placed on templates from the database, turns each row into an editor model,
 * and writes image and rectangle models back to a template. Every read method opens its own
 * short-lived context from the factory, looks up one row by id in the table for its item type, and
 * returns null when no row matches. The text, part-instrument, part-number and work-details
 * loaders then call the other loaders for their linked items, and each of those calls opens a
 * further context. The two private update methods work on a context passed in by the caller: they
 * first delete rows that no incoming model names, then create or update one row per model.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using System.Collections.Generic;
using Avalonia;
using System;
using Path = System.IO.Path;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    // Components

    private IDbContextFactory<ApplicationDbContext> _contextFactory;
    private ILogger<EditorService> _logger;
    private readonly IAppAssetProvider _assets;

    // Constructor

    public EditorService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<EditorService> logger, IAppAssetProvider assets)
    {
        // The factory is kept rather than a single context, so each query method below creates and
        // disposes its own context and no tracked state carries over between calls.
        _contextFactory = contextFactory;
        _logger = logger;
        _assets = assets;
    }

    // CanvasObjectModel Methods

    public async Task<CanvasObjectModel> GetCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Searches only TextCanvasObjects, so an id that belongs to any other item type gives
        // null. FromEntity cannot be translated to SQL, so EF Core runs it on the client against
        // the row it reads as the final projection. FirstOrDefaultAsync returns null when no row
        // has the id.
        return await context.TextCanvasObjects
            .Where(co => co.Id == id)
            .Select(co => CanvasObjectModel.FromEntity(co))
            .FirstOrDefaultAsync();
    }

    // CanvasObjectModels with sub-models

    public async Task<TextCanvasObjectModel> GetTextCanvasObjectModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // The whole entity is loaded and tracked, because the model is filled field by field below
        // rather than in a SQL projection.
        var textCanvasObject = await context.TextCanvasObjects.FirstOrDefaultAsync(tco => tco.Id == id);

        // If the text canvas object is null then its a fake template
        if (textCanvasObject == null)
        {
            return null;
        }

        // Copies the shared placement fields (position and size in millimetres, pages, anchor,
        // scope), then the text and its formatting.
        TextCanvasObjectModel textCanvasObjectModel = new()
        {
            Id = textCanvasObject.Id,
            IsButtonDefault = textCanvasObject.IsButtonDefault,
            RelativeXMillimeters = textCanvasObject.RelativeXMm,
            RelativeYMillimeters = textCanvasObject.RelativeYMm,
            WidthMillimeters = textCanvasObject.WidthMm,
            HeightMillimeters = textCanvasObject.HeightMm,
            PagesToAddTo = textCanvasObject.PagesToAddTo,
            PositionAnchor = textCanvasObject.PositionAnchor,
            FileScope = textCanvasObject.FileScope,

            Font = textCanvasObject.Font,
            FontSize = textCanvasObject.FontSize,
            HexColor = textCanvasObject.FontHexColor,
            IsBold = textCanvasObject.IsBold,
            IsItalic = textCanvasObject.IsItalic,
            TextAlignment = textCanvasObject.TextAlignment,
            Text = textCanvasObject.Text
        };

        return textCanvasObjectModel;
    }

    public async Task<PartInstrumentsCanvasObjectModel> GetPartInstrumentsCanvasObjectModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Reads the row with tracking. The shared placement fields and the text formatting are
        // copied into the model below.
        var targetCanvasObject = await context.PartInstrumentsCanvasObjects.FirstOrDefaultAsync(tco => tco.Id == id);

        // If the text canvas object is null then its a fake template
        if (targetCanvasObject == null)
        {
            return null;
        }

        PartInstrumentsCanvasObjectModel targetCanvasObjectModel = new()
        {
            Id = targetCanvasObject.Id,
            IsButtonDefault = targetCanvasObject.IsButtonDefault,
            RelativeXMillimeters = targetCanvasObject.RelativeXMm,
            RelativeYMillimeters = targetCanvasObject.RelativeYMm,
            WidthMillimeters = targetCanvasObject.WidthMm,
            HeightMillimeters = targetCanvasObject.HeightMm,
            PagesToAddTo = targetCanvasObject.PagesToAddTo,
            PositionAnchor = targetCanvasObject.PositionAnchor,
            FileScope = targetCanvasObject.FileScope,

            Font = targetCanvasObject.Font,
            FontSize = targetCanvasObject.FontSize,
            HexColor = targetCanvasObject.FontHexColor,
            IsBold = targetCanvasObject.IsBold,
            IsItalic = targetCanvasObject.IsItalic,
            TextAlignment = targetCanvasObject.TextAlignment,
        };

        return targetCanvasObjectModel;
    }

    public async Task<PartNumbersCanvasObjectModel> GetPartNumbersCanvasObjectModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Follows the same steps as the part-instruments loader, against the
        // PartNumbersCanvasObjects table, adding the part-number settings.
        var targetCanvasObject = await context.PartNumbersCanvasObjects.FirstOrDefaultAsync(tco => tco.Id == id);

        // If the text canvas object is null then its a fake template
        if (targetCanvasObject == null)
        {
            return null;
        }

        PartNumbersCanvasObjectModel targetCanvasObjectModel = new()
        {
            Id = targetCanvasObject.Id,
            IsButtonDefault = targetCanvasObject.IsButtonDefault,
            RelativeXMillimeters = targetCanvasObject.RelativeXMm,
            RelativeYMillimeters = targetCanvasObject.RelativeYMm,
            WidthMillimeters = targetCanvasObject.WidthMm,
            HeightMillimeters = targetCanvasObject.HeightMm,
            PagesToAddTo = targetCanvasObject.PagesToAddTo,
            PositionAnchor = targetCanvasObject.PositionAnchor,
            FileScope = targetCanvasObject.FileScope,

            Font = targetCanvasObject.Font,
            FontSize = targetCanvasObject.FontSize,
            HexColor = targetCanvasObject.FontHexColor,
            IsBold = targetCanvasObject.IsBold,
            IsItalic = targetCanvasObject.IsItalic,
            TextAlignment = targetCanvasObject.TextAlignment,
            TotalStyle = targetCanvasObject.TotalStyle,
            IsDeskNumber = targetCanvasObject.IsDeskNumber,
            FractionBarDisplayType = targetCanvasObject.FractionBarDisplayType
        };

        return targetCanvasObjectModel;
    }

    public async Task<WorkDetailsCanvasObjectModel> GetWorkDetailsCanvasObjectModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Follows the same steps as the part-instruments loader, against the
        // WorkDetailsCanvasObjects table, adding the text template.
        var canvasObject = await context.WorkDetailsCanvasObjects.FirstOrDefaultAsync(tco => tco.Id == id);

        if (canvasObject == null)
        {
            return null;
        }

        WorkDetailsCanvasObjectModel canvasObjectModel = new()
        {
            Id = canvasObject.Id,
            IsButtonDefault = canvasObject.IsButtonDefault,
            RelativeXMillimeters = canvasObject.RelativeXMm,
            RelativeYMillimeters = canvasObject.RelativeYMm,
            WidthMillimeters = canvasObject.WidthMm,
            HeightMillimeters = canvasObject.HeightMm,
            PagesToAddTo = canvasObject.PagesToAddTo,
            PositionAnchor = canvasObject.PositionAnchor,
            FileScope = canvasObject.FileScope,

            Font = canvasObject.Font,
            FontSize = canvasObject.FontSize,
            HexColor = canvasObject.FontHexColor,
            IsBold = canvasObject.IsBold,
            IsItalic = canvasObject.IsItalic,
            TextAlignment = canvasObject.TextAlignment,
            TextTemplate = canvasObject.TextTemplate
        };

        return canvasObjectModel;
    }

    public async Task<ImageCanvasObjectModel> GetImageCanvasObjectModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Unlike the loaders above, this loader reads no linked items.
        var canvasObject = await context.ImageCanvasObjects.FirstOrDefaultAsync(tco => tco.Id == id);

        if (canvasObject == null)
        {
            return null;
        }

        // The image bytes, file name and content type are assigned straight from the row, so this
        // one call gives the editor everything it needs to draw the image.
        ImageCanvasObjectModel canvasObjectModel = new()
        {
            Id = canvasObject.Id,
            IsButtonDefault = canvasObject.IsButtonDefault,
            RelativeXMillimeters = canvasObject.RelativeXMm,
            RelativeYMillimeters = canvasObject.RelativeYMm,
            WidthMillimeters = canvasObject.WidthMm,
            HeightMillimeters = canvasObject.HeightMm,
            PagesToAddTo = canvasObject.PagesToAddTo,
            PositionAnchor = canvasObject.PositionAnchor,
            FileScope = canvasObject.FileScope,
            ImageContentType = canvasObject.ImageContentType,
            ImageData = canvasObject.ImageData,
            ImageFileName = canvasObject.ImageFileName,
        };

        return canvasObjectModel;
    }

    public async Task<RectangleCanvasObjectModel> GetRectangleCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // The Select builds the model inside the query, so EF Core reads only the listed columns
        // and tracks no entity. FirstOrDefaultAsync returns null when no row has the id.
        return await context.RectangleCanvasObjects
            .Where(rco => rco.Id == id)
            .Select(rco => new RectangleCanvasObjectModel()
            {
                Id = rco.Id,
                IsButtonDefault = rco.IsButtonDefault,
                RelativeXMillimeters = rco.RelativeXMm,
                RelativeYMillimeters = rco.RelativeYMm,
                WidthMillimeters = rco.WidthMm,
                HeightMillimeters = rco.HeightMm,
                PagesToAddTo = rco.PagesToAddTo,
                PositionAnchor = rco.PositionAnchor,
                FillHexColor = rco.FillHexColor,
                StrokeHexColor = rco.StrokeHexColor,
                StrokeWidth = rco.StrokeWidth,
                FileScope = rco.FileScope
            }).FirstOrDefaultAsync();
    }

    public async Task<OvalCanvasObjectModel> GetOvalCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Uses the same projection as the rectangle query plus IsCircle, so only these columns are
        // read and nothing is tracked.
        return await context.OvalCanvasObjects
            .Where(oco => oco.Id == id)
            .Select(oco => new OvalCanvasObjectModel()
            {
                Id = oco.Id,
                IsButtonDefault = oco.IsButtonDefault,
                RelativeXMillimeters = oco.RelativeXMm,
                RelativeYMillimeters = oco.RelativeYMm,
                WidthMillimeters = oco.WidthMm,
                HeightMillimeters = oco.HeightMm,
                PagesToAddTo = oco.PagesToAddTo,
                PositionAnchor = oco.PositionAnchor,
                FillHexColor = oco.FillHexColor,
                StrokeHexColor = oco.StrokeHexColor,
                StrokeWidth = oco.StrokeWidth,
                FileScope = oco.FileScope,
                IsCircle = oco.IsCircle
            }).FirstOrDefaultAsync();
    }

    public async Task<LineCanvasObjectModel> GetLineCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Adds the start corner, line style and both arrow heads to the rectangle's columns, all
        // in one SQL projection.
        return await context.LineCanvasObjects
            .Where(lco => lco.Id == id)
            .Select(lco => new LineCanvasObjectModel()
            {
                Id = lco.Id,
                IsButtonDefault = lco.IsButtonDefault,
                RelativeXMillimeters = lco.RelativeXMm,
                RelativeYMillimeters = lco.RelativeYMm,
                WidthMillimeters = lco.WidthMm,
                HeightMillimeters = lco.HeightMm,
                PagesToAddTo = lco.PagesToAddTo,
                PositionAnchor = lco.PositionAnchor,
                FillHexColor = lco.FillHexColor,
                StrokeHexColor = lco.StrokeHexColor,
                StrokeWidth = lco.StrokeWidth,
                FileScope = lco.FileScope,
                StartCorner = lco.StartCorner,
                LineStyle = lco.LineStyle,
                StartArrowHead = lco.StartArrowHead,
                EndArrowHead = lco.EndArrowHead
            }).FirstOrDefaultAsync();
    }

    public async Task<FreeformCanvasObjectModel?> GetFreeformCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // The row is loaded first, not projected. The outline JSON is then turned into geometry by
        // FreeformGeometry.Deserialize on the loaded string, outside the query.
        var canvasObject = await context.FreeformCanvasObjects.FirstOrDefaultAsync(fco => fco.Id == id);

        if (canvasObject == null)
        {
            return null;
        }

        return new FreeformCanvasObjectModel()
        {
            Id = canvasObject.Id,
            IsButtonDefault = canvasObject.IsButtonDefault,
            RelativeXMillimeters = canvasObject.RelativeXMm,
            RelativeYMillimeters = canvasObject.RelativeYMm,
            WidthMillimeters = canvasObject.WidthMm,
            HeightMillimeters = canvasObject.HeightMm,
            PagesToAddTo = canvasObject.PagesToAddTo,
            PositionAnchor = canvasObject.PositionAnchor,
            FillHexColor = canvasObject.FillHexColor,
            StrokeHexColor = canvasObject.StrokeHexColor,
            StrokeWidth = canvasObject.StrokeWidth,
            FileScope = canvasObject.FileScope,
            Outline = FreeformGeometry.Deserialize(canvasObject.OutlineJson),
        };
    }

    public async Task<FreeformLineCanvasObjectModel?> GetFreeformLineCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        var canvasObject = await context.FreeformLineCanvasObjects.FirstOrDefaultAsync(flco => flco.Id == id);

        if (canvasObject == null)
        {
            return null;
        }

        // The explicit cast throws InvalidCastException if FromEntity gives back a model that is
        // not a FreeformLineCanvasObjectModel for this entity.
        return (FreeformLineCanvasObjectModel)CanvasObjectModel.FromEntity(canvasObject);
    }

    public async Task<CutCanvasObjectModel?> GetCutCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        var canvasObject = await context.CutCanvasObjects.FirstOrDefaultAsync(cco => cco.Id == id);

        if (canvasObject == null)
        {
            return null;
        }

        // As with the freeform line, a FromEntity result of any other model type makes this cast
        // throw instead of returning null.
        return (CutCanvasObjectModel)CanvasObjectModel.FromEntity(canvasObject);
    }

    public async Task<ExcerptCanvasObjectModel?> GetExcerptCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        var canvasObject = await context.ExcerptCanvasObjects.FirstOrDefaultAsync(eco => eco.Id == id);

        if (canvasObject == null)
        {
            return null;
        }

        // The text loader calls this method for both of its excerpt links, so a missing excerpt
        // row shows up there as a null sub-model.
        return (ExcerptCanvasObjectModel)CanvasObjectModel.FromEntity(canvasObject);
    }

    // Update

    private async Task UpdateOrCreateImageCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<ImageCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // The context is owned by the caller, which creates and disposes it. The query is kept as
        // an IQueryable so it can run twice: once before the deletes and once after them.
        var canvasObjectsQuery = context.ImageCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Remove all canvas objects that are no longer on the template
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));
        // The deletion test compares only Id. For example, if the template holds rows A, B and C
        // and the models are B and D, then A and C are removed here, B is updated and D is created
        // below. An empty model list removes every image row of the template.
        context.ImageCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // The deletes go out in their own SaveChangesAsync call, before any insert or update in
        // the loop.
        await context.SaveChangesAsync();

        // Query again just in case something has changed
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Add or update the canvas objects
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Matches the model to a row of this template by Id. A tracking query returns the
            // instances the context already holds, so editing the found row here changes what the
            // next SaveChangesAsync writes.
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            // If the canvas object doesn't already exist create a new one
            if (canvasObject == null)
            {
                // The new row takes the model's Id, so the editor's id and the stored key are the
                // same, and a later save of the same template finds this row as existing.
                canvasObject = new ImageCanvasObject
                {
                    Id = canvasObjectModel.Id,
                };

                // Add marks the entity as new. The assignments below still reach the database
                // because the context tracks this same instance.
                context.ImageCanvasObjects.Add(canvasObject);
            }

            // Update properties
            canvasObject.TemplateId = templateId;
            // New rows and existing rows both get these placement fields from the model, so a
            // repeated save with unchanged models leaves each row's values as they were.
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;
            // Image bytes, file name and content type are replaced together, which keeps the
            // stored content type matched to the stored data.
            canvasObject.ImageData = canvasObjectModel.ImageData;
            canvasObject.ImageFileName = canvasObjectModel.ImageFileName;
            canvasObject.ImageContentType = canvasObjectModel.ImageContentType;

            // Save the changes to the canvas object if they changed
            await context.SaveChangesAsync();
        }
    }

    private async Task UpdateOrCreateRectangleCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<RectangleCanvasObjectModel> canvasObjectModels, Guid templateId)
    {
        // Follows the same delete-then-upsert steps as the image method, against
        // RectangleCanvasObjects, with fill colour, stroke colour and stroke width in place of the
        // image fields.
        var canvasObjectsQuery = context.RectangleCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Remove all canvas objects that are no longer on the template
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));
        // An existing rectangle row is kept only if some model has its Id. For example, rows R1
        // and R2 with models R2 and R3 delete R1, update R2 and create R3.
        context.RectangleCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // The deletes are written before the list is read again, so the second query returns only
        // the rows that are left.
        await context.SaveChangesAsync();

        // Query again just in case something has changed
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        // Add or update the canvas objects
        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // The lookup searches the list read after the deletes, and the match is by Id only.
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

            // If the canvas object doesn't already exist create a new one
            if (canvasObject == null)
            {
                // The new entity keeps the model's Id, so the editor and the database refer to the
                // same rectangle by one key.
                canvasObject = new RectangleCanvasObject
                {
                    Id = canvasObjectModel.Id,
                };

                context.RectangleCanvasObjects.Add(canvasObject);
            }

            // Update properties
            canvasObject.TemplateId = templateId;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;
            // The colours and stroke width are assigned from the model on both the create path and
            // the update path, the same as the placement fields above.
            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;

            // Save the changes to the canvas object if they changed
            await context.SaveChangesAsync();
        }
    }
}

/// <summary>
/// Default <see cref="IAppAssetProvider"/> backed by Avalonia's AssetLoader,
/// using the app's custom URI scheme for resources embedded under the app package.
/// </summary>
public sealed class AvaloniaAppAssetProvider : IAppAssetProvider
{
    public Stream Open(string relativePath) =>
        Avalonia.Platform.AssetLoader.Open(new Uri("avares://rallezo/" + relativePath.TrimStart('/')));
}
