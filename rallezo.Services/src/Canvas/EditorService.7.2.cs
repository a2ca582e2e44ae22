/*
 * Loads single canvas objects of three kinds (image, part instruments and part numbers) by id and
 * turns each into its editor model. Each method creates its own short-lived database context from
 * _contextFactory and runs one filtered query. Entity Framework Core translates the projection so
 * that only the mapped columns are read, and the context is disposed once the query finishes. No
 * state is shared between calls, so they can run in any order. An unknown id yields null rather
 * than an exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using System.Reactive;
using DynamicData;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Interfaces;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas
{
    public partial class EditorService : IEditorService
    {
        #region Image canvas object

        /// <summary>
        /// Returns null when no image object has this id; the model carries the stored image bytes,
        /// content type and file name along with the placement fields.
        /// </summary>
        public async Task<ImageCanvasObjectModel?> GetImageCanvasObjectModel(Guid id)
        {
            // The query is awaited inside this scope so the context stays alive until the rows are
            // read; returning the task without awaiting it would dispose the context first.
            await using var context = _contextFactory.CreateDbContext();
            // Entity fields ending in Mm map to model fields ending in Millimeters, with the
            // values copied unchanged.
            return await context.ImageCanvasObjects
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
        }

        #endregion

        #region Part Instruments

        /// <summary>
        /// Same lookup shape as the image query, but the model carries text styling instead of
        /// image data, and null comes back for an unknown id.
        /// </summary>
        public async Task<PartInstrumentsCanvasObjectModel?> GetPartInstrumentsCanvasObjectModel(Guid id)
        {
            await using var context = _contextFactory.CreateDbContext();
            // The entity's FontHexColor becomes HexColor on the model, a rename the part numbers
            // query repeats.
            return await context.PartInstrumentsCanvasObjects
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
        }

        #endregion

        #region Part Numbers

        /// <summary>
        /// Differs from the part instruments query only in also reading KeepTogether.
        /// </summary>
        public async Task<PartNumbersCanvasObjectModel?> GetPartNumbersCanvasObjectModel(Guid id)
        {
            await using var context = _contextFactory.CreateDbContext();
            // Where followed by FirstOrDefaultAsync yields at most one model; if several rows
            // shared an id, which one comes back is not fixed, since the query has no ordering.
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
                    KeepTogether = tco.KeepTogether,
                    FileScope = tco.FileScope
                })
                .FirstOrDefaultAsync();
        }
        #endregion
    }
}
