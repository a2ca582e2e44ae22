/*
 * Models a selection rectangle whose only stored geometry is four UnitsNet lengths: an offset from
 * a chosen page anchor, and a size. Every unit-specific property reads and writes one of these
 * lengths, converting and rounding on the way. SetLength raises change notifications for all
 * sibling views, so bindings in every unit refresh together. Absolute canvas X and Y have no
 * fields; they are derived through CanvasPositionHelper from the anchor, the canvas size and the
 * rectangle size. For that reason, changing the size or the anchor re-applies the previous
 * absolute position, so the rectangle keeps its place on the canvas.
 */
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using UnitsNet;
using UnitsNet.Units;

namespace rallezo.ViewModels.Editor;

public class RectangleSelectingCanvasObject : CanvasObject
{
    /// <summary>
    /// Each array lists every property whose value depends on one stored length, and SetLength
    /// notifies all of them after a write; Width and Height also list AspectRatio because it is
    /// computed from both.
    /// </summary>
    private static readonly string[] RelativeXProperties = ["RelativeXInches", "RelativeXCentimeters", "RelativeXMillimeters", "RelativeX", "X"];
    private static readonly string[] RelativeYProperties = ["RelativeYInches", "RelativeYCentimeters", "RelativeYMillimeters", "RelativeY", "Y"];
    private static readonly string[] WidthProperties = ["WidthInches", "WidthCentimeters", "WidthMillimeters", "Width", "AspectRatio"];
    private static readonly string[] HeightProperties = ["HeightInches", "HeightCentimeters", "HeightMillimeters", "Height", "AspectRatio"];
    protected readonly TranslationSource _translationSource;
    /// <summary>
    /// Lengths keep the unit they were last written in; getters convert on demand, so no unit is
    /// privileged in storage.
    /// </summary>
    private UnitsNet.Length _relativeX;
    private UnitsNet.Length _relativeY;
    private UnitsNet.Length _width;
    private UnitsNet.Length _height;
    private PageLocation _positionAnchor;

    public RectangleSelectingCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource)
        : base(settingsService, editorService)
    {
        _translationSource = translationSource;
        // Recomputes the label whenever the anchor or the translation culture changes; only the
        // anchor picks the key, and the culture serves purely as a re-evaluation trigger.
        RelativeXLabelObservable = this
            .WhenAnyValue(co => co.PositionAnchor)
            .CombineLatest(translationSource.WhenAnyValue(ts => ts.CurrentCulture),
                (anchor, _) => _translationSource[anchor.RelativeXLabelTranslationKey()]);
        RelativeYLabelObservable = this
            .WhenAnyValue(co => co.PositionAnchor)
            .CombineLatest(translationSource.WhenAnyValue(ts => ts.CurrentCulture),
                (anchor, _) => _translationSource[anchor.RelativeYLabelTranslationKey()]);
    }

    public override double X
    {
        // The conversion also takes Width, so the same RelativeX can produce a different X after a
        // resize; SetWidth relies on this when it restores X.
        get => CanvasPositionHelper.GetXFromRelativeX(PositionAnchor, CanvasWidth, RelativeX, Width);
        set
        {
            // X has no backing field: assigning it stores only the recomputed relative offset,
            // which notifies X through RelativeXProperties.
            RelativeX = CanvasPositionHelper.GetRelativeX(PositionAnchor, CanvasWidth, value, Width);
        }
    }

    public override double Y
    {
        get => CanvasPositionHelper.GetYFromRelativeY(PositionAnchor, CanvasHeight, RelativeY, Height);
        set
        {
            RelativeY = CanvasPositionHelper.GetRelativeY(PositionAnchor, CanvasHeight, value, Height);
        }
    }

    public double RelativeXInches
    {
        // All four RelativeX properties view the same field. For example, writing RelativeXInches
        // = 1 stores one inch, after which RelativeX reads 72 because a desktop-publishing point
        // is 1/72 inch.
        get => _relativeX.Inches.Round();
        set => SetLength(ref _relativeX, value, UnitsNet.Units.LengthUnit.Inch, RelativeXProperties);
    }
    public double RelativeXCentimeters
    {
        get => _relativeX.Centimeters.Round();
        set => SetLength(ref _relativeX, value, UnitsNet.Units.LengthUnit.Centimeter, RelativeXProperties);
    }
    public double RelativeXMillimeters
    {
        get => _relativeX.Millimeters.Round();
        set => SetLength(ref _relativeX, value, UnitsNet.Units.LengthUnit.Millimeter, RelativeXProperties);
    }
    public double RelativeX
    {
        get => _relativeX.DtpPoints.Round();
        set => SetLength(ref _relativeX, value, UnitsNet.Units.LengthUnit.DtpPoint, RelativeXProperties);
    }

    public double RelativeYInches
    {
        get => _relativeY.Inches.Round();
        set => SetLength(ref _relativeY, value, UnitsNet.Units.LengthUnit.Inch, RelativeYProperties);
    }
    public double RelativeYCentimeters
    {
        get => _relativeY.Centimeters.Round();
        set => SetLength(ref _relativeY, value, UnitsNet.Units.LengthUnit.Centimeter, RelativeYProperties);
    }
    public double RelativeYMillimeters
    {
        get => _relativeY.Millimeters.Round();
        set => SetLength(ref _relativeY, value, UnitsNet.Units.LengthUnit.Millimeter, RelativeYProperties);
    }
    public double RelativeY
    {
        get => _relativeY.DtpPoints.Round();
        set => SetLength(ref _relativeY, value, UnitsNet.Units.LengthUnit.DtpPoint, RelativeYProperties);
    }

    public double WidthInches
    {
        get => _width.Inches.Round();
        set => SetWidth(value, UnitsNet.Units.LengthUnit.Inch);
    }
    public double WidthCentimeters
    {
        get => _width.Centimeters.Round();
        set => SetWidth(value, UnitsNet.Units.LengthUnit.Centimeter);
    }
    public double WidthMillimeters
    {
        get => _width.Millimeters.Round();
        set => SetWidth(value, UnitsNet.Units.LengthUnit.Millimeter);
    }
    public double Width
    {
        get => _width.DtpPoints.Round();
        set => SetWidth(value, UnitsNet.Units.LengthUnit.DtpPoint);
    }
    private void SetWidth(double value, UnitsNet.Units.LengthUnit unit, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Holds the absolute X, not a relative value; once the width really changes, reassigning
        // it recomputes RelativeX against the new width so the left edge stays where it was on the
        // canvas.
        double previousRelativeX = X;
        if (SetLength(ref _width, value, unit, WidthProperties, name))
        {
            X = previousRelativeX;
        }
    }

    public double HeightInches
    {
        get => _height.Inches.Round();
        set => SetHeight(value, UnitsNet.Units.LengthUnit.Inch);
    }
    public double HeightCentimeters
    {
        get => _height.Centimeters.Round();
        set => SetHeight(value, UnitsNet.Units.LengthUnit.Centimeter);
    }
    public double HeightMillimeters
    {
        get => _height.Millimeters.Round();
        set => SetHeight(value, UnitsNet.Units.LengthUnit.Millimeter);
    }
    public double Height
    {
        get => _height.DtpPoints.Round();
        set => SetHeight(value, UnitsNet.Units.LengthUnit.DtpPoint);
    }
    private void SetHeight(double value, UnitsNet.Units.LengthUnit unit, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Same as SetWidth on the vertical axis: the top edge is pinned by recomputing RelativeY
        // after a real height change.
        double previousRelativeY = Y;
        if (SetLength(ref _height, value, unit, HeightProperties, name))
        {
            Y = previousRelativeY;
        }
    }

    private bool SetLength(
        ref UnitsNet.Length length,
        double value,
        UnitsNet.Units.LengthUnit unit,
        string[] changed,
        [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Compares in the caller's unit after rounding both sides, so a write that rounds to the
        // current value is ignored, raises nothing and returns false, and the size setters then
        // skip restoring the position.
        if (length.As(unit).Round() == value.Round())
            return false;

        // PropertyChanging goes only to the property that was written, while PropertyChanged goes
        // to every name in the list.
        this.RaisePropertyChanging(name);
        // Stores the incoming value unrounded in the given unit; rounding happens only when a
        // getter reads it.
        length = UnitsNet.Length.From(value, unit);
        foreach (string changedName in changed)
        {
            this.RaisePropertyChanged(changedName);
        }

        return true;
    }

    /// <summary>
    /// Uses the rounded point values; a Height of zero yields Infinity or NaN from double division
    /// rather than an exception.
    /// </summary>
    public double AspectRatio => Width / Height;

    public IObservable<string> RelativeXLabelObservable { get; }
    public IObservable<string> RelativeYLabelObservable { get; }
    public PageLocation PositionAnchor
    {
        get => _positionAnchor;
        set
        {
            // Captures the absolute position under the old anchor, then reassigns it under the new
            // one, so RelativeX and RelativeY are re-expressed against the new anchor while the
            // rectangle stays visually in place.
            double previousX = X;
            double previousY = Y;
            this.RaiseAndSetIfChanged(ref _positionAnchor, value);
            X = previousX;
            Y = previousY;
        }
    }

    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        // Handles are checked first because their circles reach up to the handle radius outside
        // the edges, so a click just beyond a corner still counts as a hit.
        if (IsClickInsideSelectionHandle(clickX, clickY))
            return true;

        // Every edge test is inclusive: a click exactly on the border is inside.
        if (clickX < X) return false;

        if (clickY < Y) return false;

        if (clickX > X + Width) return false;

        if (clickY > Y + Height) return false;

        return true;
    }

    /// <summary>
    /// Tries handles in enum declaration order and returns the first whose circle contains the
    /// click; when none does, FirstOrDefault returns the enum's default value.
    /// </summary>
    public SelectionHandleType GetClickedSelectionHandleType(double clickX, double clickY)
        => Enum.GetValues(typeof(SelectionHandleType))
            .Cast<SelectionHandleType>()
            .FirstOrDefault(ht => IsClickInsideSelectionHandle(clickX, clickY, ht));

    public override bool IsClickInsideSelectionHandle(double clickX, double clickY)
    {
        // Check if click is inside any of the selection handle circles
        foreach (SelectionHandleType handleType in Enum.GetValues(typeof(SelectionHandleType)).Cast<SelectionHandleType>())
        {
            if (IsClickInsideSelectionHandle(clickX, clickY, handleType))
                return true;
        }

        return false;
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY, SelectionHandleType handleType)
    {
        // Corner handles sit on the corners and side handles on edge midpoints; with X = 10 and
        // Width = 100, TopSide is centred at x = 60. Unlisted values fall back to the top-left
        // corner.
        double handleCenterX = handleType switch
        {
            SelectionHandleType.TopLeft => X,
            SelectionHandleType.TopSide => X + (Width / 2),
            SelectionHandleType.TopRight => X + Width,
            SelectionHandleType.RightSide => X + Width,
            SelectionHandleType.BottomRight => X + Width,
            SelectionHandleType.BottomSide => X + (Width / 2),
            SelectionHandleType.BottomLeft => X,
            SelectionHandleType.LeftSide => X,
            _ => X
        };

        double handleCenterY = handleType switch
        {
            SelectionHandleType.TopLeft => Y,
            SelectionHandleType.TopSide => Y,
            SelectionHandleType.TopRight => Y,
            SelectionHandleType.RightSide => Y + (Height / 2),
            SelectionHandleType.BottomRight => Y + Height,
            SelectionHandleType.BottomSide => Y + Height,
            SelectionHandleType.BottomLeft => Y + Height,
            SelectionHandleType.LeftSide => Y + (Height / 2),
            _ => Y
        };

        return IsClickInsideSelectionHandle(handleCenterX, handleCenterY, clickX, clickY);
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY, double handleCenterX, double handleCenterY)
    {
        // The radius is in canvas units; comparing squared distances avoids a square root. For
        // example, a click 3 across and 4 down gives 9 + 16 = 25, which equals 5 × 5 and counts as
        // inside.
        int handleRadius = 5;

        double distanceX = handleCenterX - clickX;
        double distanceY = handleCenterY - clickY;
        double distanceSquared = (distanceX * distanceX) + (distanceY * distanceY);
        double radiusSquared = handleRadius * handleRadius;
        return distanceSquared <= radiusSquared;
    }

    public override CanvasObjectModel ToModel()
    {
        // Exports the anchor-relative offsets in points as rounded by the getters, not absolute X
        // and Y, together with the anchor needed to interpret them.
        return new RectangularCanvasObjectModel
        {
            Id = Id,
            WidthPdfUnits = Width,
            HeightPdfUnits = Height,
            RelativeXPdfUnits = RelativeX,
            RelativeYPdfUnits = RelativeY,
            PositionAnchor = PositionAnchor,
            PagesToAddTo = PagesToAddTo
        };
    }
}
