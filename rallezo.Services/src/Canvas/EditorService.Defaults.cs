/*
 * Builds factory-default canvas templates and stores each one only if its id is not already in the
 * database. Each shape has a pair of methods. A Get builder returns a new, unsaved CanvasTemplate
 * that wraps exactly one CanvasObject with fixed ids from DefaultCanvasObjectSettings and
 * DefaultCanvasTemplateSettings. A matching Create...IfRequired method opens its own context from
 * _contextFactory, checks the template id, and inserts the built template when the id is missing.
 * Boolean flags let one builder serve two variants: oval or circle, line or arrow, freeform line
 * or freeform arrow. No method depends on another having run first, and repeated calls after the
 * first successful insert change nothing.
 */
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Settings;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    #region Default Templates

    /// <summary>
    /// Seeds the rectangle template with the same check-then-insert pattern as the other Create
    /// methods. The context comes from the factory and is disposed when the method returns, so
    /// nothing tracked here leaks into other calls.
    /// </summary>
    private async Task CreateDefaultRectangleCanvasObjectIfRequired()
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        // The lookup uses only the template id; the object ids are never queried. If a row with
        // this id already exists, even one the user has edited, it is kept as is and nothing is
        // inserted.
        if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == DefaultCanvasTemplateSettings.RectangleCanvasTemplateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultRectangleCanvasTemplate();
        // Adding the template makes Entity Framework Core track its whole graph, including the
        // CanvasObjects list. The single SaveChangesAsync call then inserts the template and its
        // object together.
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The isCircle flag picks the ids, the name and the width. For example, isCircle true gives a
    /// 20 by 20 mm box with IsCircle set and the name "Circle". False gives a 30 by 20 mm "Oval".
    /// Both are placed 10 mm from a centre anchor on all pages.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultOvalCanvasTemplate(bool isCircle)
    {
        // The colours are #AARRGGBB strings. An alpha of 00 makes the fill fully transparent, so
        // only the opaque black 1.0 stroke is drawn.
        OvalCanvasObject ovalCanvasObject = new OvalCanvasObject
        {
            Id = isCircle ? DefaultCanvasObjectSettings.CircleCanvasObjectId : DefaultCanvasObjectSettings.OvalCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 10,
            RelativeYMm = 10,
            WidthMm = isCircle ? 20 : 30,
            HeightMm = 20,
            IsCircle = isCircle,
            IsButtonDefault = true,
            FillHexColor = "#00FFFFFF",
            StrokeHexColor = "#FF000000",
            StrokeWidth = 1.0f
        };

        // Each default template holds one object and has CanAddRemoveObjects set to false. It is
        // marked mandatory and in use, but IsEditable stays true. DisplayIndex is 0 here, as in
        // every other default template in this file.
        CanvasTemplate canvasTemplate = new CanvasTemplate
        {
            Id = isCircle ? DefaultCanvasTemplateSettings.CircleCanvasTemplateId : DefaultCanvasTemplateSettings.OvalCanvasTemplateId,
            DisplayName = isCircle ? "Circle" : "Oval",
            DisplayIndex = 0,
            CanvasObjects = new List<CanvasObject> { ovalCanvasObject },
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };

        return canvasTemplate;
    }

    /// <summary>
    /// Inserts the oval or circle template unless its id is already stored. Calling it once with
    /// true and once with false seeds both variants independently.
    /// </summary>
    private async Task CreateDefaultOvalCanvasObjectIfRequired(bool isCircle)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        // This ternary must pick the same id that GetFactoryDefaultOvalCanvasTemplate assigns. If
        // the two ever diverged, the check would look for an id the insert never writes, and every
        // call would try to add the template again.
        Guid templateId = isCircle ? DefaultCanvasTemplateSettings.CircleCanvasTemplateId : DefaultCanvasTemplateSettings.OvalCanvasTemplateId;
        if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == templateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultOvalCanvasTemplate(isCircle);
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The isArrow flag changes only the ids, the name and EndArrowHead, which becomes Normal
    /// instead of None. Both variants are a solid line in a 50 mm wide box with zero height, start
    /// from a centre StartCorner, and never have a start arrowhead.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultLineCanvasTemplate(bool isArrow)
    {
        LineCanvasObject lineCanvasObject = new LineCanvasObject
        {
            Id = isArrow ? DefaultCanvasObjectSettings.ArrowCanvasObjectId : DefaultCanvasObjectSettings.LineCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 10,
            RelativeYMm = 10,
            WidthMm = 50,
            HeightMm = 0,
            StartCorner = PageLocation.Center,
            LineStyle = LineStyle.Solid,
            StartArrowHead = ArrowHead.ArrowHeadNone,
            EndArrowHead = isArrow ? ArrowHead.ArrowHeadTriangle : ArrowHead.ArrowHeadNone,
            IsButtonDefault = true,
            FillHexColor = "#00FFFFFF",
            StrokeHexColor = "#FF000000",
            StrokeWidth = 1.0f
        };

        // The same fixed template flags as the other defaults are used; only the id and name
        // follow isArrow.
        CanvasTemplate canvasTemplate = new CanvasTemplate
        {
            Id = isArrow ? DefaultCanvasTemplateSettings.ArrowCanvasTemplateId : DefaultCanvasTemplateSettings.LineCanvasTemplateId,
            DisplayName = isArrow ? "Arrow" : "Line",
            DisplayIndex = 0,
            CanvasObjects = new List<CanvasObject> { lineCanvasObject },
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };

        return canvasTemplate;
    }

    /// <summary>
    /// Check-then-insert for the line or arrow template. The id chosen here has to match the one
    /// the builder sets.
    /// </summary>
    private async Task CreateDefaultLineCanvasObjectIfRequired(bool isArrow)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        Guid templateId = isArrow ? DefaultCanvasTemplateSettings.ArrowCanvasTemplateId : DefaultCanvasTemplateSettings.LineCanvasTemplateId;
        if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == templateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultLineCanvasTemplate(isArrow);
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The outline is passed as an array of point lists with a single entry, so it describes
    /// exactly one closed shape of eight points. Every coordinate lies between 0 and 1. The points
    /// run round from (0.5, 0.0) through (1.0, 0.4) and (0.0, 0.6) back towards the start.
    /// FreeformGeometry.Serialize turns them into the string stored in OutlineJson.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultFreeformCanvasTemplate()
    {
        var canvasObject = new FreeformCanvasObject
        {
            Id = DefaultCanvasObjectSettings.FreeformCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 10,
            RelativeYMm = 10,
            WidthMm = 30,
            HeightMm = 20,
            IsButtonDefault = true,
            FillHexColor = "#00FFFFFF",
            StrokeHexColor = "#FF000000",
            StrokeWidth = 1.0f,
            OutlineJson = FreeformGeometry.Serialize(new IReadOnlyList<LinePoint>[]
            {
                new[]
                {
                    new LinePoint(0.5, 0.0),
                    new LinePoint(0.8, 0.08),
                    new LinePoint(1.0, 0.4),
                    new LinePoint(0.9, 0.8),
                    new LinePoint(0.6, 1.0),
                    new LinePoint(0.25, 0.9),
                    new LinePoint(0.0, 0.6),
                    new LinePoint(0.1, 0.2)
                }
            })
        };

        // The template is returned directly rather than through a local variable; its flags match
        // the other default templates.
        return new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.FreeformCanvasTemplateId,
            DisplayName = "Freeform",
            DisplayIndex = 0,
            CanvasObjects = new List<CanvasObject> { canvasObject },
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Seeds the freeform shape template when its fixed id is missing, using the same single-save
    /// pattern as the other methods.
    /// </summary>
    private async Task CreateDefaultFreeformCanvasObjectIfRequired()
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        if (await context.CanvasTemplates.AnyAsync(tco =>
                tco.Id == DefaultCanvasTemplateSettings.FreeformCanvasTemplateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultFreeformCanvasTemplate();
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// A single open path of seven points is serialized into PathJson. The x values rise steadily
    /// from 0.0 to 1.0 while y swings between 0 and 1. The box is 50 by 10 mm. With isArrow true,
    /// only the end of the path gets a Normal arrowhead, and the arrow ids and the name "Freeform
    /// arrow" are used.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultFreeformLineCanvasTemplate(bool isArrow)
    {
        var canvasObject = new FreeformLineCanvasObject
        {
            Id = isArrow
                ? DefaultCanvasObjectSettings.FreeformArrowCanvasObjectId
                : DefaultCanvasObjectSettings.FreeformLineCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 10,
            RelativeYMm = 10,
            WidthMm = 50,
            HeightMm = 10,
            LineStyle = LineStyle.Solid,
            StartArrowHead = ArrowHead.ArrowHeadNone,
            EndArrowHead = isArrow ? ArrowHead.ArrowHeadTriangle : ArrowHead.ArrowHeadNone,
            IsButtonDefault = true,
            FillHexColor = "#00FFFFFF",
            StrokeHexColor = "#FF000000",
            StrokeWidth = 1.0f,
            PathJson = FreeformLineGeometry.Serialize(new[]
            {
                new LinePoint(0.0, 1.0),
                new LinePoint(0.15, 0.2),
                new LinePoint(0.35, 0.0),
                new LinePoint(0.5, 0.5),
                new LinePoint(0.65, 1.0),
                new LinePoint(0.85, 0.8),
                new LinePoint(1.0, 0.0)
            })
        };

        return new CanvasTemplate
        {
            Id = isArrow
                ? DefaultCanvasTemplateSettings.FreeformArrowCanvasTemplateId
                : DefaultCanvasTemplateSettings.FreeformLineCanvasTemplateId,
            DisplayName = isArrow ? "Freeform arrow" : "Freeform line",
            DisplayIndex = 0,
            CanvasObjects = new List<CanvasObject> { canvasObject },
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Check-then-insert for the freeform line or arrow. The template id is chosen with the same
    /// condition the builder uses, so the check and the insert refer to the same row.
    /// </summary>
    private async Task CreateDefaultFreeformLineCanvasObjectIfRequired(bool isArrow)
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        Guid templateId = isArrow
            ? DefaultCanvasTemplateSettings.FreeformArrowCanvasTemplateId
            : DefaultCanvasTemplateSettings.FreeformLineCanvasTemplateId;

        if (await context.CanvasTemplates.AnyAsync(tco => tco.Id == templateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultFreeformLineCanvasTemplate(isArrow);
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The relative position and size are all zero. The marked span is instead given by start and
    /// end points: page 0 at (40, 60) mm to page 0 at (150, 120) mm. The fill alpha of 99 makes it
    /// partly transparent white, and HasBackground is false. Marker, arrow and label colours are
    /// each opaque black. Both marker styles are enabled with 12 mm markers, two arrowheads per
    /// page and a 15 mm corner margin. The start and end labels are drawn in bold 10 pt Arial.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultCutCanvasTemplate()
    {
        var canvasObject = new CutCanvasObject
        {
            Id = DefaultCanvasObjectSettings.CutCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 0,
            RelativeYMm = 0,
            WidthMm = 0,
            HeightMm = 0,
            IsButtonDefault = true,
            FillHexColor = "#99FFFFFF",
            StrokeHexColor = "#FF000000",
            MarkerHexColor = "#FF000000",
            ArrowHexColor = "#FF000000",
            LabelHexColor = "#FF000000",
            HasBackground = false,
            StrokeWidth = 1.5f,
            CutMarkerStyle = CutMarkerStyle.Both,
            MarkerHeightMm = 12,
            MarkerLineWidth = 3,
            CutLinkStyle = CutLinkStyle.None,
            ArrowHeadsPerPage = 2,
            CornerMarginMm = 15,
            StartPageIndex = 0,
            StartXMm = 40,
            StartYMm = 60,
            EndPageIndex = 0,
            EndXMm = 150,
            EndYMm = 120,
            StartLabel = "vi-",
            EndLabel = "-de",
            LabelFont = "Arial",
            LabelFontSize = 10,
            LabelIsBold = true,
            LabelIsItalic = false
        };

        return new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.CutCanvasTemplateId,
            DisplayName = "Cut",
            DisplayIndex = 0,
            CanvasObjects = new List<CanvasObject> { canvasObject },
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Adds the cut template only when its fixed template id is not yet stored.
    /// </summary>
    private async Task CreateDefaultCutCanvasObjectIfRequired()
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        if (await context.CanvasTemplates.AnyAsync(tco =>
                tco.Id == DefaultCanvasTemplateSettings.CutCanvasTemplateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultCutCanvasTemplate();
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The excerpt uses the same start and end coordinates, marker sizes and label font as the cut.
    /// It sets no fill, stroke, arrow or link values and uses only corner markers. Both labels are
    /// set to empty strings.
    /// </summary>
    private CanvasTemplate GetFactoryDefaultExcerptCanvasTemplate()
    {
        var canvasObject = new ExcerptCanvasObject
        {
            Id = DefaultCanvasObjectSettings.ExcerptCanvasObjectId,
            PositionAnchor = PageLocation.Center,
            PagesToAddTo = PagesToAddTo.AllPages,
            FileScope = FileScope.SingleFile,
            RelativeXMm = 0,
            RelativeYMm = 0,
            WidthMm = 0,
            HeightMm = 0,
            IsButtonDefault = true,
            MarkerHexColor = "#FF000000",
            LabelHexColor = "#FF000000",
            CutMarkerStyle = CutMarkerStyle.CornerMarkers,
            MarkerHeightMm = 12,
            MarkerLineWidth = 3,
            StartPageIndex = 0,
            StartXMm = 40,
            StartYMm = 60,
            EndPageIndex = 0,
            EndXMm = 150,
            EndYMm = 120,
            StartLabel = "",
            EndLabel = "",
            LabelFont = "Arial",
            LabelFontSize = 10,
            LabelIsBold = true,
            LabelIsItalic = false
        };

        return new CanvasTemplate
        {
            Id = DefaultCanvasTemplateSettings.ExcerptCanvasTemplateId,
            DisplayName = "Excerpt",
            DisplayIndex = 0,
            CanvasObjects = new List<CanvasObject> { canvasObject },
            IsMandatory = true,
            IsInUse = true,
            CanAddRemoveObjects = false,
            IsEditable = true,
            Type = PageType.ExistingPage
        };
    }

    /// <summary>
    /// Last seeding step in the group. It follows the same pattern, with a private context, an id
    /// check, then one add and one save.
    /// </summary>
    private async Task CreateDefaultExcerptCanvasObjectIfRequired()
    {
        using ApplicationDbContext context = _contextFactory.CreateDbContext();
        if (await context.CanvasTemplates.AnyAsync(tco =>
                tco.Id == DefaultCanvasTemplateSettings.ExcerptCanvasTemplateId))
        {
            return;
        }

        CanvasTemplate canvasTemplate = GetFactoryDefaultExcerptCanvasTemplate();
        context.CanvasTemplates.Add(canvasTemplate);
        await context.SaveChangesAsync();
    }

    #endregion
}
