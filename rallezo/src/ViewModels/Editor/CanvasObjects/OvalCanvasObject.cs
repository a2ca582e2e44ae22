/*
 * Builds an oval shape from stored default settings, optionally locked as a circle, and turns it
 * back into a storable model. InitialiseAsync loads the circle or oval default, applies it through
 * the base class, then equalises the size. The constructor's subscriptions then keep width and
 * height matched while IsCircle is set.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using ReactiveUI;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class OvalCanvasObject : ShapeCanvasObject
{
    private bool _isCircle;
    
    public OvalCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
        // Each side is copied to the other only while IsCircle is set. The inequality check stops
        // the two subscriptions from echoing each other endlessly.
        this.WhenAnyValue(x => x.Width).Where(width => IsCircle && Height != width).Subscribe(width => Height = width);
        this.WhenAnyValue(x => x.Height).Where(height => IsCircle && Width != height).Subscribe(height => Width = height);
    }
    
    
    public bool IsCircle
    {
        get => _isCircle;
        set => this.RaiseAndSetIfChanged(ref _isCircle, value);
    }
    
    public async Task InitialiseAsync(double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isCircle, bool isInPageTemplate = false)
    {
        var canvasObject = await _editorService.GetOvalCanvasObjectModelByIdAsync(isCircle ? DefaultCanvasObjectSettings.CircleCanvasObjectId : DefaultCanvasObjectSettings.OvalCanvasObjectId);
        if (canvasObject == null)
        {
            throw new InvalidOperationException("Error");
        }
        
        InitialiseFrom(canvasObject, canvasWidth, canvasHeight, pageIndex, fullFileName, isInPageTemplate);
        
        if (isCircle)
        {
            // Sizes are equalised before IsCircle is set, because turning the flag on does not
            // resync width and height by itself.
            Height = Width;
            IsCircle = true;
        }
    }
    
    public override CanvasObjectModel ToModel()
    {
        var model = this.ToShapeModel<OvalCanvasObjectModel>();
        model.IsCircle = IsCircle;

        return model;
    }
}
