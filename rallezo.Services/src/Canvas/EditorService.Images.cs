/*
 * Builds an editor image model for one stored canvas object. It loads the object with its file
 * record, fetches the file bytes through the binary file service, and embeds them in a base64 data
 * URI.
 */
using System.Drawing;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService
{
    public async Task<ImageCanvasObjectModel> GetImageCanvasObjectModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        // The result is cast to ImageCanvasObject, so an id that belongs to another object type
        // throws InvalidCastException. A missing id throws ArgumentNullException.
        var imageRecord = (ImageCanvasObject)await context.CanvasObjects
            .Include(co => ((ImageCanvasObject)co).Record)
            .Where(co => co.Id == id).FirstOrDefaultAsync() ?? throw new ArgumentNullException($"There is no canvas image with Id: {id}");
        // A file whose Bytes is null throws rather than producing an empty image.
        var imageRecordInBytes = (await _binaryFileService.GetFileAsync((rallezo.Domain.Entities.FileRecord)imageRecord.Record)).Bytes ?? throw new ArgumentNullException("Not found record with assigned binary file");

        // The model gets a new random Id on each call. IsThumbnail is not copied, so it keeps the
        // model's default.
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
        };
    }
}
