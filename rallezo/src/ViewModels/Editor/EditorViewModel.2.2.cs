/*
 * Presents the editor canvas to the view by mirroring canvas sizes into pixel properties and
 * projecting the selected canvas object's position and size from its own canvas units onto this
 * view's canvas size, so an overlay can frame the selected region. All reactive wiring is set up
 * once in the constructor, with the scaled region values feeding a visibility flag for the
 * selection adorner. The shared canvas context supplies both the selection these bindings follow
 * and the object collection. A separate local selected object drives the
 * RequireSpaceToLeftButtonPan flag.
 */
using Splat;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using rallezo.Api.Resources.Batch.DownloadBatch;
using rallezo.Api.Resources.Batch.GetUserBatches;
using rallezo.Api.Resources.Batch.PreviewBatch;
using rallezo.Api.Resources.Batch.UpdateBatch;
using rallezo.Api.Resources.Work.AddWork;
using rallezo.Api.Resources.Work.UpdateWork;
using rallezo.Context.Auth;
using rallezo.Context.Canvas;
using rallezo.Domain.Entities;
using rallezo.Services.FileNameHistory;
using rallezo.Services.HttpClient;
using rallezo.Services.Notifications;
using rallezo.Services.PdfRendering;
using rallezo.Services.Printing;
using rallezo.Services.Stores;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.History;
using rallezo.ViewModels.Modals;
using rallezo.Views.Modals;
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Input;

namespace rallezo.ViewModels.Editor;

public class EditorViewModel : ViewModelBase
{
    /// <summary>
    /// These are readonly and assigned by ToProperty in the constructor, which must finish before
    /// IsRegionSelectMode or IsRegionSelectionAdornerVisible are read.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _isRegionSelectMode;
    private readonly ObservableAsPropertyHelper<bool> _isRegionSelectionAdornerVisible;

    public EditorViewModel(Document document, ICanvasContext canvasContext)
    {
        CanvasContext = canvasContext;

        // A NaN canvas width is reported as 0 so WidthPixels stays a usable number; the height
        // chain below does the same.
        this.WhenAnyValue(x => x.CanvasWidth)
            .Select(w =>
            {
                if (double.IsNaN(w)) return 0.0;

                return w;
            })
            .BindTo(this, model => model.WidthPixels);

        this.WhenAnyValue(x => x.CanvasHeight)
            .Select(h =>
            {
                if (double.IsNaN(h)) return 0.0;

                return h;
            })
            .BindTo(this, model => model.HeightPixels);

        // Region selection mode is on only when the selected object has both a positive width and
        // a positive height, and DistinctUntilChanged makes the property notify just when that
        // answer flips.
        this.WhenAnyValue(
            x => x.CanvasContext.SelectedCanvasObject.WidthMillimeters,
            x => x.CanvasContext.SelectedCanvasObject.HeightMillimeters,
            (width, height) => new { width, height })
            .Select(dims => dims.width > 0 && dims.height > 0)
            .DistinctUntilChanged()
            .ToProperty(this, vm => vm.IsRegionSelectMode, out _isRegionSelectMode);

        // Left is the object's X scaled from the object's canvas width to this view's width: X 50
        // on a canvas 200 wide, shown 800 wide, gives 200. Values with a zero or negative canvas
        // width are dropped, so the last good left stays in place.
        this.WhenAnyValue(
            x => x.CanvasContext.SelectedCanvasObject.RelativeXMillimeters,
            x => x.CanvasContext.SelectedCanvasObject.WidthMillimeters,
            x => x.CanvasContext.SelectedCanvasObject.CanvasWidth,
            x => x.CanvasWidth,
            (x, w, canvasW, viewW) => new { x, w, canvasW, viewW })
            .Where(v => v.canvasW > 0)
            .Select(v => (v.x / v.canvasW) * v.viewW)
            .BindTo(this, vm => vm.SelectedRegionLeft);

        // Top uses the same scaling on the vertical axis, with the object's canvas height and this
        // view's height.
        this.WhenAnyValue(
            x => x.CanvasContext.SelectedCanvasObject.RelativeYMillimeters,
            x => x.CanvasContext.SelectedCanvasObject.HeightMillimeters,
            x => x.CanvasContext.SelectedCanvasObject.CanvasHeight,
            x => x.CanvasHeight,
            (y, h, canvasH, viewH) => new { y, h, canvasH, viewH })
            .Where(v => v.canvasH > 0)
            .Select(v => (v.y / v.canvasH) * v.viewH)
            .BindTo(this, vm => vm.SelectedRegionTop);

        // The width is the object's width scaled from its canvas width to the view's; a zero
        // object canvas width is filtered out as for left.
        Observable.CombineLatest(
            this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject.WidthMillimeters),
            this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject.CanvasWidth),
            this.WhenAnyValue(x => x.CanvasWidth),
            (width, canvasWidth, viewWidth) => new { width, canvasWidth, viewWidth }
        ).Where(v => v.canvasWidth > 0)
        .Select(v => (v.width / v.canvasWidth) * v.viewWidth)
        .BindTo(this, vm => vm.SelectedRegionWidth);

        // Height follows the width rule vertically: height 30 on a canvas 300 high, shown 600
        // high, gives 60.
        Observable.CombineLatest(
            this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject.HeightMillimeters),
            this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject.CanvasHeight),
            this.WhenAnyValue(x => x.CanvasHeight),
            (height, canvasHeight, viewHeight) => new { height, canvasHeight, viewHeight }
        ).Where(v => v.canvasHeight > 0)
        .Select(v => (v.height / v.canvasHeight) * v.viewHeight)
        .BindTo(this, vm => vm.SelectedRegionHeight);

        // The adorner is visible only while the scaled region has positive width and height and
        // the selected object has an anchor other than None; with the initial zero width and
        // height it starts false.
        Observable.CombineLatest(
            this.WhenAnyValue(x => x.SelectedRegionLeft),
            this.WhenAnyValue(x => x.SelectedRegionTop),
            this.WhenAnyValue(x => x.SelectedRegionWidth),
            this.WhenAnyValue(x => x.SelectedRegionHeight),
            this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject.PositionAnchor),
            (left, top, width, height, anchor) =>
                left > -9999 &&   // allow negative X
                top > -9999 &&    // allow negative Y
                width > 0 &&
                height > 0 &&
                anchor != PageLocation.None
        )
        .DistinctUntilChanged()
        .ToProperty(this, vm => vm.IsRegionSelectionAdornerVisible, out _isRegionSelectionAdornerVisible);
    }
    
    /// <summary>
    /// Emits whether the context currently has a selected object; each read of this property builds
    /// a new observable chain.
    /// </summary>
    public IObservable<bool> HasSelectedCanvasObject => this.WhenAnyValue(x => x.CanvasContext.SelectedCanvasObject)
        .Select(v => v != null);

    private ICanvasContext _canvasContext;
    public ICanvasContext CanvasContext
    {
        get => _canvasContext;
        private set => this.RaiseAndSetIfChanged(ref _canvasContext, value);
    }
    
    private ICanvasObject _selectedCanvasObject;

    /// <summary>
    /// Kept apart from CanvasContext.SelectedCanvasObject, which the region bindings follow;
    /// RequireSpaceToLeftButtonPan reads this one.
    /// </summary>
    public ICanvasObject SelectedCanvasObject
    {
        get => _selectedCanvasObject;
        set => this.RaiseAndSetIfChanged(ref _selectedCanvasObject, value);
    }
    
    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    /// <summary>
    /// Yields true while this view model has no selected object; DistinctUntilChanged applies to
    /// the object itself, so switching between two different objects emits false again.
    /// </summary>
    public IObservable<bool> RequireSpaceToLeftButtonPan => this
        .WhenAnyValue(vm => vm.SelectedCanvasObject)
        .DistinctUntilChanged()
        .Select(selectedCanvasObject => selectedCanvasObject == null);
    
    private double _canvasWidth;
    public double CanvasWidth
    {
        get => _canvasWidth;
        set => this.RaiseAndSetIfChanged(ref _canvasWidth, value);
    }

    private double _canvasHeight;
    public double CanvasHeight
    {
        get => _canvasHeight;
        set => this.RaiseAndSetIfChanged(ref _canvasHeight, value);
    }

    private Bitmap _backgroundImage;
    
    public Bitmap BackgroundImage
    {
        get => _backgroundImage;
        set => this.RaiseAndSetIfChanged(ref _backgroundImage, value);
    }
 
    /// <summary>
    /// Returns the canvas context's collection on each access rather than holding its own.
    /// </summary>
    public ObservableCollection<ICanvasObject> CanvasObjects => CanvasContext.CanvasObjects;

    private double _widthPixels;
    public double WidthPixels
    {
        get => _widthPixels;
        set => this.RaiseAndSetIfChanged(ref _widthPixels, value);
    }

    private double _heightPixels;
    public double HeightPixels
    {
        get => _heightPixels;
        set => this.RaiseAndSetIfChanged(ref _heightPixels, value);
    }

    /// <summary>
    /// Preset choices for font size, ascending from 8 to 128.
    /// </summary>
    public ObservableCollection<int> FontSizes { get; set; } = new() { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 40, 48, 64, 72, 96, 128 };

    public bool IsRegionSelectMode => _isRegionSelectMode.Value;

    private double _selectedRegionLeft;
    public double SelectedRegionLeft
    {
        get => _selectedRegionLeft;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionLeft, value);
    }

    private double _selectedRegionTop;
    public double SelectedRegionTop
    {
        get => _selectedRegionTop;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionTop, value);
    }

    private double _selectedRegionWidth;
    public double SelectedRegionWidth
    {
        get => _selectedRegionWidth;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionWidth, value);
    }

    private double _selectedRegionHeight;
    public double SelectedRegionHeight
    {
        get => _selectedRegionHeight;
        set => this.RaiseAndSetIfChanged(ref _selectedRegionHeight, value);
    }

    /// <summary>
    /// Current value of the combined visibility subscription built last in the constructor.
    /// </summary>
    public bool IsRegionSelectionAdornerVisible => _isRegionSelectionAdornerVisible.Value;
}
