/*
 * Reads canvas template types, canvas templates and image canvas objects from the database and
 * projects them into service models. Each method creates its own context from the factory and
 * awaits the materialized result before the context is disposed. Callers therefore receive arrays
 * or a single model, with no state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using rallezo.Services.Canvas.Interfaces;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Domain.Entities;

namespace rallezo.Services.Canvas
{

    public partial class EditorService : IEditorService
    {
        public async Task<IEnumerable<CanvasTemplateTypeModel>> GetAllCanvasTemplateTypes()
        {
            using var dbContext = _contextFactory.CreateDbContext();

            // Sorting runs after the projection on the model's Name, so types come back in
            // alphabetical order.
            return await dbContext.CanvasTemplateTypes
                .Select(ctt => new CanvasTemplateTypeModel
                {
                    Id = ctt.Id,
                    Name = ctt.Name
                })
                .OrderBy(ctt => ctt.Name)
                .ToArrayAsync();
        }

        /// <summary>
        /// Each filter is added only when its argument is non-null, so passing all nulls returns
        /// every template. A non-null but empty ids collection matches no template at all.
        /// </summary>
        public async Task<IEnumerable<CanvasTemplateModel>> GetAllCanvasTemplates(IEnumerable<Guid> ids, PageType? pageType, bool? isMandatory, bool? isInUse)
        {
            using var dbContext = _contextFactory.CreateDbContext();

            var query = dbContext.CanvasTemplates.AsQueryable();

            if (ids != null)
                query = query.Where(ct => ids.Contains(ct.Id));

            if (pageType.HasValue)
                query = query.Where(ct => ct.Type == pageType);

            if (isMandatory.HasValue)
                query = query.Where(ct => ct.IsMandatory == isMandatory);

            if (isInUse.HasValue)
                query = query.Where(ct => ct.IsInUse == isInUse);

            // Templates come back with the highest DisplayIndex first. AsSplitQuery loads the
            // nested CanvasObjects collection in a separate query, rather than one joined result
            // that repeats each template's columns for every object.
            return await query
                .Select(ct => new CanvasTemplateModel
                {
                    Id = ct.Id,
                    DisplayIndex = ct.DisplayIndex,
                    DisplayName = ct.DisplayName,
                    IsMandatory = ct.IsMandatory,
                    IsInUse = ct.IsInUse,
                    CanAddRemoveObjects = ct.CanAddRemoveObjects,
                    IsEditable = ct.IsEditable,
                    Type = ct.Type,
                    TemplateType = ct.TemplateType != null ? new CanvasTemplateTypeModel{Name = ct.TemplateType.Name, Id = ct.TemplateType.Id} : null,
                    CanvasObjects = ct.CanvasObjects.Select(co => CanvasObjectModel.FromEntity(co)),
                })
                .OrderByDescending(ct => ct.DisplayIndex)
                .AsSplitQuery()
                .ToArrayAsync();
        }

        public async Task<ImageCanvasObjectModel> GetCanvasImageObjectById(Guid id)
        {
            using var dbContext = _contextFactory.CreateDbContext();

            // Returns null when no image object has the given id.
            return await dbContext.CanvasImageObjects
                .Where(co => co.Id == id)
                .Select(co => ImageCanvasObjectModel.FromEntity(co))
                .FirstOrDefaultAsync();
        }
    }
}
