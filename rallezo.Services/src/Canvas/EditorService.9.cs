/*
 * Holds the database context factory, the binary file service and the object caches. Loads one
 * template with its objects either from the template cache or from a fresh database context.
 */
using ReactiveUI;
using Splat;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.ViewModels;
using rallezo.Infrastructure.Interfaces.Render;
using rallezo.Services.ExtentionMethods;
using rallezo.Services.Interfaces;
using rallezo.Services.Reception;
using rallezo.Services.Tray;
using System.Data;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DrawingImage = System.Drawing.Image;
using rallezo.Infrastructure.Interfaces.Infused;
using rallezo.Core.Constants.Settings;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Canvas.ExtentionMethods;
using System.Collections.Immutable;
using System.Linq.Expressions;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    #region Region Constructor
    /// <summary>
    /// The caches are resolved from the Splat locator, not injected, so they must be registered
    /// before this constructor runs or GetRequiredService throws.
    /// </summary>
    public EditorService(IDbContextFactory<ApplicationDbContext> contextFactory, IBinaryFileService binaryFileService)
    {
        _binaryFileService = binaryFileService;
        _contextFactory = contextFactory;
        _canvasTemplatesCache = Splat.Locator.Current.GetRequiredService<IObjectsCache<CanvasTemplate>>();
        _canvasObjectsCache = Splat.Locator.Current.GetRequiredService<IObjectsCache<CanvasObject>>();
    }

    #endregion

    #region Data related methods
    public async Task<CanvasTemplate> GetTemplateWithObjectsByIdAsync(Guid id, bool checkCache = true)
    {
        try
        {
            CanvasTemplate? t;

            // With checkCache false the database is always read, even for a cached template.
            // Otherwise a cached entry is returned as is, and only a miss queries the database.
            if (!checkCache)
            {
                t = await GetTemplateWithObjectsByIdFromDatabase(id);
            }
            else
            {
                t = _canvasTemplatesCache.Keys.Contains(id) ?
                _canvasTemplatesCache.Lookup(id).Value : await GetTemplateWithObjectsByIdFromDatabase(id);
            }

            // A template missing from both sources gives null here.
            return t;
        }
        #region Catch Block
        catch (Exception ex)
        {
            ex.Log(Serilog.Events.LogEventLevel.Error, false);
            // Every failure is logged and rethrown as a DataException that keeps the original as
            // its inner exception.
            throw new DataException("Cannot retrieve canvas templates.", ex);
        }
        #endregion
    }
    #endregion

    #region Private methods
    private async Task<CanvasTemplate?> GetTemplateWithObjectsByIdFromDatabase(Guid? id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // CanvasObjects is included twice because each path reaches a different derived type:
        // image objects with their file record and its thumbnail, and text blocks with their data
        // binding. A null id matches no row and gives null.
        return await context.CanvasTemplates.Include(lo => lo.CanvasObjects)
            .ThenInclude(co => ((ImageCanvasObject)co).Record)
            .ThenInclude(r => ((ImageFileRecord)r).Thumbnail)
            .Include(lo => lo.CanvasObjects)
            .ThenInclude(co => ((TextBlockCanvasObject)co).DataBinding)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == id);
    }
    #endregion
}
