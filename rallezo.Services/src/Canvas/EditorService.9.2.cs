/*
 * Loads one work-details canvas object by id and returns it as a WorkDetailsCanvasObjectModel, or
 * null when no row has that id. Nothing is written back to the database.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Shared.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    public async Task<WorkDetailsCanvasObjectModel?> UpdateWorkDetailsCanvasObject(Guid id)
    {
        // A fresh context comes from the factory on each call and is disposed when the method
        // returns. The Select is translated into the query, so only the listed columns are read.
        // The millimeter columns pass through the model's setters into its Length fields.
        using var dbContext = _contextFactory.CreateDbContext();
        return await dbContext.WorkDetailsCanvasObjects
            .Where(tco => tco.Id == id)
            .Select(tco => new WorkDetailsCanvasObjectModel
            {
                Id = tco.Id,
                TextTemplate = tco.TextTemplate,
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
            }).FirstOrDefaultAsync();
    }
}
