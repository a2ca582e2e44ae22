/*
 * Reads page templates and template categories from the database and maps them into editor models.
 * Every method opens its own short-lived database context, runs one projection query and returns
 * fully loaded results. No state is shared between calls, and no calls need to come in any order.
 * Templates carry their category, or null when a template has none, plus their objects converted
 * through CanvasObjectModel.FromEntity.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    #region Get

    public async Task<CanvasTemplateModel?> GetCanvasTemplateAsync(Guid id)
    {
        // The context is created per call and disposed when the method returns, so the query must
        // be fully awaited before that happens.
        await using var context = _contextFactory.CreateDbContext();

        // FirstOrDefaultAsync yields null when no template has this id. AsSplitQuery makes Entity
        // Framework load the object collection in a separate SQL query rather than one joined
        // result that repeats template columns for every object.
        var template = await context.CanvasTemplates
            .Where(ct => ct.Id == id)
            .Select(ct => new CanvasTemplateModel
            {
                Id               = ct.Id,
                DisplayIndex     = ct.DisplayIndex,
                DisplayName      = ct.DisplayName,
                IsMandatory      = ct.IsMandatory,
                IsInUse          = ct.IsInUse,
                CanAddRemoveObjects = ct.CanAddRemoveObjects,
                IsEditable       = ct.IsEditable,
                Type             = ct.Type,
                TemplateType     = ct.TemplateType == null ? null : new ()
                {
                    Name = ct.TemplateType.Name,
                    Id   = ct.TemplateType.Id
                },
                CanvasObjects    = ct.CanvasObjects.Select(co => CanvasObjectModel.FromEntity(co)),
            })
            .AsSplitQuery()
            .FirstOrDefaultAsync();

        return template;
    }

    public async Task<IEnumerable<CanvasTemplateTypeModel>> GetCanvasTemplateTypesAsync()
    {
        await using var context = _contextFactory.CreateDbContext();

        // The sort runs in the database on the projected Name, so categories come back
        // alphabetically.
        return await context.CanvasTemplateTypes
            .Select(ctt => new CanvasTemplateTypeModel
            {
                Id   = ctt.Id,
                Name = ctt.Name
            })
            .OrderBy(ctt => ctt.Name)
            .ToArrayAsync();
    }

    #endregion Get

    public async Task<IEnumerable<CanvasTemplateModel>> GetCanvasTemplatesAsync(
        IEnumerable<Guid>? ids = null,
        PageType? pageType = null,
        bool? isMandatory = null,
        bool? isInUse = null)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Each non-null argument adds one AND filter and a null argument leaves that column
        // unfiltered. For example, ids null and isInUse true returns every in-use template. An
        // empty ids list matches nothing.
        IQueryable<CanvasTemplate> query = context.CanvasTemplates;

        if (ids is not null)
            query = query.Where(ct => ids.Contains(ct.Id));

        if (pageType is not null)
            query = query.Where(ct => ct.Type == pageType);

        if (isMandatory is not null)
            query = query.Where(ct => ct.IsMandatory == isMandatory);

        if (isInUse is not null)
            query = query.Where(ct => ct.IsInUse == isInUse);

        // No ordering is applied, so rows arrive in whatever order the database returns them.
        var results = await query
            .Select(ct => new CanvasTemplateModel
            {
                Id                  = ct.Id,
                DisplayIndex        = ct.DisplayIndex,
                DisplayName         = ct.DisplayName,
                IsMandatory         = ct.IsMandatory,
                IsInUse             = ct.IsInUse,
                CanAddRemoveObjects = ct.CanAddRemoveObjects,
                IsEditable          = ct.IsEditable,
                Type                = ct.Type,
                TemplateType        = ct.TemplateType == null ? null : new()
                {
                    Name = ct.TemplateType.Name,
                    Id   = ct.TemplateType.Id
                },
                CanvasObjects       = ct.CanvasObjects.Select(co => CanvasObjectModel.FromEntity(co))
            })
            .AsSplitQuery()
            .ToArrayAsync();

        return results;
    }
}
