/*
 * Holds a stroked freeform line or arrow whose path is a list of points relative to its own box,
 * plus a line style and a head at each end. Edits follow one route. They read PagePath, change it
 * through FreeformLineGeometry, and write it back with SetPagePath, which replaces the position,
 * size and stored path together. IsEditingPoints and SelectedPoint are shared by the editing
 * methods and reset on deselection, and SelectedPoint is a plain index into the path. Hit testing
 * tries the point handles first, then the box handles, then the smoothed stroke, then the arrow
 * heads.
 */
using Avalonia.Media;
using rallezo.Domain.Entities;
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
/// A canvas object whose line is an arbitrary open path — one that is stroked,
/// not filled. The path is kept in object-local coordinates, so that the line
/// scales with the object's width and height.
/// </summary>
public class FreeformLineCanvasObject : ShapeCanvasObject, IPointEditingCanvasObject
{
    /// <summary>
    /// Names of the point-editing properties, so the strings match
    /// those of the filled freeform shape.
    /// </summary>
    public static readonly IReadOnlySet<string> EditingProperties = new HashSet<string>
    {
        nameof(IPointEditingCanvasObject.IsEditingPoints),
        nameof(SelectedPoint),
        nameof(IPointEditingCanvasObject.ShowsBoxHandles),
    };

    /// <summary>
    /// Starts empty, so PagePath has no points and IsClickInsideBounds returns false until a path
    /// is loaded or set.
    /// </summary>
    private IReadOnlyList<LinePoint> _path = Array.Empty<LinePoint>();
    public IReadOnlyList<LinePoint> Path
    {
        get => _path;
        set => this.RaiseAndSetIfChanged(ref _path, value);
    }

    private rallezo.Domain.Entities.LineStyle _lineStyle;
    public rallezo.Domain.Entities.LineStyle LineStyle
    {
        get => _lineStyle;
        set => this.RaiseAndSetIfChanged(ref _lineStyle, value);
    }

    /// <summary>
    /// ArrowHead.ArrowHeadNone at an end removes the hit area around that end in IsClickInsideBounds. Any
    /// other value adds it.
    /// </summary>
    private rallezo.Domain.Entities.ArrowHead _startArrowHead;
    public rallezo.Domain.Entities.ArrowHead StartArrowHead
    {
        get => _startArrowHead;
        set => this.RaiseAndSetIfChanged(ref _startArrowHead, value);
    }

    private rallezo.Domain.Entities.ArrowHead _endArrowHead;
    public rallezo.Domain.Entities.ArrowHead EndArrowHead
    {
        get => _endArrowHead;
        set => this.RaiseAndSetIfChanged(ref _endArrowHead, value);
    }

    private bool _isEditingPoints;
    /// <summary>
    /// Whether the path is being shaped with its point handles. Cleared when
    /// the object is deselected.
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
    /// Null when no point is selected. Otherwise it is an index used against PagePath, the same
    /// list every editing method reads.
    /// </summary>
    private int? _selectedPoint;
    /// <summary>
    /// The selected path point, by its position in <see cref="Path"/>.
    /// Cleared with the edit.
    /// </summary>
    public int? SelectedPoint
    {
        get => _selectedPoint;
        set => this.RaiseAndSetIfChanged(ref _selectedPoint, value);
    }

    /// <summary>
    /// Whether a point of this object's path is selected.
    /// </summary>
    public bool HasSelectedPoint => SelectedPoint != null;

    // The point handles replace the box handles while the path is edited
    // directly.
    public bool ShowsBoxHandles => IsSelected && !IsEditingPoints;

    public FreeformLineCanvasObject(ISettingsService settingsService,
        IEditorService editorService, TranslationSource translationSource)
        : base(settingsService, editorService, translationSource)
    {
        // The line is only stroked, so the fill it inherits from the shape base class is made
        // transparent.
        FillColor = Colors.Transparent;
        // WhenAnyValue emits the current value at once and then every change. ShowsBoxHandles
        // depends on IsSelected, so it is re-announced each time, and deselecting ends point
        // editing.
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
    /// The path as the page sees it: canvas-local page points. The model's
    /// version lives in <see cref="Path"/>.
    /// </summary>
    public IReadOnlyList<LinePoint> PagePath =>
        FreeformLineGeometry.ToBox(Path, Width, Height)
            .Select(point => new LinePoint(point.X + X, point.Y + Y))
            .ToList();

    public async Task InitialiseAsync(double canvasWidth, double canvasHeight,
        int pageIndex, string fullFileName, bool isArrow, bool isInPageTemplate = false)
    {
        // isArrow only chooses which stored default to start from. The arrow heads then come from
        // that model.
        var defaultId = isArrow ?
            DefaultCanvasObjectSettings.FreeformArrowCanvasObjectId :
            DefaultCanvasObjectSettings.FreeformLineCanvasObjectId;
        var model = await _editorService.GetFreeformLineCanvasObjectModelByIdAsync(defaultId);

        if (model == null)
        {
            // Without the stored default there is nothing to build the line from, so creation
            // fails.
            throw new InvalidOperationException("Error");
        }

        InitialiseFrom(model, canvasWidth, canvasHeight, pageIndex, fullFileName, isInPageTemplate);
        LineStyle = model.LineStyle;
        StartArrowHead = model.StartArrowHead;
        EndArrowHead = model.EndArrowHead;
        Path = model.Path;
    }

    /// <summary>
    /// Applies a new path given in canvas-local page points, moving the shape
    /// there and reshaping it to span their bounding box.
    /// </summary>
    public void SetPagePath(IReadOnlyList<LinePoint> points)
    {
        // FromPage gives the bounding box of the page points and the path expressed relative to
        // it. Replacing all five values keeps the next PagePath consistent with the points passed
        // in.
        var (left, top, width, height, path) = FreeformLineGeometry.FromPage(points);
        Width = width;
        Height = height;
        X = left;
        Y = top;
        Path = path;
    }

    /// <summary>
    /// The index of the path point a click near the given canvas point has
    /// picked up, if any.
    /// </summary>
    public int? GetClickedPoint(double clickX, double clickY) =>
        FreeformLineGeometry.NearestPoint(PagePath, new LinePoint(clickX, clickY), 5d);

    /// <summary>
    /// Moves a path point to the given canvas position.
    /// </summary>
    public void MovePoint(int index, double x, double y) =>
        SetPagePath(FreeformLineGeometry.WithPointMoved(PagePath, index, new LinePoint(x, y)));

    /// <summary>
    /// Inserts a point where the path passes under a click — only within half
    /// the stroke width plus a few pixels of it — making it the selected point.
    /// Returns its new index, or null when the click was far enough from the
    /// path to be left alone.
    /// </summary>
    public int? InsertPointAt(double clickX, double clickY)
    {
        // The same reach as the stroke hit test: StrokeWidth 2 gives 5 canvas units, StrokeWidth 6
        // gives 7.
        var reach = StrokeWidth / 2 + 4d;
        var path = PagePath;

        // The path is searched as an open list (false, where the outline rings pass true), so no
        // span joins the last point back to the first. The third item only ranks rings, so it is
        // unused with a single path.
        if (FreeformCurve.NearestSpan(path, false, new LinePoint(clickX, clickY), reach) is not (var span, var insert, _))
        {
            return null;
        }

        SetPagePath(FreeformLineGeometry.WithPointInserted(path, span, insert));
        // The new point follows the span's first point, so its index is span + 1. It is set after
        // SetPagePath so it refers to the new list.
        SelectedPoint = span + 1;
        return SelectedPoint;
    }

    /// <summary>
    /// Picks up, for dragging, the path point at the given canvas position — or,
    /// failing that, inserts one where the path passes under it, making it the
    /// selected point. Returns the point to drag, or null when the click missed
    /// the path by more than its reach (selecting nothing).
    /// </summary>
    public LinePoint? PickPointAt(double clickX, double clickY)
    {
        // An existing point within 5 units wins over inserting, so clicking on a vertex does not
        // add another beside it. When both tests miss, SelectedPoint becomes null.
        SelectedPoint = GetClickedPoint(clickX, clickY) ?? InsertPointAt(clickX, clickY);
        // The point is read from the rebuilt PagePath, so after an insert it is the newly added
        // point.
        return SelectedPoint is { } index ? PagePath[index] : null;
    }

    /// <summary>
    /// Moves the selected path point to the given canvas position.
    /// </summary>
    public void MoveSelectedPoint(double x, double y)
    {
        // With no point selected, the move is ignored.
        if (SelectedPoint is { } index)
        {
            MovePoint(index, x, y);
        }
    }

    /// <summary>
    /// Deletes the selected path point, clearing the selection, and returns
    /// whether anything was removed. Nothing is removed when the path cannot
    /// spare the point.
    /// </summary>
    public bool RemoveSelectedPoint()
    {
        // WithPointRemoved returns null when the path cannot spare the point. False is returned
        // then and the selection is kept.
        if (SelectedPoint is not { } index ||
            FreeformLineGeometry.WithPointRemoved(PagePath, index) is not { } path)
        {
            return false;
        }

        SetPagePath(path);
        SelectedPoint = null;
        return true;
    }

    /// <summary>
    /// Nudges the selected path point by the given canvas distances, returning
    /// whether there was one to nudge.
    /// </summary>
    public bool NudgeSelectedPoint(double dx, double dy)
    {
        if (SelectedPoint is not { } index)
        {
            return false;
        }

        // A selected point at (10, 20) nudged by (0, -2) goes to (10, 18). SetPagePath recomputes
        // the box, so nudging a point on its edge also changes X, Y, Width or Height.
        var point = PagePath[index];
        MovePoint(index, point.X + dx, point.Y + dy);
        return true;
    }

    /// <inheritdoc />
    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        // With the path being shaped, a click on one of its points belongs to
        // it.
        if (IsEditingPoints && GetClickedPoint(clickX, clickY) != null)
        {
            return true;
        }

        // The box handles overrule the path, as with any other shape.
        if (ShowsBoxHandles && IsClickInsideSelectionHandle(clickX, clickY))
        {
            return true;
        }

        var point = new LinePoint(clickX, clickY);
        var path = PagePath;

        // An empty path has no stroke and no ends. Returning here also keeps path[0] and path[^1]
        // below from failing.
        if (path.Count == 0)
        {
            return false;
        }

        // The stroke, measured along the smoothed line.
        if (FreeformLineGeometry.DistanceToLine(FreeformCurve.Smooth(path, false), point) <= StrokeWidth / 2 + 4d)
        {
            return true;
        }

        // An arrow head counts within its reach around the path's ends.
        var head = CanvasLineGeometry.ArrowHeadLength(StrokeWidth) / 2 + 4;

        // && binds tighter than ||, so each head is tested only against its own end: the start
        // head with path[0], the end head with the last point. Both ends are the raw points, not
        // smoothed ones.
        return StartArrowHead != rallezo.Domain.Entities.ArrowHead.ArrowHeadNone && IsWithin(path[0], point, head) ||
               EndArrowHead != rallezo.Domain.Entities.ArrowHead.ArrowHeadNone && IsWithin(path[^1], point, head);
    }

    /// <summary>
    /// Squared distances are compared, so no square root is needed. A point at (0, 0), a click at
    /// (3, 4) and reach 5 give 9 + 16 = 25 &lt;= 25, a hit on the boundary.
    /// </summary>
    private static bool IsWithin(LinePoint point, LinePoint click, double reach) =>
        (point.X - click.X) * (point.X - click.X) + (point.Y - click.Y) * (point.Y - click.Y) <= reach * reach;

    /// <summary>
    /// Hidden box handles cannot be hit, so while points are edited a click where a handle would be
    /// falls through to the path tests.
    /// </summary>
    public override bool IsClickInsideSelectionHandle(double clickX, double clickY) =>
        ShowsBoxHandles && base.IsClickInsideSelectionHandle(clickX, clickY);

    public override CanvasObjectModel ToModel()
    {
        // ToShapeModel fills the shared shape fields. The style, both heads and the object-local
        // path are added here.
        var model = this.ToShapeModel<FreeformLineCanvasObjectModel>();
        model.LineStyle = LineStyle;
        model.StartArrowHead = StartArrowHead;
        model.EndArrowHead = EndArrowHead;
        model.Path = Path;

        return model;
    }
}
