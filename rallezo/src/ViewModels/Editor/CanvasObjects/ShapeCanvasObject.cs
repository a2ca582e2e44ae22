/*
 * Holds the stroke and fill settings shared by shape objects and the common code that sets a shape
 * up from a stored default and saves it back. A subclass fetches its own default model and passes
 * it to InitialiseFrom, which assigns a new Id, colours, placement and size. ToShapeModel then
 * copies the same fields into whichever model type the subclass names.
 */
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using rallezo.Utilities.Extensions;
using ReactiveUI;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public abstract class ShapeCanvasObject : RectangleSelectingCanvasObject
{
    protected ShapeCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
    }

    private float _strokeWidth;
    public float StrokeWidth
    {
        get => _strokeWidth;
        set => this.RaiseAndSetIfChanged(ref _strokeWidth, value);
    }

    /// <summary>
    /// The black stroke and white fill defaults remain when the stored hex colour fails to parse in
    /// InitialiseFrom.
    /// </summary>
    private Avalonia.Media.Color _strokeColor = Colors.Black;
    public Avalonia.Media.Color StrokeColor
    {
        get => _strokeColor;
        set => this.RaiseAndSetIfChanged(ref _strokeColor, value);
    }

    private Avalonia.Media.Color _fillColor = Colors.White;
    public Avalonia.Media.Color FillColor
    {
        get => _fillColor;
        set => this.RaiseAndSetIfChanged(ref _fillColor, value);
    }

    /// <summary>
    /// Copies every shape setting from the given default; inside a page template it forces a
    /// specified page and all-files scope.
    /// </summary>
    protected void InitialiseFrom(ShapeCanvasObjectModel defaultCanvasObjectModel, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate)
    {
        Id = System.Guid.NewGuid();
        StrokeWidth = defaultCanvasObjectModel.StrokeWidth;

        // The out variable shares its name with the backing field and hides it in this method, but
        // the assignment below still goes through the property and raises a notification.
        if (Avalonia.Media.Color.TryParse(defaultCanvasObjectModel.StrokeHexColor, out Avalonia.Media.Color _strokeColor))
        {
            StrokeColor = _strokeColor;
        }

        if (Avalonia.Media.Color.TryParse(defaultCanvasObjectModel.FillHexColor, out Avalonia.Media.Color _fillColor))
        {
            FillColor = _fillColor;
        }

        PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.CurrentPage : defaultCanvasObjectModel.PagesToAddTo;
        FileScope = isInPageTemplate ? FileScope.MultipleFiles : defaultCanvasObjectModel.FileScope;
        // pageIndex is zero-based, so page index 0 is stored as the range "1".
        SpecifiedPageRange = (pageIndex + 1).ToString();
        SpecifiedFullFileName = fullFileName;

        Width = defaultCanvasObjectModel.WidthPdfUnits;
        Height = defaultCanvasObjectModel.HeightPdfUnits;
        RelativeX = defaultCanvasObjectModel.RelativeXPdfUnits;
        RelativeY = defaultCanvasObjectModel.RelativeYPdfUnits;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        IsInPageTemplate = isInPageTemplate;
    }

    /// <summary>
    /// Generic with a new() constraint so each shape subclass gets its own model type from one copy
    /// routine; colours are saved as hex strings.
    /// </summary>
    protected TModel ToShapeModel<TModel>() where TModel : ShapeCanvasObjectModel, new()
    {
        TModel model = new()
        {
            Id = Id,
            WidthPdfUnits = Width,
            HeightPdfUnits = Height,
            RelativeXPdfUnits = RelativeX,
            RelativeYPdfUnits = RelativeY,
            PositionAnchor = PositionAnchor,
            PagesToAddTo = PagesToAddTo,
            SpecifiedPageRange = SpecifiedPageRange,
            FileScope = FileScope,
            SpecifiedFullFileName = SpecifiedFullFileName,
            FillHexColor = FillColor.ToHexString(),
            StrokeHexColor = StrokeColor.ToHexString(),
            StrokeWidth = StrokeWidth,
            IsSelectable = IsSelectable,
        };

        return model;
    }
}
