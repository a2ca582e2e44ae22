/*
 * Seeds the editor's built-in canvas template types and templates into the database, rebuilds
 * factory default templates in memory, and syncs stored part-number and page-number objects with
 * edited models. CreateDefaultCanvasObjectsIfRequiredAsync runs the template-type step first and
 * then one creator per built-in template. Each creator opens its own context from _contextFactory,
 * checks for its fixed Id, and adds a template only when it is missing, so repeated calls add
 * nothing. GetFactoryDefaultCanvasTemplate calls the same builder methods the creators use, so a
 * seeded template and a factory reset start from identical entities. The two UpdateOrCreate
 * methods work on a context the caller passes in.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using PdfSharp.Drawing;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace rallezo.Services.Canvas
{
    public partial class EditorService : IEditorService
    {
        /// <summary>
        /// Makes the stored part-number objects of one template match canvasObjectModels in two
        /// phases: it deletes and saves rows whose Id is absent from the models, then reloads and
        /// updates or inserts one row per model. Example: stored Ids {A, B} and models {B, C} leave
        /// A deleted, B overwritten and C inserted with C's Id. An empty model list deletes every
        /// part-number object of the template.
        /// </summary>
        private async Task UpdateOrCreatePartNumbersCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<PartNumbersCanvasObjectModel> canvasObjectModels, Guid templateId)
        {
            // Kept as an unexecuted query so the same filter can run twice, once before the
            // deletions and once after them.
            IQueryable<PartNumbersCanvasObject> canvasObjectsQuery = context.PartNumbersCanvasObjects
                .Where(co => co.TemplateId == templateId);

            List<PartNumbersCanvasObject> canvasObjects = await canvasObjectsQuery.ToListAsync();

            // The filter is lazy and calls Any on canvasObjectModels once per stored row, so the
            // model sequence is read several times here and once more by the loop below.
            IEnumerable<PartNumbersCanvasObject> canvasObjectsToDelete = canvasObjects
                .Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));

            context.PartNumbersCanvasObjects.RemoveRange(canvasObjectsToDelete);
            // The deletions are saved before the reload, so the reloaded list holds only rows that
            // still exist.
            await context.SaveChangesAsync();

            canvasObjects = await canvasObjectsQuery.ToListAsync();

            foreach (PartNumbersCanvasObjectModel canvasObjectModel in canvasObjectModels)
            {
                // A model is matched to a row only by Id, so the model's Id becomes the key of any
                // row inserted below.
                PartNumbersCanvasObject? canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

                if (canvasObject == null)
                {
                    // Only the Id is set here; every other column is filled by the shared
                    // assignments below, so inserts and updates write the same fields.
                    canvasObject = new PartNumbersCanvasObject { Id = canvasObjectModel.Id };
                    context.PartNumbersCanvasObjects.Add(canvasObject);
                }
                
                // TemplateId is written even for an existing row, which ties every saved object to
                // the template being synced. Each property is copied by hand, and some names
                // differ between model and entity (HexColor to FontHexColor, Millimeters to Mm). A
                // new model property is therefore not persisted unless it is added here.
                canvasObject.TemplateId = templateId;
                canvasObject.Font = canvasObjectModel.Font;
                canvasObject.FontSize = canvasObjectModel.FontSize;
                canvasObject.FontHexColor = canvasObjectModel.HexColor;
                canvasObject.IsBold = canvasObjectModel.IsBold;
                canvasObject.IsItalic = canvasObjectModel.IsItalic;
                canvasObject.TextAlignment = canvasObjectModel.TextAlignment;
                canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
                canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
                canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
                canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
                canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
                canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
                canvasObject.FileScope = canvasObjectModel.FileScope;
                canvasObject.TotalStyle = canvasObjectModel.TotalStyle;
                // Desk numbers and part numbers share this entity type, and this flag is the only
                // value that tells them apart.
                canvasObject.IsDeskNumber = canvasObjectModel.IsDeskNumber;
                canvasObject.FractionBarDisplayType = canvasObjectModel.FractionBarDisplayType;
                
                // Each model is written by its own SaveChanges call, so earlier models are already
                // committed when a later one is processed.
                await context.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Follows the same delete, reload and upsert sequence as the part-number method for
        /// page-number objects, then writes the page-numbering fields on top of the common position
        /// and font fields.
        /// </summary>
        private async Task UpdateOrCreatePageNumbersCanvasObjectsAsync(ApplicationDbContext context, IEnumerable<PageNumbersCanvasObjectModel> canvasObjectModels, Guid templateId)
        {
            IQueryable<PageNumbersCanvasObject> canvasObjectsQuery = context.PageNumbersCanvasObjects
                .Where(co => co.TemplateId == templateId);

            List<PageNumbersCanvasObject> canvasObjects = await canvasObjectsQuery.ToListAsync();

            IEnumerable<PageNumbersCanvasObject> canvasObjectsToDelete = canvasObjects
                .Where(i => !canvasObjectModels.Any(m => m.Id == i.Id));

            context.PageNumbersCanvasObjects.RemoveRange(canvasObjectsToDelete);
            await context.SaveChangesAsync();

            canvasObjects = await canvasObjectsQuery.ToListAsync();

            foreach (PageNumbersCanvasObjectModel canvasObjectModel in canvasObjectModels)
            {
                PageNumbersCanvasObject? canvasObject = canvasObjects.FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

                if (canvasObject == null)
                {
                    canvasObject = new PageNumbersCanvasObject { Id = canvasObjectModel.Id };
                    context.PageNumbersCanvasObjects.Add(canvasObject);
                }

                canvasObject.TemplateId = templateId;
                canvasObject.Font = canvasObjectModel.Font;
                canvasObject.FontSize = canvasObjectModel.FontSize;
                canvasObject.FontHexColor = canvasObjectModel.HexColor;
                canvasObject.IsBold = canvasObjectModel.IsBold;
                canvasObject.IsItalic = canvasObjectModel.IsItalic;
                canvasObject.TextAlignment = canvasObjectModel.TextAlignment;
                canvasObject.RelativeXMm = canvasObjectModel.RelativeXMillimeters;
                canvasObject.RelativeYMm = canvasObjectModel.RelativeYMillimeters;
                canvasObject.WidthMm = canvasObjectModel.WidthMillimeters;
                canvasObject.HeightMm = canvasObjectModel.HeightMillimeters;
                canvasObject.PagesToAddTo = canvasObjectModel.PagesToAddTo;
                canvasObject.PositionAnchor = canvasObjectModel.PositionAnchor;
                canvasObject.FileScope = canvasObjectModel.FileScope;

                // The fields from here down are specific to page numbering and are copied from the
                // model unchanged.
                canvasObject.Prefix = canvasObjectModel.Prefix;
                canvasObject.Suffix = canvasObjectModel.Suffix;
                canvasObject.SkipLastPage = canvasObjectModel.SkipLastPage;
                canvasObject.MirrorOnEvenPages = canvasObjectModel.MirrorOnEvenPages;
                canvasObject.UseFoldoutSubNumbering = canvasObjectModel.UseFoldoutSubNumbering;
                canvasObject.FoldoutSubNumberStyle = canvasObjectModel.FoldoutSubNumberStyle;
                canvasObject.FoldoutSubNumberSeparator = canvasObjectModel.FoldoutSubNumberSeparator;
                // The model's Sections collection is stored as a single string through
                // SerializeSections, so it round-trips only through that serializer's format.
                canvasObject.NumberingSectionsJson = PageNumbersCanvasObjectModel.SerializeSections(canvasObjectModel.Sections);

                await context.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Runs every default-creation step in sequence, each with its own context and its own
        /// existence check, so the method can run on every start without creating duplicates.
        /// Template types come first, so they exist before any template that may refer to them. One
        /// creator serves several templates through a flag: desk numbers (true) and part numbers
        /// (false), oval and circle, line and arrow, and freeform line and freeform arrow.
        /// </summary>
        public async Task CreateDefaultCanvasObjectsIfRequiredAsync()
        {
            await CreateDefaultCanvasTemplateTypesIfRequiredAsync();
            await CreateDefaultTextCanvasObjectIfRequired();
            await CreateDefaultPartInstrumentsCanvasObjectIfRequiredAsync();
            await CreateDefaultPartNumbersCanvasObjectIfRequiredAsync(DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId, DefaultCanvasTemplateSettings.DeskNumbersCanvasTemplateId, true);
            await CreateDefaultPartNumbersCanvasObjectIfRequiredAsync(DefaultCanvasObjectSettings.PartNumbersCanvasObjectId, DefaultCanvasTemplateSettings.PartNumbersCanvasTemplateId, false);
            await CreateDefaultWorkDetailsCanvasObjectIfRequired();
            await CreateDefaultImageCanvasObjectIfRequired();
            await CreateDefaultRectangleCanvasObjectIfRequired();
            await CreateDefaultOvalCanvasObjectIfRequired(false);
            await CreateDefaultOvalCanvasObjectIfRequired(true);
            await CreateDefaultLineCanvasObjectIfRequired(false);
            await CreateDefaultLineCanvasObjectIfRequired(true);
            await CreateDefaultFreeformCanvasObjectIfRequired();
            await CreateDefaultFreeformLineCanvasObjectIfRequired(false);
            await CreateDefaultFreeformLineCanvasObjectIfRequired(true);
            await CreateDefaultCutCanvasObjectIfRequired();
            await CreateDefaultExcerptCanvasObjectIfRequired();
            await CreateDefaultBlankPageForTurnCanvasObjectIfRequired();
            await CreateDefaultFrontCoverCanvasObjectIfRequired();
            await CreateDefaultTacetSheetCanvasObjectIfRequired();
        }
        public async Task CreateDefaultCanvasTemplateTypesIfRequiredAsync()
        {
            // Fixed Ids map to the display names stored for the built-in template categories; the
            // Id is the identity checked, and the name is used only on insert.
            Dictionary<Guid, string> typesToAdd = new Dictionary<Guid, string>() {
                { DefaultCanvasTemplateTypeSettings.FrontMatterId, "Front Matter" },
                { DefaultCanvasTemplateTypeSettings.FrontCoverId, "Front Cover" },
                { DefaultCanvasTemplateTypeSettings.BackCoverId, "Back Cover" },
                { DefaultCanvasTemplateTypeSettings.BlankPageId, "Blank Page" },
                { DefaultCanvasTemplateTypeSettings.TacetSheetId, "Tacet Sheet" }, };

            foreach (KeyValuePair<Guid, string> type in typesToAdd)
            {
                await CreateDefaultCanvasTemplateTypeIfRequiredAsync(type.Key, type.Value);
            }
        }
        /// <summary>
        /// Inserts the type only when no row with this Id exists. An existing row keeps its stored
        /// Name even if it differs from the name passed in.
        /// </summary>
        private async Task CreateDefaultCanvasTemplateTypeIfRequiredAsync(Guid id, string name)
        {
            using (ApplicationDbContext context = _contextFactory.CreateDbContext())
            {
                if (!await context.CanvasTemplateTypes.AnyAsync(ctt => ctt.Id == id))
                {
                    CanvasTemplateType canvasTemplateType = new CanvasTemplateType
                    {
                        Name = name,
                        Id = id
                    };

                    context.CanvasTemplateTypes.Add(canvasTemplateType);
                    await context.SaveChangesAsync();
                }
            }
        }
        /// <summary>
        /// Builds a fresh, unsaved template entity for a built-in template Id and converts it to a
        /// model, which gives the factory defaults for a reset without touching the database. Any
        /// Id not listed throws ArgumentOutOfRangeException.
        /// </summary>
        public CanvasTemplateModel GetFactoryDefaultCanvasTemplate(Guid templateId)
        {
            CanvasTemplate canvasTemplate;

            // The part-number and desk-number branches call one builder with different object and
            // template Ids and the desk flag. The oval and line builders return the circle and
            // arrow variants when passed true.
            if (templateId == DefaultCanvasTemplateSettings.TextCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultTextCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.PartInstrumentsCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultPartInstrumentsCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.PartNumbersCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultPartOrDeskNumberCanvasTemplate(DefaultCanvasObjectSettings.PartNumbersCanvasObjectId, DefaultCanvasTemplateSettings.PartNumbersCanvasTemplateId, false);
            else if (templateId == DefaultCanvasTemplateSettings.DeskNumbersCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultPartOrDeskNumberCanvasTemplate(DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId, DefaultCanvasTemplateSettings.DeskNumbersCanvasTemplateId, true);
            else if (templateId == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultWorkDetailsCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultBlankPageForTurnCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultFrontCoverCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.ImageCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultImageCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.RectangleCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultRectangleCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.OvalCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultOvalCanvasTemplate(false);
            else if (templateId == DefaultCanvasTemplateSettings.CircleCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultOvalCanvasTemplate(true);
            else if (templateId == DefaultCanvasTemplateSettings.LineCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultLineCanvasTemplate(false);
            else if (templateId == DefaultCanvasTemplateSettings.ArrowCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultLineCanvasTemplate(true);
            else if (templateId == DefaultCanvasTemplateSettings.FreeformCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultFreeformCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.FreeformLineCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultFreeformLineCanvasTemplate(false);
            else if (templateId == DefaultCanvasTemplateSettings.FreeformArrowCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultFreeformLineCanvasTemplate(true);
            else if (templateId == DefaultCanvasTemplateSettings.CutCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultCutCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.ExcerptCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultExcerptCanvasTemplate();
            else if (templateId == DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId)
                canvasTemplate = GetFactoryDefaultTacetSheetCanvasTemplate();
            else
                throw new ArgumentOutOfRangeException(nameof(templateId));

            // A null TemplateType stays null in the model. CanvasObjects is a lazy Select, so
            // CanvasObjectModel.FromEntity runs each time the sequence is enumerated, not here.
            return new CanvasTemplateModel
            {
                Id = canvasTemplate.Id,
                DisplayIndex = canvasTemplate.DisplayIndex,
                DisplayName = canvasTemplate.DisplayName,
                IsMandatory = canvasTemplate.IsMandatory,
                IsInUse = canvasTemplate.IsInUse,
                CanAddRemoveObjects = canvasTemplate.CanAddRemoveObjects,
                IsEditable = canvasTemplate.IsEditable,
                Type = canvasTemplate.Type,
                TemplateType = canvasTemplate.TemplateType != null ? new CanvasTemplateTypeModel { Name = canvasTemplate.TemplateType.Name, Id = canvasTemplate.TemplateType.Id } : null,
                CanvasObjects = canvasTemplate.CanvasObjects.Select(CanvasObjectModel.FromEntity)
            };
        }
        /// <summary>
        /// Reads the bundled sample.png on every call and embeds its bytes in the object, so each
        /// default image template carries its own copy of the image data. Both streams are disposed
        /// when the method returns.
        /// </summary>
        private CanvasTemplate GetFactoryDefaultImageCanvasTemplate()
        {
            using System.IO.Stream stream = _assets.Open("Assets/Images/sample.png");
            using var ms = new System.IO.MemoryStream();
            // The asset stream is copied into memory so ToArray can produce a complete byte array
            // for ImageData.
            stream.CopyTo(ms);

            // The default image sits 10 mm right and 10 mm down from the page's top-left anchor,
            // is 40 mm wide by 52 mm tall, and applies to all pages in all file scopes.
            var imageCanvasObject = new ImageCanvasObject
            {
                Id = DefaultCanvasObjectSettings.ImageCanvasObjectId,
                PositionAnchor = PageLocation.TopLeft,
                PagesToAddTo = PagesToAddTo.AllPages,
                FileScope = FileScope.MultipleFiles,
                RelativeXMm = 10d,
                RelativeYMm = 10d,
                WidthMm = 40d,
                HeightMm = 52d,
                IsButtonDefault = true,
                ImageData = ms.ToArray(),
                ImageFileName = "sample.png",
                ImageContentType = "image/png"
            };

            // Marked mandatory and in use, with CanAddRemoveObjects false so the template keeps
            // exactly this one object while its properties stay editable. It is a repeating page
            // type.
            CanvasTemplate canvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.ImageCanvasTemplateId,
                DisplayName = "Image",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject> { imageCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = PageType.ExistingPage
            };

            return canvasTemplate;
        }
        /// <summary>
        /// Because the builder is called only inside the existence check, the image asset is read
        /// only when the template is missing.
        /// </summary>
        private async Task CreateDefaultImageCanvasObjectIfRequired()
        {
            using (ApplicationDbContext context = _contextFactory.CreateDbContext())
            {
                // Existence is checked by template Id, not by the object's Id, so an existing
                // template is left untouched even if its image object has been changed or removed.
                if (!await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.ImageCanvasTemplateId))
                {
                    CanvasTemplate canvasTemplate = GetFactoryDefaultImageCanvasTemplate();

                    context.CanvasTemplates.Add(canvasTemplate);
                    await context.SaveChangesAsync();
                }
            }
        }
        private CanvasTemplate GetFactoryDefaultRectangleCanvasTemplate()
        {
            // The default rectangle matches the image's placement (10 mm from top-left, all pages,
            // all files) but is only 15 mm tall. It has a fill, a stroke and a 1-unit stroke
            // width.
            var rectangleCanvasObject = new RectangleCanvasObject
            {
                Id = DefaultCanvasObjectSettings.RectangleCanvasObjectId,
                PositionAnchor = PageLocation.TopLeft,
                PagesToAddTo = PagesToAddTo.AllPages,
                FileScope = FileScope.MultipleFiles,
                RelativeXMm = 10d,
                RelativeYMm = 10d,
                WidthMm = 40d,
                HeightMm = 15d,
                IsButtonDefault = true,
                FillHexColor = "#FFFFFFFF",
                StrokeHexColor = "#FF000000",
                StrokeWidth = 1f
            };

            // Uses the same flags as the image template: mandatory, in use, one fixed object,
            // editable, repeating page.
            CanvasTemplate canvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.RectangleCanvasTemplateId,
                DisplayName = "Rectangle",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject> { rectangleCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = PageType.ExistingPage
            };

            return canvasTemplate;
        }
    }
}
