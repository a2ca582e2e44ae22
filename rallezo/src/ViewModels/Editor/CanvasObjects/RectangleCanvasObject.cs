/*
 * Creates rectangles on the page by loading the stored default rectangle and handing it to the
 * shared shape setup, then saving through the shared shape-to-model copy.
 */
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using System;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class RectangleCanvasObject : ShapeCanvasObject
{
    public RectangleCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
    }

    /// <summary>
    /// Declared with new, so it hides any base InitialiseAsync with this signature rather than
    /// overriding it. A missing default rectangle throws InvalidOperationException.
    /// </summary>
    public new virtual async Task InitialiseAsync(double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        RectangleCanvasObjectModel? defaultCanvasObjectModel = await _editorService.GetRectangleCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.RectangleCanvasObjectId) ?? throw new InvalidOperationException("Error");

        InitialiseFrom(defaultCanvasObjectModel, canvasWidth, canvasHeight, pageIndex, fullFileName, isInPageTemplate);
    }

    public override CanvasObjectModel ToModel()
    {
        // Supplies the concrete model type, so the saved record is a RectangleCanvasObjectModel.
        return ToShapeModel<RectangleCanvasObjectModel>();
    }
}
