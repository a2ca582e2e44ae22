/*
 * Builds the default overlay templates, each a CanvasTemplate holding one preconfigured canvas
 * object, and writes each one to the database through a short-lived context from _contextFactory.
 * Each kind of content pairs a factory method, which only builds the entity graph in memory, with
 * an async create method. The create method looks for an existing row by fixed id and adds the
 * graph only when none is found. Part numbers and desk numbers share one factory and one create
 * method, told apart only by the ids and flag the caller passes. The blank-page create method can
 * also give a stored template that has no template type id the blank-page type.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using System.Security.Claims;
using UnitsNet;
using System.Collections.Concurrent;
using static rallezo.Services.Settings.DefaultCanvasObjectSettings;
using rallezo.Services.Settings;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    #region Default Objects

    /// <summary>
    /// Builds a top-left text box for every page of every file, starting with empty text; nothing
    /// is saved here, and the result is only an entity graph for the caller to add.
    /// </summary>
    CanvasTemplate GetFactoryDefaultTextCanvasTemplate()
    {
        var textObject = new TextCanvasObject()
        {
            Id = DefaultCanvasObjectSettings.TextCanvasObjectId,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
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
            Text = ""
            , IsButtonDefault = true
        };



        // The template wraps exactly one object; CanAddRemoveObjects is false here, as in every
        // template in this file except the blank page one.
        return new CanvasTemplate()
        {
            Id = DefaultCanvasTemplateSettings.TextCanvasTemplateId,
            DisplayName = "Text",
            DisplayIndex = 0,
            CanvasObjects = [textObject],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Each call opens and disposes its own context, so it shares no tracked entities with other
    /// operations of this service.
    /// </summary>
    async Task CreateDefaultTextCanvasObjectIfRequired()
    {
        // the idea is for users to be able to change the settings they want on the object, so we only add it one time.
        using (var context = _contextFactory.CreateDbContext())
        {
            // Seeding stops if the template id is already stored, which leaves any settings a user
            // has changed untouched.
            if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.TextCanvasTemplateId))
                return;

            // The object id is fixed too, so if an object row with that id already exists under
            // any template, the method returns rather than adding a second row with the same id.
            if (await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.TextCanvasObjectId))
                return;

            CanvasTemplate canvasTemplate = GetFactoryDefaultTextCanvasTemplate();
            // Adding the template also tracks the object in its CanvasObjects collection, so the
            // single SaveChangesAsync inserts both rows.
            context.CanvasTemplates.Add(canvasTemplate);
            await context.SaveChangesAsync();
        }
    }


    /// <summary>
    /// Differs from the text default: it is anchored bottom-left, italic and centred, uses
    /// PagesToAddTo.None and FileScope.SingleFile, and sets no text of its own.
    /// </summary>
    CanvasTemplate GetFactoryDefaultPartInstrumentsCanvasTemplate()
    {
        var partsObject = new PartInstrumentsCanvasObject()
        {
            Id = DefaultCanvasObjectSettings.PartInstrumentsCanvasObjectId,
            PositionAnchor = PageLocation.BottomLeft,
            PagesToAddTo = PagesToAddTo.None,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 0,
            RelativeYMm = 2,
            WidthMm = 60,
            HeightMm = 15,
            Font = "Arial",
            FontSize = 14,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = true,
            TextAlignment = TextAlignment.Center
            , IsButtonDefault = true
        };



        return new CanvasTemplate()
        {
            Id = DefaultCanvasTemplateSettings.PartInstrumentsCanvasTemplateId,
            DisplayName = "Part Instruments",
            DisplayIndex = 0,
            CanvasObjects = [partsObject],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Follows the same two-step existence check as the text seeder, keyed on the part-instruments
    /// ids.
    /// </summary>
    async Task CreateDefaultPartInstrumentsCanvasObjectIfRequiredAsync()
    {
        // the idea is for users to be able to change the settings they want on the object, so we only add it one time.
        using (var context = _contextFactory.CreateDbContext())
        {
            if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.PartInstrumentsCanvasTemplateId))
                return;

            if (await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.PartInstrumentsCanvasObjectId))
                return;

            CanvasTemplate canvasTemplate = GetFactoryDefaultPartInstrumentsCanvasTemplate();
            context.CanvasTemplates.Add(canvasTemplate);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Serves both part and desk numbers with ids chosen by the caller; isDeskNumber true gives a
    /// template named Desk Numbers whose object has IsDeskNumber set, while false gives Part
    /// Numbers.
    /// </summary>
    CanvasTemplate GetFactoryDefaultPartOrDeskNumberCanvasTemplate(Guid objectId, Guid templateId, bool isDeskNumber)
    {
        // Bold, 26-point, right-aligned text anchored middle-left at zero offset; TotalStyle and
        // FractionBarDisplayType are the same for both variants.
        var partsObject = new PartNumbersCanvasObject()
        {
            Id = objectId,
            PositionAnchor = PageLocation.LeftCenter,
            PagesToAddTo = PagesToAddTo.FirstPage,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 0,
            WidthMm = 40,
            HeightMm = 15,
            Font = "Arial",
            FontSize = 26,
            FontHexColor = "#000000",
            IsBold = true,
            IsItalic = false,
            TextAlignment = TextAlignment.Right,
            TotalStyle = TotalStyle.TotalOnAll,
            IsDeskNumber = isDeskNumber,
            IsButtonDefault = true,
            FractionBarDisplayType = FractionBarDisplayType.Always

        };



        return new CanvasTemplate()
        {
            Id = templateId,
            DisplayName = isDeskNumber ? "Desk Numbers" : "Part Numbers",
            DisplayIndex = 0,
            CanvasObjects = [partsObject],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// The existence checks use the passed ids, so the part and desk variants are seeded
    /// independently, and a second call with the same ids adds nothing.
    /// </summary>
    async Task CreateDefaultPartNumbersCanvasObjectIfRequiredAsync(Guid objectId, Guid templateId, bool isDeskNumber)
    {
        // the idea is for users to be able to change the settings they want on the object, so we only add it one time.
        using (var context = _contextFactory.CreateDbContext())
        {
            if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == templateId))
                return;

            if (await context.CanvasObjects.AnyAsync(tco => tco.Id == objectId))
                return;

            CanvasTemplate canvasTemplate = GetFactoryDefaultPartOrDeskNumberCanvasTemplate(objectId, templateId, isDeskNumber);
            context.CanvasTemplates.Add(canvasTemplate);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Matches the text default in position, size and font, but the object holds a TextTemplate,
    /// empty at first, instead of Text.
    /// </summary>
    CanvasTemplate GetFactoryDefaultWorkDetailsCanvasTemplate()
    {
        var partsObject = new WorkDetailsCanvasObject()
        {
            Id = DefaultCanvasObjectSettings.WorkDetailsCanvasObjectId,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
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
            TextTemplate = ""
            , IsButtonDefault = true

        };

        return new CanvasTemplate()
        {
            Id = DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId,
            DisplayName = "Work details",
            DisplayIndex = 0,
            CanvasObjects = [partsObject],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Uses the same check-then-add pattern, keyed on the work-details ids.
    /// </summary>
    async Task CreateDefaultWorkDetailsCanvasObjectIfRequired()
    {
        // the idea is for users to be able to change the settings they want on the object, so we only add it one time.
        using (var context = _contextFactory.CreateDbContext())
        {
            if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId))
                return;

            if (await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.WorkDetailsCanvasObjectId))
                return;

            CanvasTemplate canvasTemplate = GetFactoryDefaultWorkDetailsCanvasTemplate();
            context.CanvasTemplates.Add(canvasTemplate);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Public and static, unlike the other factories, so it can build this template without an
    /// EditorService instance.
    /// </summary>
    public static CanvasTemplate GetFactoryDefaultBlankPageForTurnCanvasTemplate()
    {
        // Reuses TextCanvasObject with a fixed sentence, centred on the page in a box 60 mm wide
        // and 21 mm high.
        var textObject = new TextCanvasObject()
        {
            Id = DefaultCanvasObjectSettings.BlankPageForTurnCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.MultipleFiles,
            RelativeXMm = 0,
            RelativeYMm = 0,
            WidthMm = 60,
            HeightMm = 21,
            Font = "Arial",
            FontSize = 14,
            FontHexColor = "#000000",
            IsBold = false,
            IsItalic = true,
            TextAlignment =TextAlignment.Center,
            Text = "This page is intentionally left blank to facilitate page turns"
            , IsButtonDefault = true

        };

        // Only this template is a SystemPage, allows adding and removing objects, and sets a
        // TemplateTypeId.
        return new CanvasTemplate()
        {
            Id = DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId,
            DisplayName = "Blank Page For Turn",
            DisplayIndex = 0,
            CanvasObjects = [textObject],
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = true,
            IsEditable = true,
            Type = PageType.NewPage,
            TemplateTypeId=DefaultCanvasTemplateTypeSettings.BlankPageId
        };
    }

    /// <summary>
    /// Like the other seeders, it checks the template id and the object id, and it may update an
    /// existing row instead of inserting a new one.
    /// </summary>
    async Task CreateDefaultBlankPageForTurnCanvasObjectIfRequired()
    {
        // the idea is for users to be able to change the settings they want on the object, so we only add it one time.
        using (var context = _contextFactory.CreateDbContext())
        {
            // A stored template with this id but no TemplateTypeId is given BlankPageId directly
            // in the database; ExecuteUpdateAsync runs without loading or tracking the row, so no
            // SaveChangesAsync is needed.
            if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId && tco.TemplateTypeId == null))
            {
                //this is the setup that created this system in the first place and we should now move it to the new id.

                await context.CanvasTemplates
                    .Where(ct => ct.Id == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId)
                    .ExecuteUpdateAsync(setters =>
                        setters.SetProperty(p => p.TemplateTypeId, DefaultCanvasTemplateTypeSettings.BlankPageId));


                // After the update the template exists with its type set, so there is nothing left
                // to insert.
                return;
            }


            // This check must come after the one above: in the reverse order, a row with a null
            // type id would return here and never be updated.
            if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId))
                return;

            if (await context.CanvasObjects.AnyAsync(tco => tco.Id == DefaultCanvasObjectSettings.BlankPageForTurnCanvasObjectId))
                return;

            // Reached only when no template or object with these ids exists, so the new one is
            // inserted with its type id already set.
            CanvasTemplate canvasTemplate = GetFactoryDefaultBlankPageForTurnCanvasTemplate();
            context.CanvasTemplates.Add(canvasTemplate);
            await context.SaveChangesAsync();
        }
    }
    #endregion
}
