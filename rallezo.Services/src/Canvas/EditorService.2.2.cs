/*
 * Keeps a template's part-instrument and part-number canvas objects in step with editor models,
 * seeds the default template types and templates into the database, and builds factory-default
 * templates in memory. The two update methods work on a context the caller supplies. They delete
 * stored objects whose ids no longer appear among the models, save, reload, and then update or add
 * one entity per model. The seeding methods each open their own context from _contextFactory and
 * insert a row only when its id is missing, so a second run adds nothing.
 * GetFactoryDefaultCanvasTemplate picks a builder by template id and maps the result to a model
 * without touching the database.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas
{
    public partial class EditorService : IEditorService
    {
        #region Update Existing Objects
        /// <summary>
        /// Matches stored objects to models by Id within one template. For example, with stored ids
        /// A, B and C and model ids B and D, A and C are removed, B is overwritten and D is added.
        /// The context belongs to the caller and is not disposed here.
        /// </summary>
        private async Task UpdateOrCreatePartInstrumentsCanvasObjectsAsync(
            ApplicationDbContext context,
            IEnumerable<PartInstrumentsCanvasObjectModel> canvasObjectModels,
            Guid templateId)
        {
            // Delete entities from the databases that are no longer present
            var canvasObjectsQuery = context.PartInstrumentsCanvasObjects
                .Where(co => co.TemplateId == templateId);

            // The rows are loaded into memory so the Any check against the models runs as LINQ to
            // Objects rather than being translated to SQL. The models sequence is enumerated once
            // per stored row here and again in the loop, so a lazy sequence is re-evaluated each
            // time.
            var canvasObjects = await canvasObjectsQuery.ToListAsync();

            // This query is deferred and runs when RemoveRange enumerates it. If the models are
            // empty, every stored object of the template is selected for deletion.
            var canvasObjectsToDelete = canvasObjects
                .Where(i => !canvasObjectModels
                .Any(m => m.Id == i.Id));

            context.PartInstrumentsCanvasObjects.RemoveRange(canvasObjectsToDelete);

            // The deletions are saved before the reload, so the reloaded list holds only the
            // surviving objects.
            await context.SaveChangesAsync();

            canvasObjects = await canvasObjectsQuery.ToListAsync();

            // Update and create entities the fields of the existing entities with 
            // the fields of the provided models and create new entities for the models
            // that do not have matches.
            foreach (var canvasObjectModel in canvasObjectModels)
            {
                // A model with no surviving match, whether brand new or never stored for this
                // template, falls through to the creation branch.
                var canvasObject = canvasObjects
                    .FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

                if (canvasObject == null)
                {
                    // The new entity reuses the model's id so that the next sync finds it as an
                    // existing object instead of deleting and recreating it.
                    canvasObject = new rallezo.Domain.Entities.Canvas.PartInstrumentsCanvasObject { Id = canvasObjectModel.Id };

                    context.PartInstrumentsCanvasObjects.Add(canvasObject);
                }

                // This is set for both new and existing entities. For existing ones it already
                // equals templateId, because they came from the filtered query.
                canvasObject.TemplateId = templateId;

                // Field names differ between model and entity: HexColor becomes FontHexColor, and
                // the *Millimeters properties become the *Mm columns.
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


                // Saving inside the loop means one database round trip per model. If a later save
                // throws, the models processed before it stay saved.
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Uses the same delete, save, reload and upsert sequence as the part-instruments version,
        /// on the PartNumbersCanvasObjects set.
        /// </summary>
        private async Task UpdateOrCreatePartNumbersCanvasObjectsAsync(
            ApplicationDbContext context,
            IEnumerable<PartNumbersCanvasObjectModel> canvasObjectModels,
            Guid templateId)
        {
            // Delete entities from the databases that are no longer present
            var canvasObjectsQuery = context.PartNumbersCanvasObjects
                .Where(co => co.TemplateId == templateId);

            var canvasObjects = await canvasObjectsQuery.ToListAsync();

            var canvasObjectsToDelete = canvasObjects
                .Where(i => !canvasObjectModels
                .Any(m => m.Id == i.Id));

            context.PartNumbersCanvasObjects.RemoveRange(canvasObjectsToDelete);

            await context.SaveChangesAsync();

            canvasObjects = await canvasObjectsQuery.ToListAsync();

            // Update and create entities the fields of the existing entities with 
            // the fields of the provided models and create new entities for the models
            // that do not have matches.
            foreach (var canvasObjectModel in canvasObjectModels)
            {
                var canvasObject = canvasObjects
                    .FirstOrDefault(tco => tco.Id == canvasObjectModel.Id);

                if (canvasObject == null)
                {
                    canvasObject = new rallezo.Domain.Entities.Canvas.PartNumbersCanvasObject { Id = canvasObjectModel.Id };

                    context.PartNumbersCanvasObjects.Add(canvasObject);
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
                // These three fields exist only on part-number objects. IsDeskNumber is what
                // distinguishes the desk-number template's object from the part-number one.
                canvasObject.TotalStyle = canvasObjectModel.TotalStyle;
                canvasObject.IsDeskNumber = canvasObjectModel.IsDeskNumber;
                canvasObject.FractionBarDisplayType = canvasObjectModel.FractionBarDisplayType;

                await context.SaveChangesAsync();
            }
        }
        #endregion

        /// <summary>
        /// The template types are seeded first, before any default template. Each helper awaits in
        /// turn and checks for its own row, so a missing default is added without disturbing the
        /// others.
        /// </summary>
        public async Task CreateDefaultCanvasObjectsIfRequiredAsync()
        {
            await CreateDefaultCanvasTemplateTypesIfRequiredAsync();

            // Canvas pages
            await CreateDefaultTextCanvasObjectIfRequired();
            await CreateDefaultPartInstrumentsCanvasObjectIfRequiredAsync();
            // Desk numbers and part numbers share one creation helper. Only the object id, the
            // template id and the desk-number flag differ, with true here and false in the next
            // call, matching the mapping in GetFactoryDefaultCanvasTemplate.
            await CreateDefaultPartNumbersCanvasObjectIfRequiredAsync(
                DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId,
                DefaultCanvasTemplateSettings.DeskNumbersCanvasTemplateId,
                true);
            await CreateDefaultPartNumbersCanvasObjectIfRequiredAsync(
                DefaultCanvasObjectSettings.PartNumbersCanvasObjectId,
                DefaultCanvasTemplateSettings.PartNumbersCanvasTemplateId,
                false);
            await CreateDefaultWorkDetailsCanvasObjectIfRequired();
            await CreateDefaultImageCanvasObjectIfRequired();
            await CreateDefaultRectangleCanvasObjectIfRequired();

            // Blank pages for turn
            await CreateDefaultBlankPageForTurnCanvasObjectIfRequired();

            // Front covers
            await CreateDefaultFrontCoverCanvasObjectIfRequired();

            // Tacet sheets
            await CreateDefaultTacetSheetCanvasObjectIfRequired();
        }

        /// <summary>
        /// There are five fixed type ids paired with display names. Each pair goes through its own
        /// existence check and insert, so the types already present are skipped one by one.
        /// </summary>
        public async Task CreateDefaultCanvasTemplateTypesIfRequiredAsync()
        {
            var typesToAdd = new Dictionary<Guid, string>
            {
                { DefaultCanvasTemplateTypeSettings.FrontMatterId, "Front Matter" },
                { DefaultCanvasTemplateTypeSettings.FrontCoverId, "Front Cover" },
                { DefaultCanvasTemplateTypeSettings.BackCoverId, "Back Cover" },
                { DefaultCanvasTemplateTypeSettings.BlankPageId, "Blank Page" },
                { DefaultCanvasTemplateTypeSettings.TacetSheetId, "Tacet Sheet" },
            };

            foreach (var type in typesToAdd)
            {
                // Each call opens and disposes its own context, so the types are inserted in
                // separate transactions.
                await CreateDefaultCanvasTemplateTypeIfRequiredAsync(type.Key, type.Value);
            }
        }

        /// <summary>
        /// Inserts the type only when no row with this id exists. An existing row keeps its stored
        /// name even if the name passed in differs.
        /// </summary>
        private async Task CreateDefaultCanvasTemplateTypeIfRequiredAsync(Guid id, string name)
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                if (!await context.CanvasTemplateTypes.AnyAsync(ctt => ctt.Id == id))
                {
                    var canvasTemplateType = new CanvasTemplateType
                    {
                        Name = name,
                        Id = id,
                    };

                    context.CanvasTemplateTypes.Add(canvasTemplateType);

                    // Saves only when something was added, so an already seeded type costs a
                    // single existence query.
                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// The projection runs inside the query, so only Name and Id are read. The element type is
        /// nullable, but the projection itself never yields null.
        /// </summary>
        public async Task<IEnumerable<CanvasTemplateTypeModel?>> GetCanvasTemplateTypesAsync()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                var canvasTemplateTypes = await context.CanvasTemplateTypes
                    .Select(ctt => new CanvasTemplateTypeModel
                    {
                        Name = ctt.Name,
                        Id = ctt.Id,
                    })
                    .ToListAsync();

                return canvasTemplateTypes;
            }
        }

        /// <summary>
        /// Builds the template from code alone and never reads the database, so it returns the
        /// shipped defaults even when the stored copy has been edited. Any id outside the listed
        /// defaults throws ArgumentOutOfRangeException.
        /// </summary>
        public CanvasTemplateModel GetFactoryDefaultCanvasTemplate(Guid templateId)
        {
            CanvasTemplate canvasTemplate;

            if (templateId == DefaultCanvasTemplateSettings.TextCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultTextCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.PartInstrumentsCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultPartInstrumentsCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.PartNumbersCanvasTemplateId)
            {
                // Part numbers use the part-number ids with the desk-number flag false. The
                // desk-number branch below calls the same builder with its own ids and true.
                canvasTemplate = GetFactoryDefaultPartOrDeskNumberCanvasTemplate(
                    DefaultCanvasObjectSettings.PartNumbersCanvasObjectId, 
                    DefaultCanvasTemplateSettings.PartNumbersCanvasTemplateId,
                    false);
            }
            else if (templateId == DefaultCanvasTemplateSettings.DeskNumbersCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultPartOrDeskNumberCanvasTemplate(
                    DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId,
                    DefaultCanvasTemplateSettings.DeskNumbersCanvasTemplateId,
                    true);
            }
            else if (templateId == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultWorkDetailsCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultBlankPageForTurnCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultFrontCoverCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.ImageCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultImageCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.RectangleCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultRectangleCanvasTemplate();
            }
            else if (templateId == DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId)
            {
                canvasTemplate = GetFactoryDefaultTacetSheetCanvasTemplate();
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(templateId));
            }

            // Copies the template's scalar fields into the model. A null TemplateType stays null
            // rather than becoming an empty model.
            var canvasTemplateModel = new CanvasTemplateModel()
            {
                Id = canvasTemplate.Id,
                DisplayIndex = canvasTemplate.DisplayIndex,
                DisplayName = canvasTemplate.DisplayName,
                IsMandatory = canvasTemplate.IsMandatory,
                IsInUse = canvasTemplate.IsInUse,
                CanAddRemoveObjects = canvasTemplate.CanAddRemoveObjects,
                IsEditable = canvasTemplate.IsEditable,
                Type = canvasTemplate.Type,
                TemplateType = canvasTemplate.TemplateType == null
                    ? null
                    : new CanvasTemplateTypeModel
                    {
                        Name = canvasTemplate.TemplateType.Name,
                        Id = canvasTemplate.TemplateType.Id
                    },
                CanvasObjects = canvasTemplate.CanvasObjects.Select(CanvasObjectModel.FromEntity),
            };

            return canvasTemplateModel;
        }

        #region Image
        /// <summary>
        /// Reads the bundled sample.png from the Avalonia assets and embeds its bytes in a single
        /// image object on a one-object template.
        /// </summary>
        private CanvasTemplate GetFactoryDefaultImageCanvasTemplate()
        {
            using (var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://rallezo/Assets/Images/sample.png")))
            using (var memoryStream = new MemoryStream())
            {
                // The asset stream is copied into memory so ImageData holds a plain byte array
                // that stays valid after both streams are disposed.
                stream.CopyTo(memoryStream);

                // The object is placed 10 mm right and 10 mm down from the upper-left anchor and
                // sized 40 mm by 52 mm. It applies to all tracks at file scope.
                var imageCanvasObject = new ImageCanvasObject()
                {
                    Id = DefaultCanvasObjectSettings.ImageCanvasObjectId,
                    PositionAnchor = rallezo.Domain.Entities.PageLocation.UpperLeft,
                    PagesToAddTo = rallezo.Domain.Entities.PagesToAddTo.AllTracks,
                    FileScope = rallezo.Domain.Entities.FileScope.File,
                    RelativeXMm = 10,
                    RelativeYMm = 10,
                    WidthMm = 40,
                    HeightMm = 52,
                    IsButtonDefault = true,

                    ImageData = memoryStream.ToArray(),
                    ImageFileName = "sample.png",
                    ImageContentType = "image/png",
                };

                // CanAddRemoveObjects is false, so this template holds exactly the one object
                // built above. The template is editable and mandatory.
                var canvasTemplate = new CanvasTemplate()
                {
                    Id = DefaultCanvasTemplateSettings.ImageCanvasTemplateId,
                    DisplayName = "Image",
                    DisplayIndex = 0,
                    CanvasObjects = new List<CanvasObject> { imageCanvasObject },
                    IsMandatory = true,
                    IsInUse = true,
                    CanAddRemoveObjects = false,
                    IsEditable = true,
                    Type = rallezo.Domain.Entities.PageType.CanvasPage,
                };

                return canvasTemplate;
            }
        }

        /// <summary>
        /// The existence check is on the template id, not the object id, so a stored image template
        /// blocks reseeding even if its object is gone. Adding the template also adds the image
        /// object reachable through CanvasObjects.
        /// </summary>
        private async Task CreateDefaultImageCanvasObjectIfRequired()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // The lambda parameter is a template despite its name.
                if (await context.CanvasTemplates
                    .AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.ImageCanvasTemplateId))
                {
                    return;
                }

                var canvasTemplate = GetFactoryDefaultImageCanvasTemplate();

                context.CanvasTemplates.Add(canvasTemplate);

                await context.SaveChangesAsync();
            }
        }
        #endregion

        #region Rectangle
        /// <summary>
        /// Builds the rectangle default, which has the same placement as the image default but is
        /// 15 mm tall. The colours are hex strings with the alpha first: opaque white fill, opaque
        /// black stroke, and a stroke width of 1.
        /// </summary>
        private CanvasTemplate GetFactoryDefaultRectangleCanvasTemplate()
        {
            var rectangleCanvasObject = new RectangleCanvasObject()
            {
                Id = DefaultCanvasObjectSettings.RectangleCanvasObjectId,
                PositionAnchor = rallezo.Domain.Entities.PageLocation.UpperLeft,
                PagesToAddTo = rallezo.Domain.Entities.PagesToAddTo.AllTracks,
                FileScope = rallezo.Domain.Entities.FileScope.File,
                RelativeXMm = 10,
                RelativeYMm = 10,
                WidthMm = 40,
                HeightMm = 15,
                IsButtonDefault = true,

                FillHexColor = "#FFFFFFFF",
                StrokeHexColor = "#FF000000",
                StrokeWidth = 1f,
            };

            var canvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.RectangleCanvasTemplateId,
                DisplayName = "Rectangle",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject> { rectangleCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = rallezo.Domain.Entities.PageType.CanvasPage,
            };

            return canvasTemplate;
        }

        /// <summary>
        /// Seeds the rectangle template only when no template with its id is stored. Adding the
        /// template also inserts the rectangle object in the same save.
        /// </summary>
        private async Task CreateDefaultRectangleCanvasObjectIfRequired()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                if (await context.CanvasTemplates
                    .AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.RectangleCanvasTemplateId))
                {
                    return;
                }

                var canvasTemplate = GetFactoryDefaultRectangleCanvasTemplate();

                context.CanvasTemplates.Add(canvasTemplate);

                await context.SaveChangesAsync();
            }
        }
        #endregion
    }
}
