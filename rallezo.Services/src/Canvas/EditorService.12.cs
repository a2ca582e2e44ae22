/*
 * Reads one stored text overlay by id into an editor model, including its text, font styling,
 * millimetre size and position, anchor, target pages and file scope. It also opens files bundled
 * with the app through Avalonia's asset loader.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Infrastructure.Services;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    public async Task<WorkDetailsCanvasObjectModel?> GetWorkDetailsCanvasObjectAsync(Guid id)
    {
        // Each call creates its own context from the factory, and that context is disposed after
        // the awaited query completes.
        using var context = _contextFactory.CreateDbContext();
        // The projection runs in the query, so only the listed columns are read, and
        // FirstOrDefaultAsync returns null when no row has the id.
        return await context.WorkDetailsCanvasObjects.Where(tco => tco.Id == id).Select(tco => new WorkDetailsCanvasObjectModel 
        {
            Id = tco.Id, 
            TextTemplate = tco.TextTemplate, IsButtonDefault = tco.IsButtonDefault,
            Font = tco.Font, FontSize = tco.FontSize, HexColor = tco.FontHexColor, IsBold = tco.IsBold, IsItalic = tco.IsItalic, 
            TextAlignment = tco.TextAlignment, RelativeXMillimeters = tco.RelativeXMm, RelativeYMillimeters = tco.RelativeYMm, 
            WidthMillimeters = tco.WidthMm, HeightMillimeters = tco.HeightMm, PagesToAddTo = tco.PagesToAddTo, 
            PositionAnchor = tco.PositionAnchor, FileScope = tco.FileScope
        }).FirstOrDefaultAsync();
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
