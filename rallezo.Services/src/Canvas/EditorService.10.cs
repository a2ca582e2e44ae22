/*
 * Reads one saved page-layout element by its Guid and returns it as an editor model: an image, a
 * part-instruments text block or a part-numbers text block. All three methods follow the same
 * path. Each opens a short-lived database context from the factory, filters the matching table on
 * Id, and projects the row straight into the model inside the query. They share no state between
 * calls, so they can be called in any order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    public async Task<ImageCanvasObjectModel> GetImageCanvasObject(Guid id)
    {
        // Each call gets its own context, and `await using` disposes it when the method returns,
        // so no tracked entities outlive the call.
        await using var context = _contextFactory.CreateDbContext();
        // Because the Select runs inside the query, only the listed columns are read and no entity
        // is tracked. The mapping also renames fields, for example RelativeXMm becomes
        // RelativeXMillimeters.
        var canvasObject = await context.ImageCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco => new ImageCanvasObjectModel
            {
                Id = tco.Id,
                IsButtonDefault = tco.IsButtonDefault,
                RelativeXMillimeters = tco.RelativeXMm,
                RelativeYMillimeters = tco.RelativeYMm,
                WidthMillimeters = tco.WidthMm,
                HeightMillimeters = tco.HeightMm,
                PagesToAddTo = tco.PagesToAddTo,
                PositionAnchor = tco.PositionAnchor,
                ImageData = tco.ImageData,
                ImageContentType = tco.ImageContentType,
                ImageFileName = tco.ImageFileName,
                FileScope = tco.FileScope
            })
            .FirstOrDefaultAsync();
        // FirstOrDefaultAsync yields null when no row has this id, so callers receive null rather
        // than an exception.
        return canvasObject;
    }
    
    public async Task<PartInstrumentsCanvasObjectModel> GetPartInstrumentsCanvasObject(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Same shape as the image query, but it carries text formatting instead of image data, and
        // the entity's FontHexColor fills the model's HexColor.
        var canvasObject = await context.PartInstrumentsCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco => new PartInstrumentsCanvasObjectModel
            {
                Id = tco.Id,
                IsButtonDefault = tco.IsButtonDefault,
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
                FileScope = tco.FileScope
            })
            .FirstOrDefaultAsync();
        return canvasObject;
    }
    
    public async Task<PartNumbersCanvasObjectModel> GetPartNumbersCanvasObject(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Identical to the part-instruments projection except for one extra field,
        // IncludeQuantityPerAsemblyInCategory, copied as it stands.
        var canvasObject = await context.PartNumbersCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco => new PartNumbersCanvasObjectModel()
            {
                Id = tco.Id,
                IsButtonDefault = tco.IsButtonDefault,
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
                FileScope = tco.FileScope,
                IncludeQuantityPerAsemblyInCategory = tco.IncludeQuantityPerAsemblyInCategory
            })
            .FirstOrDefaultAsync();
        // Returns null when the id matches no row.
        return canvasObject;
    }
}
