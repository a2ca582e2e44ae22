/*
 * Loads one canvas object of one of three kinds (part numbers, text or work details) by its id and
 * copies its stored settings into an editor model. Each method creates its own database context
 * from the factory shared by the partial class and disposes it when the method ends. Each runs a
 * single query filtered by id, with the projection built into the query. An id with no matching
 * row yields null rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    /// <summary>
    /// Returns null when no part-numbers object matches. Entity columns such as FontHexColor and
    /// RelativeXMm map to model properties named HexColor and RelativeXMillimeters, and the values
    /// are copied as they are.
    /// </summary>
    public async Task<PartNumbersCanvasObjectModel?> GetPartNumbersObjectAsync(Guid id)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        // The context is disposed only after the awaited query completes, because the using
        // declaration lasts until the method returns.
        return await context.PartNumbersCanvasObjects
        .Where(tco => tco.Id == id)
        .Select(tco => new PartNumbersCanvasObjectModel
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
            TotalStyle = tco.TotalStyle,
            IsDeskNumber = tco.IsDeskNumber,
            FileScope = tco.FileScope,
            FractionBarDisplayType = tco.FractionBarDisplayType
        })
        .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Unlike the part-numbers model, this one carries the Text string and has no TotalStyle,
    /// IsDeskNumber or FractionBarDisplayType.
    /// </summary>
    public async Task<TextCanvasObjectModel?> GetTextObjectAsync(Guid id)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        return await context.TextCanvasObjects
        .Where(tco => tco.Id == id)
        .Select(tco => new TextCanvasObjectModel
        {
            Id = tco.Id,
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
        })
        .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Adds DetailType and IsOpalSyntax to the common position, font and scope fields.
    /// </summary>
    public async Task<WorkDetailsCanvasObjectModel?> GetWorkDetailsObjectAsync(Guid id)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        // FirstOrDefaultAsync takes the first row the filter matches, and gives null when there is
        // none.
        return await context.WorkDetailsCanvasObjects
        .Where(tco => tco.Id == id)
        .Select(tco => new WorkDetailsCanvasObjectModel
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
            DetailType = tco.DetailType,
            IsOpalSyntax = tco.IsOpalSyntax,
            FileScope = tco.FileScope
        })
        .FirstOrDefaultAsync();
    }
}
