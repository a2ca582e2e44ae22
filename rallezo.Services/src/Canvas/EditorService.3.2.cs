/*
 * Seeds the database with built-in canvas templates for text, part instruments, part or desk
 * numbers, work details, and a blank page for page turns. Each kind has a factory method and a
 * seeder. The factory method builds an unsaved CanvasTemplate holding one preconfigured canvas
 * object. The seeder opens its own context from _contextFactory and skips the insert when either
 * the template id or the object id already exists; otherwise it adds the template and saves. The
 * seeders share no state beyond the database, so each can be run again without duplicating rows.
 * The blank-page seeder can also backfill TemplateTypeId on an existing row instead of inserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Extensions;
using rallezo.Services.Settings;

namespace rallezo.Services.Canvas
{
    public partial class EditorService : IEditorService
    {
        /// <summary>
        /// Builds the default text template in memory only and touches no database. The object and
        /// template ids come from the settings classes and are fixed, so every call produces the
        /// same keys; that is why callers check for existing rows before adding.
        /// </summary>
        CanvasTemplate GetFactoryDefaultTextCanvasTemplate()
        {
            // The object starts with empty Text, anchored MiddleLeft with a 10 mm offset on each
            // axis and a 40 by 15 mm box.
            var defaultTextCanvasObject = new TextCanvasObject
            {
                Id = DefaultCanvasObjectSettings.TextCanvasObjectId,
                PositionAnchor = PageLocation.MiddleLeft,
                PagesToAddTo = PagesToAddTo.All,
                FileScope = FileScope.Single,
                RelativeXMm = 10,
                RelativeYMm = 10,
                WidthMm = 40,
                HeightMm = 15,
                Font = "Arial",
                FontSize = 14,
                FontHexColor = "#000000",
                IsBold = false,
                IsItalic = false,
                TextAlignment = TextAlignment.Left,
                Text = "",
                IsButtonDefault = true,
            };

            // IsMandatory and IsInUse are true, and CanAddRemoveObjects is false, so the
            // single-item list is the template's whole content.
            var defaultTextCanvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.TextCanvasTemplateId,
                DisplayName = "Text",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject>() { defaultTextCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = PageType.Generic
            };

            return defaultTextCanvasTemplate;
        }

        /// <summary>
        /// Opens a fresh context per call and disposes it in the using block, so this seeder does
        /// not depend on any other seeder's tracked entities.
        /// </summary>
        async Task CreateDefaultTextCanvasObjectIfRequired()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                var anyWithTheId = await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.TextCanvasTemplateId);

                // The object id is queried only when no template matched. A surviving object with
                // the fixed id also counts as seeded, so a second object with that id is never
                // added.
                if (!anyWithTheId)
                    anyWithTheId = await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.TextCanvasObjectId);

                if (!anyWithTheId)
                {
                    var defaultTextCanvasTemplate = GetFactoryDefaultTextCanvasTemplate();
                    // Adding the template also tracks the object in its CanvasObjects list, so the
                    // single SaveChangesAsync inserts both rows together.
                    context.CanvasTemplates.Add(defaultTextCanvasTemplate);

                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Compared with the text default, this object is anchored TopCenter, goes on odd pages
        /// only, has MultiSupplier scope, sits at offset 0, 2 mm with a 60 mm width, and is italic
        /// and centred. No Text value is set here.
        /// </summary>
        CanvasTemplate GetFactoryDefaultPartInstrumentsCanvasTemplate()
        {
            var partInstrumentsCanvasObject = new PartInstrumentsCanvasObject()
            {
                Id = DefaultCanvasObjectSettings.PartInstrumentsCanvasObjectId,
                PositionAnchor = PageLocation.TopCenter,
                PagesToAddTo = PagesToAddTo.OddOnly,
                FileScope = FileScope.MultiSupplier,
                RelativeXMm = 0,
                RelativeYMm = 2,
                WidthMm = 60,
                HeightMm = 15,
                Font = "Arial",
                FontSize = 14,
                FontHexColor = "#000000",
                IsBold = false,
                IsItalic = true,
                TextAlignment = TextAlignment.Center,
                IsButtonDefault = true
            };

            var partInstrumentsCanvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.PartInstrumentsCanvasTemplateId,
                DisplayName = "Part Instruments",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject>() { partInstrumentsCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = PageType.Generic
            };

            return partInstrumentsCanvasTemplate;
        }

        /// <summary>
        /// Uses the same check-then-insert sequence as the text seeder but with the part
        /// instruments ids. The local named defaultTextCanvasTemplate holds the part instruments
        /// template.
        /// </summary>
        async Task CreateDefaultPartInstrumentsCanvasObjectIfRequiredAsync()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                var anyWithTheId = await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.PartInstrumentsCanvasTemplateId);

                if (!anyWithTheId)
                    anyWithTheId = await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.PartInstrumentsCanvasObjectId);

                if (!anyWithTheId)
                {
                    var defaultTextCanvasTemplate = GetFactoryDefaultPartInstrumentsCanvasTemplate();
                    context.CanvasTemplates.Add(defaultTextCanvasTemplate);

                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Serves both part numbers and desk numbers. The caller supplies both ids, and
        /// isDeskNumber sets the object's IsDeskNumber flag as well as the display name. For
        /// example, true gives "Desk Numbers" and false gives "Part Numbers".
        /// </summary>
        CanvasTemplate GetFactoryDefaultPartOrDeskNumberCanvasTemplate(Guid objectId, Guid templateId, bool isDeskNumber)
        {
            // Numbers are drawn larger and bold at size 26, middle-centred with a zero offset. The
            // total is placed below the numerator with a solid fraction bar.
            var partNumbersCanvasObject = new PartNumbersCanvasObject
            {
                IsDeskNumber = isDeskNumber,
                Id = objectId,
                PositionAnchor = PageLocation.MiddleCenter,
                PagesToAddTo = PagesToAddTo.OddOnly,
                FileScope = FileScope.MultiSupplier,
                RelativeXMm = 0,
                RelativeYMm = 0,
                WidthMm = 40,
                HeightMm = 15,
                Font = "Arial",
                FontSize = 26,
                FontHexColor = "#000000",
                IsBold = true,
                IsItalic = false,
                TextAlignment = TextAlignment.MiddleCenter,
                TotalStyle = TotalStyle.BelowNumerator,
                IsButtonDefault = true,
                FractionBarDisplayType = FractionBarDisplayType.Solid
            };

            var partNumbersCanvasTemplate = new CanvasTemplate()
            {
                Id = templateId,
                DisplayName = isDeskNumber ? "Desk Numbers" : "Part Numbers",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject>() { partNumbersCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = PageType.Generic
            };

            return partNumbersCanvasTemplate;
        }

        /// <summary>
        /// Checks exactly the ids passed in, so repeated calls with the same pair insert once. If
        /// the object id has already been used with a different template id, the object check still
        /// finds it and the new template is skipped.
        /// </summary>
        async Task CreateDefaultPartNumbersCanvasObjectIfRequiredAsync(Guid objectId, Guid templateId, bool isDeskNumber)
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // A template found under templateId ends the check, and the object id is not
                // queried.
                var anyWithTheId = await context.CanvasTemplates.AnyAsync(tco => tco.Id == templateId);

                if (!anyWithTheId)
                    anyWithTheId = await context.CanvasObjects.AnyAsync(tco => tco.Id == objectId);

                if (!anyWithTheId)
                {
                    var defaultTextCanvasTemplate = GetFactoryDefaultPartOrDeskNumberCanvasTemplate(objectId, templateId, isDeskNumber);
                    context.CanvasTemplates.Add(defaultTextCanvasTemplate);

                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Uses the same layout values as the text default, but sets TextTemplate to an empty
        /// string instead of Text. The local named partNumbersCanvasTemplate holds the work details
        /// template.
        /// </summary>
        CanvasTemplate GetFactoryDefaultWorkDetailsCanvasTemplate()
        {
            var workDetailsCanvasObject = new WorkDetailsCanvasObject
            {
                Id = DefaultCanvasObjectSettings.WorkDetailsCanvasObjectId,
                PositionAnchor = PageLocation.MiddleLeft,
                PagesToAddTo = PagesToAddTo.All,
                FileScope = FileScope.Single,
                RelativeXMm = 10,
                RelativeYMm = 10,
                WidthMm = 40,
                HeightMm = 15,
                Font = "Arial",
                FontSize = 14,
                FontHexColor = "#000000",
                IsBold = false,
                IsItalic = false,
                TextAlignment = TextAlignment.Left,
                TextTemplate = "",
                IsButtonDefault = true
            };

            var partNumbersCanvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId,
                DisplayName = "Work details",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject>() { workDetailsCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = false,
                IsEditable = true,
                Type = PageType.Generic
            };

            return partNumbersCanvasTemplate;
        }

        /// <summary>
        /// Follows the same two-step existence check as the other seeders, using the work details
        /// ids.
        /// </summary>
        async Task CreateDefaultWorkDetailsCanvasObjectIfRequired()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                var anyWithTheId = await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId);

                // An orphaned WorkDetailsCanvasObject with the fixed id also blocks the insert.
                if (!anyWithTheId)
                    anyWithTheId = await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.WorkDetailsCanvasObjectId);

                if (!anyWithTheId)
                {
                    var defaultTextCanvasTemplate = GetFactoryDefaultWorkDetailsCanvasTemplate();
                    context.CanvasTemplates.Add(defaultTextCanvasTemplate);

                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Unlike the other defaults, this template allows adding and removing objects, uses
        /// PageType.Text, and carries a TemplateTypeId. Its object is a fixed italic message
        /// anchored BottomCenter in a 40 by 16 mm box.
        /// </summary>
        CanvasTemplate GetFactoryDefaultBlankPageForTurnCanvasTemplate()
        {
            var defaultTextCanvasObject = new TextCanvasObject
            {
                Id = DefaultCanvasObjectSettings.BlankPageForTurnCanvasObjectId,
                PositionAnchor = PageLocation.BottomCenter,
                PagesToAddTo = PagesToAddTo.All,
                FileScope = FileScope.Single,
                RelativeXMm = 0,
                RelativeYMm = 0,
                WidthMm = 40,
                HeightMm = 16,
                Font = "Arial",
                FontSize = 14,
                FontHexColor = "#000000",
                IsBold = false,
                IsItalic = true,
                TextAlignment = TextAlignment.Center,
                Text = "This page is intentionally left blank to facilitate page turns",
                IsButtonDefault = true
            };

            var defaultTextCanvasTemplate = new CanvasTemplate()
            {
                Id = DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId,
                DisplayName = "Blank Page For Turn",
                DisplayIndex = 0,
                CanvasObjects = new List<CanvasObject>() { defaultTextCanvasObject },
                IsMandatory = true,
                IsInUse = true,
                CanAddRemoveObjects = true,
                IsEditable = true,
                Type = PageType.Text,
                TemplateTypeId = DefaultCanvasTemplateTypeSettings.BlankPageId
            };

            return defaultTextCanvasTemplate;
        }

        /// <summary>
        /// Has two outcomes. An existing blank-page template without a type id is updated in place.
        /// Otherwise the usual check-then-insert runs.
        /// </summary>
        async Task CreateDefaultBlankPageForTurnCanvasObjectIfRequired()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // We have introduced a nullable foreign key, all existing records will be null here. We need to update existing records as this would now become part of the seed data
                if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId && tco.TemplateTypeId == null))
                {
                    // ExecuteUpdateAsync issues one UPDATE in the database without loading or
                    // tracking the entity, so no SaveChangesAsync follows. Only the row with the
                    // blank page template id is changed.
                    await context.CanvasTemplates.Where(ct => ct.Id == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId)
                                                 .ExecuteUpdateAsync(setters => setters.SetProperty(p => p.TemplateTypeId, DefaultCanvasTemplateTypeSettings.BlankPageId));
                }
                else
                {
                    // Reached when the template is missing or already has a TemplateTypeId. In the
                    // second case this query returns true and nothing further happens.
                    var anyWithTheId = await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId);

                    // Like the other seeders, this one also checks the canvas object id, so a
                    // TextCanvasObject with BlankPageForTurnCanvasObjectId that survives without its
                    // template counts as already seeded.
                    if (!anyWithTheId)
                        anyWithTheId = await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.BlankPageForTurnCanvasObjectId);

                    // Only when neither id exists is a new template built and inserted.
                    if (!anyWithTheId)
                    {
                        // A freshly inserted template already carries TemplateTypeId from the
                        // factory method, so it never needs the backfill branch on a later run.
                        var defaultTextCanvasTemplate = GetFactoryDefaultBlankPageForTurnCanvasTemplate();
                        context.CanvasTemplates.Add(defaultTextCanvasTemplate);

                        await context.SaveChangesAsync();
                    }
                }
            }
        }

    }
}
