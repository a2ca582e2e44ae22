/*
 * Reads one stored overlay item by its Guid and copies its columns into an editor model, with one
 * method for each item kind. Each method opens its own short-lived database context, runs a single
 * filtered projection query and disposes the context before returning. The calls share no state,
 * so they can run in any order or at the same time.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    public async Task<TextCanvasObjectModel?> GetTextModelAsync(Guid id)
    {
        // A fresh context from the factory keeps each call apart from any other context's change
        // tracker. Await using disposes it asynchronously, even when the query throws.
        await using var context = _contextFactory.CreateDbContext();
        
        // The Select runs as SQL, so only the listed columns are fetched and no entity is tracked.
        // FirstOrDefaultAsync gives null when no row has this id. Stored names differ from model
        // names, so FontHexColor fills HexColor and RelativeXMm fills RelativeXMillimeters.
        return await context.TextCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco=>new TextCanvasObjectModel
            {
                Id=tco.Id,
                Text = tco.Text,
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
            }).FirstOrDefaultAsync();
    }
    public async Task<PartNumbersCanvasObjectModel?> GetPartNumbersModelAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();
        
        // The query has the same shape as the text query, with Text dropped and the part-number
        // settings TotalStyle, IsDeskNumber and FractionBarDisplayType added. A missing id again
        // yields null.
        return await context.PartNumbersCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco=>new PartNumbersCanvasObjectModel
            {
                Id=tco.Id,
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
                
                TotalStyle = tco.TotalStyle,
                IsDeskNumber = tco.IsDeskNumber,
                FileScope=tco.FileScope,
                FractionBarDisplayType = tco.FractionBarDisplayType

            }).FirstOrDefaultAsync();
    }
    public async Task<WorkDetailsCanvasObjectModel?> GetWorkDetailsModelAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();
        
        // The work-detail query maps the shared formatting, position, size, page and scope
        // columns. It adds WorkDetail, TimeLocation and TimeType, and returns null for an unknown
        // id.
        return await context.WorkDetailsCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco=>new WorkDetailsCanvasObjectModel
            {
                Id=tco.Id,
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
                
                FileScope=tco.FileScope,
                WorkDetail = tco.WorkDetail,
                TimeLocation = tco.TimeLocation,
                TimeType = tco.TimeType

            }).FirstOrDefaultAsync();
    }
}
