/*
 * Reads page templates and template thumbnails for the editor. The list query builds one EF Core
 * query in which each null argument leaves its filter out, projects the rows into view models, and
 * materialises them before its short-lived context is disposed. The thumbnail lookup finds the
 * image object flagged as a thumbnail in a template, loads its bytes through the binary file
 * service, and returns them in a new model as a base64 data URI.
 */
using System.Drawing;
using Microsoft.EntityFrameworkCore;
using rallezo.Core.Constants;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using System.Linq.Expressions;

namespace rallezo.Services.Canvas;

public partial class EditorService
{
    #region Template management methods

    /// <summary>
    /// The filters combine with AND. A non-null but empty ids collection matches no template and
    /// yields an empty array. Results are sorted by DisplayIndex from highest to lowest, so indexes
    /// 5, 2 and 9 come back as 9, 5, 2.
    /// </summary>
    public async Task<IEnumerable<CanvasTemplateModel>> GetAllAsCanvasTemplateModelAsync(IEnumerable<Guid>? ids = null, PageType? pageType = null, bool? isMandatory = null, bool? isInUse = null)
    {
        using var context = _contextFactory.CreateDbContext();

        var query = context.CanvasTemplates.AsQueryable();

        if (ids != null)
            query = query.Where(ct => ids.Contains(ct.Id));

        if (pageType != null)
            query = query.Where(ct => (int?)ct.Type == (int?)pageType);

        if (isMandatory != null)
            query = query.Where(ct => ct.IsMandatory == isMandatory);

        if (isInUse != null)
            query = query.Where(ct => ct.IsInUse == isInUse);

        // ToArrayAsync runs the query while the context is still alive, since enumerating a
        // deferred query after the using scope disposes it would throw. AsSplitQuery loads
        // templates and their objects in separate SQL statements.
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
                TemplateType = ct.TemplateType == null ? null : new CanvasTemplateTypeModel
                {
                    Name = ct.TemplateType.Name,
                    Id = ct.TemplateType.Id
                },
                CanvasObjects = ct.CanvasObjects.Select(co => CanvasObjectModel.FromEntity(co))
            })
            .OrderByDescending(ct => ct.DisplayIndex)
            .AsSplitQuery()
            .ToArrayAsync();
    }
    public async Task<ImageCanvasObjectModel> GetThumbnailByTemplateIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Only rows for this template flagged IsThumbnail match. With no ordering, which one is
        // returned when several match is not fixed. When nothing matches,
        // ArgumentOutOfRangeException is thrown.
        var imageRecord = (ImageCanvasObject)await context.CanvasObjects
            .Include(co => ((ImageCanvasObject)co).Record)
            .Where(co => co.CanvasTemplateId == id && ((ImageCanvasObject)co).IsThumbnail == true).FirstOrDefaultAsync() ?? throw new ArgumentOutOfRangeException($"There is no canvas image with Id: {id}");
        var imageRecordInBytes = (await _binaryFileService.GetFileAsync((rallezo.Domain.Entities.FileRecord)imageRecord.Record)).Bytes ?? throw new ArgumentNullException("Not found record with assigned binary file");

        // The model gets a new random Id on every call rather than the stored object's id, and the
        // bytes are embedded as a PNG data URI.
        return new ImageCanvasObjectModel
        {
            Id = Guid.NewGuid(),
            Name = imageRecord.Name,
            Left = imageRecord.Left,
            Top = imageRecord.Top,
            Width = imageRecord.Width,
            Height = imageRecord.Height,
            Source = $"data:image/png;base64,{Convert.ToBase64String(imageRecordInBytes)}",
            ContentAlignment = imageRecord.ContentAlignment,
            IsEditable = imageRecord.IsEditable,
            IsAlignmentChangeable = imageRecord.IsAlignmentChangeable,
            IsDeletable = imageRecord.IsDeletable,
            IsPositionChangeable = imageRecord.IsPositionChangeable,
            IsSizeChangeable = imageRecord.IsSizeChangeable,
            IsVisible = imageRecord.IsVisible,
            IsContentVisible = imageRecord.IsContentVisible,
            IsFixedToArea = imageRecord.IsFixedToArea,
            KeepAspectRatio = imageRecord.KeepAspectRatio,
            Opacity = imageRecord.Opacity,
            Angle = imageRecord.Angle,
            OriginalWidth = imageRecord.OriginalWidth,
            OriginalHeight = imageRecord.OriginalHeight,
            IsThumbnail = imageRecord.IsThumbnail,
        };
    }
    #endregion
}
