/*
 * A rectangular canvas object whose offset and size are each held in one UnitsNet Length and
 * exposed in inches, centimetres, millimetres and 96-per-inch device-independent units. X and Y
 * are not stored. They are computed through CanvasPositionHelper from the anchor, the canvas size,
 * the object size and the relative offset, and writing them writes the relative offset back.
 * Changing width, height or anchor captures X/Y first and reassigns them afterwards, so the object
 * keeps its on-screen place while its relative offset is recomputed. Click tests check eight
 * circular selection handles before the bounding box.
 */
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using UnitsNet;

namespace rallezo.ViewModels.Editor;

public class RectangleSelectingCanvasObject : CanvasObject
{
    protected readonly TranslationSource _translationSource;

    public RectangleSelectingCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService)
    {
        _translationSource = translationSource;
        // The X and Y label streams re-emit whenever the anchor or the translation culture
        // changes. Each looks up the translation key that the current anchor provides for its
        // axis.
        RelativeXLabelObservable = this.WhenAnyValue(co => co.PositionAnchor, co => co._translationSource.CurrentCulture).Select(pa => _translationSource[pa.Item1.RelativeXLabelTranslationKey()]);
        RelativeYLabelObservable = this.WhenAnyValue(co => co.PositionAnchor, co => co._translationSource.CurrentCulture).Select(pa => _translationSource[pa.Item1.RelativeYLabelTranslationKey()]);
    }

    /// <summary>
    /// X depends on Width as well as the anchor and canvas width, so any size change can move it
    /// unless it is restored.
    /// </summary>
    public override double X
    {
        get => CanvasPositionHelper.GetXFromRelativeX(PositionAnchor, CanvasWidth, RelativeX, Width);
        set => RelativeX = CanvasPositionHelper.GetRelativeX(PositionAnchor, CanvasWidth, value, Width);
    }

    public override double Y
    {
        get => CanvasPositionHelper.GetYFromRelativeY(PositionAnchor, CanvasHeight, RelativeY, Height);
        set => RelativeY = CanvasPositionHelper.GetRelativeY(PositionAnchor, CanvasHeight, value, Height);
    }

    /// <summary>
    /// This single field backs all four RelativeX views, so every setter raises change
    /// notifications for all of them plus X.
    /// </summary>
    private Length _relativeX;
    public double RelativeXInches
    {
        get => _relativeX.Inches;
        set
        {
            // Setting the offset in any unit does not preserve X; the object moves by the new
            // offset.
            _relativeX = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(RelativeXInches));
            this.RaisePropertyChanged(nameof(RelativeXCentimeters));
            this.RaisePropertyChanged(nameof(RelativeXMillimeters));
            this.RaisePropertyChanged(nameof(RelativeX));
            this.RaisePropertyChanged(nameof(X)); //since X is derived from RelativeX
        }
    }

    public double RelativeXCentimeters
    {
        get => _relativeX.Centimeters;
        set
        {
            _relativeX = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(RelativeXInches));
            this.RaisePropertyChanged(nameof(RelativeXCentimeters));
            this.RaisePropertyChanged(nameof(RelativeXMillimeters));
            this.RaisePropertyChanged(nameof(RelativeX));
            this.RaisePropertyChanged(nameof(X)); //since X is derived from RelativeX
        }
    }

    public double RelativeXMillimeters
    {
        get => _relativeX.Millimeters;
        set
        {
            _relativeX = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(RelativeXInches));
            this.RaisePropertyChanged(nameof(RelativeXCentimeters));
            this.RaisePropertyChanged(nameof(RelativeXMillimeters));
            this.RaisePropertyChanged(nameof(RelativeX));
            this.RaisePropertyChanged(nameof(X)); //since X is derived from RelativeX
        }
    }

    /// <summary>
    /// Example: RelativeX 192 is stored as 2 inches, so RelativeXCentimeters reads 5.08 and
    /// RelativeXMillimeters 50.8.
    /// </summary>
    public double RelativeX //internal representation of position relative to canvas - units/pixels (device-independent) for now
    {
        get => _relativeX.Inches * 96;
        set
        {
            var docInches = value / 96; // remove internal scaling
            _relativeX = Length.FromInches(docInches);
            this.RaisePropertyChanged(nameof(RelativeXInches));
            this.RaisePropertyChanged(nameof(RelativeXCentimeters));
            this.RaisePropertyChanged(nameof(RelativeXMillimeters));
            this.RaisePropertyChanged(nameof(RelativeX));
            this.RaisePropertyChanged(nameof(X)); //since X is derived from RelativeX
        }
    }

    /// <summary>
    /// Same scheme as _relativeX on the vertical axis, with Y taking the role of X.
    /// </summary>
    private Length _relativeY;
    public double RelativeYInches
    {
        get => _relativeY.Inches;
        set
        {
            _relativeY = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(RelativeYInches));
            this.RaisePropertyChanged(nameof(RelativeYCentimeters));
            this.RaisePropertyChanged(nameof(RelativeYMillimeters));
            this.RaisePropertyChanged(nameof(RelativeY));
            this.RaisePropertyChanged(nameof(Y)); //since Y is derived from RelativeY
        }
    }
    public double RelativeYCentimeters
    {
        get => _relativeY.Centimeters;
        set
        {
            _relativeY = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(RelativeYInches));
            this.RaisePropertyChanged(nameof(RelativeYCentimeters));
            this.RaisePropertyChanged(nameof(RelativeYMillimeters));
            this.RaisePropertyChanged(nameof(RelativeY));
            this.RaisePropertyChanged(nameof(Y)); //since Y is derived from RelativeY
        }
    }
    public double RelativeYMillimeters
    {
        get => _relativeY.Millimeters;
        set
        {
            _relativeY = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(RelativeYInches));
            this.RaisePropertyChanged(nameof(RelativeYCentimeters));
            this.RaisePropertyChanged(nameof(RelativeYMillimeters));
            this.RaisePropertyChanged(nameof(RelativeY));
            this.RaisePropertyChanged(nameof(Y)); //since Y is derived from RelativeY
        }
    }
    /// <summary>
    /// Example: RelativeY 48 is stored as 0.5 inches, read back as 1.27 cm.
    /// </summary>
    public double RelativeY //internal representation of position relative to canvas - units/pixels (device-independent) for now
    {
        get => _relativeY.Inches * 96;
        set
        {
            var docInches = value / 96; // remove internal scaling
            _relativeY = Length.FromInches(docInches);
            this.RaisePropertyChanged(nameof(RelativeYInches));
            this.RaisePropertyChanged(nameof(RelativeYCentimeters));
            this.RaisePropertyChanged(nameof(RelativeYMillimeters));
            this.RaisePropertyChanged(nameof(RelativeY));
            this.RaisePropertyChanged(nameof(Y)); //since Y is derived from RelativeY
        }
    }

    /// <summary>
    /// The backing field for all width views; every width setter also raises AspectRatio because it
    /// is derived from Width.
    /// </summary>
    private Length _width;
    public double WidthInches
    {
        get => _width.Inches;
        set
        {
            // X is captured before the width changes because the X getter uses Width. Reassigning
            // it afterwards recomputes RelativeX for the new width, which keeps the on-screen left
            // edge fixed.
            var xBeforeSet = X;
            _width = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
            this.RaisePropertyChanged(nameof(Width));
            this.RaisePropertyChanged(nameof(AspectRatio));
            // This goes through the X setter, which assigns RelativeX and so raises the RelativeX
            // and X notifications as well.
            X = xBeforeSet;
        }
    }

    public double WidthCentimeters
    {
        get => _width.Centimeters;
        set
        {
            var xBeforeSet = X;
            _width = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
            this.RaisePropertyChanged(nameof(Width));
            this.RaisePropertyChanged(nameof(AspectRatio));
            X = xBeforeSet;
        }
    }

    public double WidthMillimeters
    {
        get => _width.Millimeters;
        set
        {
            var xBeforeSet = X;
            _width = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
            this.RaisePropertyChanged(nameof(Width));
            this.RaisePropertyChanged(nameof(AspectRatio));
            X = xBeforeSet;
        }
    }

    /// <summary>
    /// Example: setting Width to 288 stores 3 inches, so WidthInches reads 3 and WidthCentimeters
    /// 7.62.
    /// </summary>
    public double Width //internal representation of width relative to canvas - units/pixels (device-independent) for now
    {
        get => _width.Inches * 96;
        set
        {
            var xBeforeSet = X;
            var docInches = value / 96; // remove internal scaling
            _width = Length.FromInches(docInches);
            this.RaisePropertyChanged(nameof(WidthInches));
            this.RaisePropertyChanged(nameof(WidthCentimeters));
            this.RaisePropertyChanged(nameof(WidthMillimeters));
            this.RaisePropertyChanged(nameof(Width));
            this.RaisePropertyChanged(nameof(AspectRatio));
            X = xBeforeSet;
        }
    }

    /// <summary>
    /// The backing field for all height views; each height setter captures and restores Y the same
    /// way the width setters restore X.
    /// </summary>
    private Length _height;
    public double HeightInches
    {
        get => _height.Inches;
        set
        {
            var yBeforeSet = Y;
            _height = Length.FromInches(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
            this.RaisePropertyChanged(nameof(Height));
            this.RaisePropertyChanged(nameof(AspectRatio));
            Y = yBeforeSet;
        }
    }
    public double HeightCentimeters
    {
        get => _height.Centimeters;
        set
        {
            var yBeforeSet = Y;
            _height = Length.FromCentimeters(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
            this.RaisePropertyChanged(nameof(Height));
            this.RaisePropertyChanged(nameof(AspectRatio));
            Y = yBeforeSet;
        }
    }
    public double HeightMillimeters
    {
        get => _height.Millimeters;
        set
        {
            var yBeforeSet = Y;
            _height = Length.FromMillimeters(value);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
            this.RaisePropertyChanged(nameof(Height));
            this.RaisePropertyChanged(nameof(AspectRatio));
            Y = yBeforeSet;
        }
    }
    public double Height //internal representation of height relative to canvas - units/pixels (device-independent) for now
    {
        get => _height.Inches * 96;
        set
        {
            // Y is read before the field changes because the Y getter passes Height to
            // CanvasPositionHelper.
            var yBeforeSet = Y;
            var docInches = value / 96; // remove internal scaling
            _height = Length.FromInches(docInches);
            this.RaisePropertyChanged(nameof(HeightInches));
            this.RaisePropertyChanged(nameof(HeightCentimeters));
            this.RaisePropertyChanged(nameof(HeightMillimeters));
            this.RaisePropertyChanged(nameof(Height));
            this.RaisePropertyChanged(nameof(AspectRatio));
            Y = yBeforeSet;
        }
    }

    /// <summary>
    /// Plain double division: a width of 192 and height of 96 give 2; a zero height gives infinity,
    /// or NaN if the width is also zero.
    /// </summary>
    public double AspectRatio => Width/Height;

    public IObservable<string> RelativeXLabelObservable { get; }
    public IObservable<string> RelativeYLabelObservable { get; }

    /// <summary>
    /// Changing the anchor keeps the object visually in place: the old X/Y are reapplied so
    /// RelativeX/RelativeY are re-expressed against the new anchor.
    /// </summary>
    private PageLocation _positionAnchor;
    public PageLocation PositionAnchor
    {
        get => _positionAnchor;
        set
        {
            var xBeforeSet = X;
            var yBeforeSet = Y;
            // X and Y are reassigned even when the anchor is unchanged; that only recomputes the
            // same relative offsets.
            this.RaiseAndSetIfChanged(ref _positionAnchor, value);
            X = xBeforeSet;
            Y = yBeforeSet;
        }
    }
    
    /// <summary>
    /// Handles are tested first because their circles reach up to 5 units outside the rectangle,
    /// and a click there still counts as inside. The box edges themselves are inclusive.
    /// </summary>
    public override bool IsClickInsideBounds(double clickX, double clickY)
    {
        if (IsClickInsideSelectionHandle(clickX, clickY)) return true;
        if (clickX < X) return false;
        if (clickY < Y) return false;
        if (clickX > X + Width) return false;
        if (clickY > Y + Height) return false;
        return true;
    }

    /// <summary>
    /// Returns the first handle in enum declaration order whose circle contains the click. If none
    /// does, FirstOrDefault yields default(SelectionHandleType), the enum's zero value.
    /// </summary>
    public SelectionHandleType GetClickedSelectionHandleType(double clickX, double clickY)
    {
        return Enum.GetValues(typeof(SelectionHandleType)).Cast<SelectionHandleType>().FirstOrDefault(ht => IsClickInsideSelectionHandle(clickX, clickY, ht));
    }

    public override bool IsClickInsideSelectionHandle(double clickX, double clickY)
    {
        // Every enum value is tried, so adding a handle type to the enum adds it to hit testing
        // automatically.
        var selectionHandleTypes = Enum.GetValues(typeof(SelectionHandleType)).Cast<SelectionHandleType>();
        foreach (var t in selectionHandleTypes)
            if (IsClickInsideSelectionHandle(clickX, clickY, t)) return true;

        return false;
    }

    public bool IsClickInsideSelectionHandle(double clickX, double clickY, SelectionHandleType handleType)
    {
        // Handle centres sit on the corners and side midpoints. Example: at X 100 with Width 50,
        // TopSide and BottomSide are centred at 125, and the right-hand handles at 150.
        var centreX = handleType switch
        {
            SelectionHandleType.TopLeft => X,
            SelectionHandleType.TopSide => X + Width / 2,
            SelectionHandleType.TopRight => X + Width,
            SelectionHandleType.RightSide => X + Width,
            SelectionHandleType.BottomRight => X + Width,
            SelectionHandleType.BottomSide => X + Width / 2,
            SelectionHandleType.BottomLeft => X,
            SelectionHandleType.LeftSide => X,
            _ => X
        };

        var centreY = handleType switch
        {
            SelectionHandleType.TopLeft => Y,
            SelectionHandleType.TopSide => Y,
            SelectionHandleType.TopRight => Y,
            SelectionHandleType.RightSide => Y + Height / 2,
            SelectionHandleType.BottomRight => Y + Height,
            SelectionHandleType.BottomSide => Y + Height,
            SelectionHandleType.BottomLeft => Y + Height,
            SelectionHandleType.LeftSide => Y + Height / 2,
            _ => Y
        };

        return IsClickInsideSelectionHandle(centreX, centreY, clickX, clickY);
    }

    /// <summary>
    /// The distance is symmetric, so the order in which the two points are passed does not affect
    /// the result.
    /// </summary>
    public bool IsClickInsideSelectionHandle(double clickX, double clickY, double handleCenterX, double handleCenterY)
    {
        const int radiusX = 5;
        const int radiusY = 5;
        var dx = handleCenterX - clickX;
        var dy = handleCenterY - clickY;
        // Compares squared distance with 5 × 5, making each handle a circle of radius 5, edge
        // included. Example: a click 3 right and 4 below a centre gives 9 + 16 = 25, which counts
        // as inside.
        return ((dx * dx) + (dy * dy)) <= radiusX * radiusY;
    }

    /// <summary>
    /// The base model holds only geometry, anchor and PagesToAddTo; subclasses such as the image
    /// object override this to add their own fields.
    /// </summary>
    public override CanvasObjectModel ToModel()
    {
        var m = new RectangularCanvasObjectModel
        {
            Id = Id,
            WidthDeviceIndependentPixels = Width,
            HeightDeviceIndependentPixels = Height,
            RelativeXDeviceIndependentPixels = RelativeX,
            RelativeYDeviceIndependentPixels = RelativeY,
            PositionAnchor = PositionAnchor,
            PagesToAddTo = PagesToAddTo
        };
        return m;
    }
}
