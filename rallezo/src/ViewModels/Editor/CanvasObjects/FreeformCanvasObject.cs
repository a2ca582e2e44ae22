/*
 * Holds a filled freeform shape whose outline is kept as rings of points relative to its own box,
 * and converts between that form and page coordinates. Every edit (moving, inserting, nudging or
 * deleting a point) follows one route. It reads PageOutline, changes it through FreeformGeometry,
 * and writes it back with SetPageOutline, which replaces the box and the stored rings together.
 * The point-editing state, IsEditingPoints and SelectedPoint, is shared by these methods and reset
 * on deselection. SelectedPoint indexes the rings as they are at that moment, so it is set only
 * after the outline it refers to.
 */
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

/// <summary>
/// A canvas object whose fill is an arbitrary closed outline. The outline is
/// kept in object-local coordinates as rings of points, so the shape scales
/// with the object's width and height.
/// </summary>
public class FreeformCanvasObject : ShapeCanvasObject, IPointEditingCanvasObject
{
    /// <summary>
    /// Names of the point-editing properties, so the same strings match
    /// in both freeform classes.
    /// </summary>
    public static readonly IReadOnlySet<string> EditingProperties = new HashSet<string>
    {
        nameof(IPointEditingCanvasObject.IsEditingPoints),
        nameof(SelectedPoint),
        nameof(IPointEditingCanvasObject.ShowsBoxHandles),
    };

    private bool _isEditingPoints;
    /// <summary>
    /// Null when no point is selected. Otherwise Ring picks a ring of the outline and Index a point
    /// within it.
    /// </summary>
    private (int Ring, int Index)? _selectedPoint;

    public FreeformCanvasObject(ISettingsService settingsService,
        IEditorService editorService, TranslationSource translationSource)
        : base(settingsService, editorService, translationSource)
    {
        // WhenAnyValue also emits the current value when subscribed. ShowsBoxHandles is derived
        // from IsSelected and raises nothing by itself, so it is announced here once at
        // construction and again on each selection change. Deselecting ends point editing, which
        // in turn clears SelectedPoint.
        this.WhenAnyValue(x => x.IsSelected).Subscribe(selected =>
        {
            if (!selected)
            {
                IsEditingPoints = false;
            }

            this.RaisePropertyChanged(nameof(ShowsBoxHandles));
        });
    }

    /// <summary>
    /// Starts with no rings, so PageOutline is empty and hit tests find nothing until
    /// InitialiseAsync or SetPageOutline fills it.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<LinePoint>> _outline = Array.Empty<IReadOnlyList<LinePoint>>();
    public IReadOnlyList<IReadOnlyList<LinePoint>> Outline
    {
        get => _outline;
        set => this.RaiseAndSetIfChanged(ref _outline, value);
    }

    /// <summary>
    /// Whether the outline is being shaped with its point handles. Cleared
    /// when the object is deselected.
    /// </summary>
    public bool IsEditingPoints
    {
        get => _isEditingPoints;
        set
        {
            // The guard stops a repeated assignment, such as the deselection handler setting false
            // again, from clearing a selected point.
            if (_isEditingPoints == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _isEditingPoints, value);
            // A point chosen in one editing session never carries over into the next session or
            // into box mode.
            SelectedPoint = null;
            this.RaisePropertyChanged(nameof(ShowsBoxHandles));
        }
    }

    /// <summary>
    /// The selected outline point, by its position in <see cref="Outline"/>
    /// as a `(ring, index)` pair. Cleared with the edit.
    /// </summary>
    public (int Ring, int Index)? SelectedPoint
    {
        get => _selectedPoint;
        set => this.RaiseAndSetIfChanged(ref _selectedPoint, value);
    }

    /// <summary>
    /// Whether a point of this object's outline is selected.
    /// </summary>
    public bool HasSelectedPoint => SelectedPoint != null;

    // The point handles replace the box handles while the outline is edited
    // directly.
    public bool ShowsBoxHandles => IsSelected && !IsEditingPoints;

    /// <summary>
    /// The outline as the page sees it: canvas-local page points, rings first.
    /// The model's version lives in <see cref="Outline"/>.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<LinePoint>> PageOutline =>
        FreeformGeometry.ToBox(Outline, Width, Height)
            .Select(ring => ring.Select(point => new LinePoint(point.X + X, point.Y + Y)).ToList())
            .ToList();

    public async Task InitialiseAsync(double canvasWidth, double canvasHeight,
        int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        var model = await _editorService.GetFreeformCanvasObjectModelByIdAsync(
            DefaultCanvasObjectSettings.FreeformCanvasObjectId);

        // Without the stored default there is nothing to build the shape from, so creation fails
        // instead of leaving an empty outline.
        if (model == null)
        {
            throw new InvalidOperationException("Error");
        }

        InitialiseFrom(model, canvasWidth, canvasHeight, pageIndex, fullFileName, isInPageTemplate);
        // The rings are stored in object-local form. PageOutline scales them by whatever Width and
        // Height hold when it is read.
        Outline = model.Outline;
    }

    /// <summary>
    /// Applies a new outline given in canvas-local page points — rings first —
    /// moving the shape there and reshaping it to span their bounding box.
    /// </summary>
    public void SetPageOutline(IReadOnlyList<IReadOnlyList<LinePoint>> rings)
    {
        // FromPage gives the bounding box of the page points and the rings expressed relative to
        // it. All five values are replaced so the next PageOutline is built from the new box. For
        // example, dragging a point past the left edge lowers X and widens Width.
        var (left, top, width, height, outline) = FreeformGeometry.FromPage(rings);
        Width = width;
        Height = height;
        X = left;
        Y = top;
        Outline = outline;
    }

    /// <summary>
    /// The `(ring, index)` of the outline point a click near the given canvas
    /// point has picked up, if any.
    /// </summary>
    public (int Ring, int Index)? GetClickedPoint(double clickX, double clickY) =>
        FreeformGeometry.NearestPoint(PageOutline, new LinePoint(clickX, clickY), 5d);

    /// <summary>
    /// Moves an outline point to the given canvas position.
    /// </summary>
    public void MovePoint(int ring, int index, double x, double y) =>
        SetPageOutline(FreeformGeometry.WithPointMoved(PageOutline, ring, index, new LinePoint(x, y)));

    /// <summary>
    /// Inserts a point where the outline passes under a click — only within
    /// half the border width plus a few pixels of it, in any of the rings —
    /// making it the selected point. Returns its new `(ring, index)`, or null
    /// when the click was far enough from the outline to be left alone.
    /// </summary>
    public (int Ring, int Index)? InsertPointAt(double clickX, double clickY)
    {
        // The reach grows with the border. StrokeWidth 2 gives 2 / 2 + 4 = 5 canvas units, and
        // StrokeWidth 10 gives 9.
        var reach = StrokeWidth / 2 + 4d;
        // The snapshot is taken once so the ring and span indices found below refer to the same
        // point lists passed to WithPointInserted.
        var rings = PageOutline;
        // Each ring is searched as a closed loop (the true flag) and keeps its index. Rings with
        // no span within reach drop out, and the ring whose span has the lowest third item wins.
        // With no match, FirstOrDefault yields a default tuple whose Span is null.
        var nearest = rings
            .Select((ring, r) => (Ring: r, Span: FreeformCurve.NearestSpan(ring, true, new LinePoint(clickX, clickY), reach)))
            .Where(found => found.Span.HasValue)
            .OrderBy(found => found.Span!.Value.Item3)
            .FirstOrDefault();

        // A null Span covers both an empty outline and a click beyond the reach of every ring.
        if (nearest.Span is not { } span)
        {
            return null;
        }

        SetPageOutline(FreeformGeometry.WithPointInserted(rings, nearest.Ring, span.Item1, span.Item2));
        // The new point follows the span's first point, so its index in that ring is span + 1. It
        // is set after the outline is replaced so it refers to the new lists.
        SelectedPoint = (nearest.Ring, span.Item1 + 1);
        return SelectedPoint;
    }

    /// <summary>
    /// Picks up, for dragging, the outline point at the given canvas position —
    /// or, failing that, inserts one where the outline passes under it, making
    /// it the selected point. Returns the point to drag, or null when the click
    /// missed the outline by more than its reach (selecting nothing).
    /// </summary>
    public LinePoint? PickPointAt(double clickX, double clickY)
    {
        // An existing point within 5 units wins over inserting, so clicking on a vertex does not
        // add another beside it. When both tests miss, SelectedPoint becomes null.
        SelectedPoint = GetClickedPoint(clickX, clickY) ?? InsertPointAt(clickX, clickY);
        // The point is read back from the rebuilt PageOutline, so after an insert it is where the
        // new point landed.
        return SelectedPoint is ({ } ring, { } index) ? PageOutline[ring][index] : null;
    }

    /// <summary>
    /// Moves the selected outline point to the given canvas position.
    /// </summary>
    public void MoveSelectedPoint(double x, double y)
    {
        // With no point selected, the move is ignored.
        if (SelectedPoint is ({ } ring, { } index))
        {
            MovePoint(ring, index, x, y);
        }
    }

    /// <summary>
    /// Deletes the selected outline point, clearing the selection, and returns
    /// whether anything was removed. Nothing is removed when the outline
    /// cannot spare the point.
    /// </summary>
    public bool RemoveSelectedPoint()
    {
        // WithPointRemoved returns null when the point cannot be spared. In that case false is
        // returned and the selection stays as it was.
        if (SelectedPoint is not ({ } ring, { } index) ||
            FreeformGeometry.WithPointRemoved(PageOutline, ring, index) is not { } outline)
        {
            return false;
        }

        SetPageOutline(outline);
        SelectedPoint = null;
        return true;
    }

    /// <summary>
    /// Nudges the selected outline point by the given canvas distances,
    /// returning whether there was one to nudge.
    /// </summary>
    public bool NudgeSelectedPoint(double dx, double dy)
    {
        if (SelectedPoint is not ({ } ring, { } index))
        {
            return false;
        }

        // A selected point at (10, 20) nudged by (1, 0) goes to (11, 20). SetPageOutline
        // recomputes the box, so nudging a point on the box's edge also changes X, Y, Width or
        // Height.
        var point = PageOutline[ring][index];
        MovePoint(ring, index, point.X + dx, point.Y + dy);
        return true;
    }

    /// <inheritdoc />
    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        // With the outline being shaped, a click on one of its points belongs
        // to it.
        if (IsEditingPoints && GetClickedPoint(clickX, clickY) != null)
        {
            return true;
        }

        // The box handles overrule the outline, as with any other shape.
        if (ShowsBoxHandles && IsClickInsideSelectionHandle(clickX, clickY))
        {
            return true;
        }

        var point = new LinePoint(clickX, clickY);
        // Clicks are judged against the smoothed rings, the curve through the points, rather than
        // the straight segments joining them.
        var rings = FreeformCurve.SmoothRings(PageOutline);

        // Inside the fill counts, and so does anything within the same reach used for inserting
        // points. StrokeWidth 4 gives 6 units either side of the outline.
        return FreeformGeometry.Contains(rings, point) ||
               FreeformGeometry.DistanceToOutline(rings, point) <= StrokeWidth / 2 + 4d;
    }

    /// <summary>
    /// Hidden box handles cannot be hit, so while points are edited a click where a handle would be
    /// falls through to the point and outline tests.
    /// </summary>
    public override bool IsClickInsideSelectionHandle(double clickX, double clickY) =>
        ShowsBoxHandles && base.IsClickInsideSelectionHandle(clickX, clickY);

    public override CanvasObjectModel ToModel()
    {
        // ToShapeModel fills the shared shape fields. Only Outline is added here, still in
        // object-local form.
        var model = this.ToShapeModel<FreeformCanvasObjectModel>();
        model.Outline = Outline;

        return model;
    }
}
