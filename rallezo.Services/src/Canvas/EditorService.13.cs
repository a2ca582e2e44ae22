/*
 * Reads single canvas objects by Id, and replaces the full set of image, rectangle, text and
 * work-details objects that belong to one template. Each public read opens its own context from
 * the factory and projects the matching row into a model inside the query. It returns null when no
 * row has that Id. The private writers work on a context that the caller supplies and keeps
 * ownership of. Each writer loads the template's rows, deletes those whose Id is missing from the
 * incoming models, reloads, then updates matching rows or inserts new ones, saving after each
 * model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Infrastructure.Services.EmailAndEmailGiver;
using rallezo.Services.Editor.Models;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    /// <summary>
    /// Source of a fresh ApplicationDbContext for every public read, so reads share no tracked
    /// entities with each other or with the context handed to the private writers.
    /// </summary>
    private IDbContextFactory<ApplicationDbContext> _contextFactory;
    private ILogger<EditorService> _logger;

    /// <summary>
    /// Both dependencies are stored as given; nothing here checks them for null.
    /// </summary>
    public EditorService(IDbContextFactory<ApplicationDbContext> contextFactory,
                         ILogger<EditorService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Despite the general return type, the query only looks at TextCanvasObjects, so an Id that
    /// belongs to an image, rectangle or other kind yields null. CanvasObjectModel.FromEntity sits
    /// in the final projection, which EF Core evaluates on the client after the row is fetched.
    /// </summary>
    public async Task<CanvasObjectModel> GetCanvasObjectModelByIdAsync(Guid id)
    {
        // "using var" disposes the context when the method returns, after the awaited query has
        // completed, so the returned model is not tied to a live context.
        using var context = _contextFactory.CreateDbContext();

        return await context.TextCanvasObjects.Where(co => co.Id == id).Select(co => CanvasObjectModel.FromEntity(co)).FirstOrDefaultAsync();
    }

    public async Task<TextCanvasObjectModel> GetTextCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Projecting inside Select fetches only the listed columns and tracks no entity. The
        // projection also renames columns: FontHexColor becomes HexColor and the Mm columns become
        // the Millimeters properties.
        return await context.TextCanvasObjects.Where(co => co.Id == id).Select(tco => new TextCanvasObjectModel
        {
            Id = tco.Id,

            Font = tco.Font,
            FontSize = tco.FontSize,
            HexColor = tco.FontHexColor,
            IsBold = tco.IsBold,
            IsItalic = tco.IsItalic,
            TextAlignment = tco.TextAlignment,

            RelativeXMillimeters = tco.RelativeXMm,
            RelativeYMillimeters = tco.RelativeYMm,
            WidthMillimeters = tco.WidthMm,
            HeightMillimeters = tco.HeightMm,

            PagesToAddTo = tco.PagesToAddTo,
            PositionAnchor = tco.PositionAnchor,

            Text = tco.Text,
            FileScope = tco.FileScope
        }).FirstOrDefaultAsync();
    }

    public async Task<PartInstrumentsCanvasObjectModel> GetPartInstrumentsCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Same font, layout and placement columns and renaming as the text read, with TextTemplate
        // in place of Text.
        return await context.PartInstrumentsCanvasObjects.Where(co => co.Id == id).Select(tco => new PartInstrumentsCanvasObjectModel
        {
            Id = tco.Id,

            Font = tco.Font,
            FontSize = tco.FontSize,
            HexColor = tco.FontHexColor,
            IsBold = tco.IsBold,
            IsItalic = tco.IsItalic,
            TextAlignment = tco.TextAlignment,

            RelativeXMillimeters = tco.RelativeXMm,
            RelativeYMillimeters = tco.RelativeYMm,
            WidthMillimeters = tco.WidthMm,
            HeightMillimeters = tco.HeightMm,

            PagesToAddTo = tco.PagesToAddTo,
            PositionAnchor = tco.PositionAnchor,

            TextTemplate = tco.TextTemplate,
            FileScope = tco.FileScope
        }).FirstOrDefaultAsync();
    }

    public async Task<PartNumbersCanvasObjectModel> GetPartNumbersCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Reads the same columns as the part-instruments query, but from the
        // PartNumbersCanvasObjects table.
        return await context.PartNumbersCanvasObjects.Where(co => co.Id == id).Select(tco => new PartNumbersCanvasObjectModel
        {
            Id = tco.Id,

            Font = tco.Font,
            FontSize = tco.FontSize,
            HexColor = tco.FontHexColor,
            IsBold = tco.IsBold,
            IsItalic = tco.IsItalic,
            TextAlignment = tco.TextAlignment,

            RelativeXMillimeters = tco.RelativeXMm,
            RelativeYMillimeters = tco.RelativeYMm,
            WidthMillimeters = tco.WidthMm,
            HeightMillimeters = tco.HeightMm,

            PagesToAddTo = tco.PagesToAddTo,
            PositionAnchor = tco.PositionAnchor,

            TextTemplate = tco.TextTemplate,
            FileScope = tco.FileScope
        }).FirstOrDefaultAsync();
    }

    public async Task<WorkDetailsCanvasObjectModel> GetWorkDetailsCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Maps the shared font, layout and page-placement columns plus FileScope; no text column
        // is read by this projection.
        return await context.WorkDetailsCanvasObjects.Where(co => co.Id == id).Select(wco => new WorkDetailsCanvasObjectModel
        {
            Id = wco.Id,

            Font = wco.Font,
            FontSize = wco.FontSize,
            HexColor = wco.FontHexColor,
            IsBold = wco.IsBold,
            IsItalic = wco.IsItalic,
            TextAlignment = wco.TextAlignment,

            RelativeXMillimeters = wco.RelativeXMm,
            RelativeYMillimeters = wco.RelativeYMm,
            WidthMillimeters = wco.WidthMm,
            HeightMillimeters = wco.HeightMm,

            PagesToAddTo = wco.PagesToAddTo,
            PositionAnchor = wco.PositionAnchor,

            FileScope = wco.FileScope
        }).FirstOrDefaultAsync();
    }

    public async Task<ImageCanvasObjectModel> GetImageCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // No font columns here; besides layout and placement, the model receives the stored image
        // data with its file name and content type.
        return await context.ImageCanvasObjects.Where(co => co.Id == id).Select(ico => new ImageCanvasObjectModel
        {
            Id = ico.Id,

            RelativeXMillimeters = ico.RelativeXMm,
            RelativeYMillimeters = ico.RelativeYMm,
            WidthMillimeters = ico.WidthMm,
            HeightMillimeters = ico.HeightMm,

            PagesToAddTo = ico.PagesToAddTo,
            PositionAnchor = ico.PositionAnchor,

            ImageData = ico.ImageData,
            ImageFileName = ico.ImageFileName,
            ImageContentType = ico.ImageContentType,
            FileScope = ico.FileScope
        }).FirstOrDefaultAsync();
    }

    public async Task<RectangleCanvasObjectModel> GetRectangleCanvasObjectModelByIdAsync(Guid id)
    {
        using var context = _contextFactory.CreateDbContext();

        // Rectangles carry no font fields; besides layout, the model gets the button-default flag,
        // the fill and stroke colors and the stroke width.
        return await context.RectangleCanvasObjects.Where(rco => rco.Id == id).Select(rco => new RectangleCanvasObjectModel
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

    /// <summary>
    /// Makes the template's image objects match canvasObjectModels by Id. Example: stored A, B, C
    /// and models B, C, D gives A deleted, B and C overwritten from their models, and D inserted
    /// with the model's Id. An empty sequence deletes every image object of the template.
    /// canvasObjectModels is enumerated once per stored row during deletion and again in the loop,
    /// so a lazily built sequence runs each time.
    /// </summary>
    private async Task UpdateOrCreateImageCanvasObjectsAsync(ApplicationDbContext context,
                                                              IEnumerable<ImageCanvasObjectModel> canvasObjectModels,
                                                              Guid templateId)
    {
        // Kept as an unexecuted query so it can run twice, once before and once after the
        // deletions.
        var canvasObjectsQuery = context.ImageCanvasObjects.Where(co => co.TemplateId == templateId);
        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // delete dropped image canvas objects
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));
        // RemoveRange enumerates the deferred Where at this point; the rows are only marked
        // deleted until the SaveChangesAsync below sends the deletes.
        context.ImageCanvasObjects.RemoveRange(canvasObjectsToDelete);
        // Commits the deletes before the reload and before any insert made in the loop.
        await context.SaveChangesAsync();

        // The reload returns the surviving rows, which this context already tracks, so the loop
        // edits those tracked instances. The list is fixed from here on, and rows added in the
        // loop never appear in it.
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            // Matching is by Id, and only among this template's rows. A model whose Id exists
            // under another template is not found here and takes the insert path. Two models
            // sharing an Id both take the insert path, and EF Core refuses to track a second
            // instance with a key it already tracks.
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);
            if (canvasObject == null)
            {
                // The new entity takes the model's Id rather than a generated one, so a later call
                // with the same model finds this row and updates it.
                canvasObject = new ImageCanvasObject
                {
                    Id = canvasObjectModel.Id
                };
                context.ImageCanvasObjects.Add(canvasObject);
            }

            // Set for new and found rows alike; for found rows it already equals templateId.
            canvasObject.TemplateId = templateId;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;

            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;

            canvasObject.ImageData = canvasObjectModel.ImageData;
            canvasObject.ImageFileName = canvasObjectModel.ImageFileName;
            canvasObject.ImageContentType = canvasObjectModel.ImageContentType;

            // One save per model means one round trip each. If a later save throws, the changes
            // for earlier models have already been sent.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same delete, reload and upsert sequence as the image writer, limited to the template's
    /// rectangle objects.
    /// </summary>
    private async Task UpdateOrCreateRectangleCanvasObjectsAsync(ApplicationDbContext context,
                                                              IEnumerable<RectangleCanvasObjectModel> canvasObjectModels,
                                                              Guid templateId)
    {
        var canvasObjectsQuery = context.RectangleCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // delete dropped rectangle canvas objects
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));
        // Marks the rectangles whose Id is absent from the models; the save below sends the
        // deletes before the reload.
        context.RectangleCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        // Reload after the deletes; inserts made in the loop below are not added to this list.
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);
            if (canvasObject == null)
            {
                // Inserted with the model's Id, so the next call updates it instead of inserting
                // again.
                canvasObject = new RectangleCanvasObject
                {
                    Id = canvasObjectModel.Id
                };
                context.RectangleCanvasObjects.Add(canvasObject);
            }

            canvasObject.TemplateId = templateId;
            canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
            canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
            canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
            canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;

            canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
            canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
            canvasObject.FileScope = canvasObjectModel.FileScope;

            // Fill color, stroke color and stroke width are the fields specific to rectangles;
            // they are copied after the layout fields.
            canvasObject.FillHexColor = canvasObjectModel.FillHexColor;
            canvasObject.StrokeHexColor = canvasObjectModel.StrokeHexColor;
            canvasObject.StrokeWidth = canvasObjectModel.StrokeWidth;

            // Saved per model, as in the image writer.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same sequence for text objects; the model's HexColor is stored in FontHexColor, mirroring
    /// the rename made by the text read.
    /// </summary>
    private async Task UpdateOrCreateTextCanvasObjectsAsync(ApplicationDbContext context,
                                                                IEnumerable<TextCanvasObjectModel> canvasObjectModels,
                                                                Guid templateId)
    {
        var canvasObjectsQuery = context.TextCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // delete dropped text canvas objects
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));
        // Deletes text objects of this template that the models no longer list; an empty model
        // sequence removes all of them.
        context.TextCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        // Reload after the deletes so the lookup below only sees surviving, tracked rows.
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);
            if (canvasObject == null)
            {
                // Insert path for models without a stored row in this template, keyed by the
                // model's Id.
                canvasObject = new TextCanvasObject
                {
                    Id = canvasObjectModel.Id
                };
                context.TextCanvasObjects.Add(canvasObject);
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

            // Text is the only field specific to text objects; everything above it is the shared
            // font, layout and placement set.
            canvasObject.Text = canvasObjectModel.Text;

            // Saved per model, as in the other writers.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Same sequence for work-details objects: shared font, layout and placement fields are
    /// written, then TextTemplate from the model.
    /// </summary>
    private async Task UpdateOrCreateWorkDetailsCanvasObjectsAsync(ApplicationDbContext context,
                                                                IEnumerable<WorkDetailsCanvasObjectModel> canvasObjectModels,
                                                                Guid templateId)
    {
        var canvasObjectsQuery = context.WorkDetailsCanvasObjects.Where(co => co.TemplateId == templateId);

        var canvasObjects = await canvasObjectsQuery.ToListAsync();

        // delete dropped work details canvas objects
        var canvasObjectsToDelete = canvasObjects.Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));
        // Removes work-details objects of this template whose Id is absent from the models.
        context.WorkDetailsCanvasObjects.RemoveRange(canvasObjectsToDelete);
        await context.SaveChangesAsync();

        // Reload after the deletes; rows inserted in the loop below are not added to this list.
        canvasObjects = await canvasObjectsQuery.ToListAsync();

        foreach (var canvasObjectModel in canvasObjectModels)
        {
            var canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);
            if (canvasObject == null)
            {
                // Inserted with the model's Id so the next call updates it instead of inserting
                // again.
                canvasObject = new WorkDetailsCanvasObject
                {
                    Id = canvasObjectModel.Id
                };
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

            // TextTemplate is the only field specific to work-details objects in this writer.
            canvasObject.TextTemplate = canvasObjectModel.TextTemplate;

            // Saved per model, so a failure on a later model leaves earlier models' changes
            // already sent.
            await context.SaveChangesAsync();
        }
    }
}
