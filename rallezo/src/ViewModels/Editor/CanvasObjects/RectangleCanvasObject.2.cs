/*
 * Creates a rectangle canvas object with stroke and fill styling from stored default settings and
 * converts it back into a persistable model. InitialiseAsync loads the default rectangle model by
 * a fixed id, applies stroke width and colours, and copies placement, size and scope. It also ties
 * the object to one page and file. ToModel writes these values into a new
 * RectangleCanvasObjectModel, storing both colours as hex strings.
 */
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.Settings;
using rallezo.Utilities.Extensions;
using Avalonia.Media;
using ReactiveUI;
using System;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects
{
    public class RectangleCanvasObject : RectangleSelectingCanvasObject
    {
        /// <summary>
        /// Start values are a width of 0, a black stroke and a white fill. The colours stay at
        /// these values when the stored hex strings fail to parse.
        /// </summary>
        private float _strokeWidth;
        private Color _strokeColor = Colors.Black;
        private Color _fillColor = Colors.White;

        public RectangleCanvasObject(ISettingsService settingsService, IEditorService editorService,
                                TranslationSource translationSource) : base(settingsService, editorService, translationSource)
        {
        }

        /// <summary>
        /// Each setter raises a change notification only when the value changes.
        /// </summary>
        public float StrokeWidth
        {
            get => _strokeWidth;
            set => this.RaiseAndSetIfChanged(ref _strokeWidth, value);
        }

        public Color StrokeColor
        {
            get => _strokeColor;
            set => this.RaiseAndSetIfChanged(ref _strokeColor, value);
        }

        public Color FillColor
        {
            get => _fillColor;
            set => this.RaiseAndSetIfChanged(ref _fillColor, value);
        }

        /// <summary>
        /// Takes no font list, unlike the text objects, because a rectangle has no font properties.
        /// Being virtual, derived types can extend it.
        /// </summary>
        public virtual async Task InitialiseAsync(double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
        {
            // A missing default throws InvalidOperationException before any property, including
            // Id, is changed.
            var defaultCanvasObjectModel = await _editorService.GetRectangleCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.RectangleCanvasObjectId)
                ?? throw new InvalidOperationException("Error");

            Id = Guid.NewGuid();

            StrokeWidth = defaultCanvasObjectModel.StrokeWidth;
            // Each colour is parsed on its own, so a bad stroke colour does not prevent the fill
            // colour from being applied.
            if (Color.TryParse(defaultCanvasObjectModel.StrokeHexColor, out var strokeColor))
            {
                StrokeColor = strokeColor;
            }

            if (Color.TryParse(defaultCanvasObjectModel.FillHexColor, out var fillColor))
            {
                FillColor = fillColor;
            }

            PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
            // For page templates the target pages and file scope are forced rather than taken from
            // the defaults.
            PagesToAddTo = isInPageTemplate ? PagesToAddTo.InPageTemplate : defaultCanvasObjectModel.PagesToAddTo;
            FileScope = isInPageTemplate ? FileScope.CurrentFile : defaultCanvasObjectModel.FileScope;
            // One-based page range from the zero-based index, e.g. pageIndex 0 gives "1".
            SpecifiedPageRange = (pageIndex + 1).ToString();
            SpecifiedFullFileName = fullFileName;
            Width = defaultCanvasObjectModel.WidthDeviceIndependentPixels;
            Height = defaultCanvasObjectModel.HeightDeviceIndependentPixels;
            RelativeX = defaultCanvasObjectModel.RelativeXDeviceIndependentPixels;
            RelativeY = defaultCanvasObjectModel.RelativeYDeviceIndependentPixels;
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            IsInPageTemplate = isInPageTemplate;
        }

        /// <summary>
        /// Needs no null check, because both colours are value types with defaults and no font is
        /// involved.
        /// </summary>
        public override CanvasObjectModel ToModel()
        {
            var model = new RectangleCanvasObjectModel();

            model.Id = Id;
            model.WidthDeviceIndependentPixels = Width;
            model.HeightDeviceIndependentPixels = Height;
            model.RelativeXDeviceIndependentPixels = RelativeX;
            model.RelativeYDeviceIndependentPixels = RelativeY;
            model.PositionAnchor = PositionAnchor;
            model.PagesToAddTo = PagesToAddTo;
            model.SpecifiedPageRange = SpecifiedPageRange;
            model.FileScope = FileScope;
            model.SpecifiedFullFileName = SpecifiedFullFileName;
            model.FillHexColor = FillColor.ToHexString();
            model.StrokeHexColor = StrokeColor.ToHexString();
            model.StrokeWidth = StrokeWidth;
            model.IsSelectable = IsSelectable;

            return model;
        }
    }
}
