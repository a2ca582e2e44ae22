/*
 * Creates a text canvas object for part instruments from stored default settings and converts it
 * back into a persistable model. InitialiseAsync loads the default model by a fixed id and copies
 * its font, colour, alignment, placement and scope onto the inherited properties. It also ties the
 * object to one page and file. SetText then supplies the displayed text. ToModel copies the same
 * properties into a new PartInstrumentsCanvasObjectModel, storing the colour as a hex string and
 * the font by name.
 */
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects
{
    public class PartInstrumentsCanvasObject : TextCanvasObject
    {
        public PartInstrumentsCanvasObject(ISettingsService settingsService
                                , IEditorService editorService,
                                TranslationSource translationSource) : base(settingsService, editorService, translationSource)
        {
        }

        /// <summary>
        /// Call this after InitialiseAsync, which resets Text to an empty string.
        /// </summary>
        public void SetText(string partInstruments)
        {
            Text = partInstruments;
        }

        public override async Task InitialiseAsync(IEnumerable<FontFamilyModel> fonts, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
        {
            // A missing default throws InvalidOperationException before any property is assigned,
            // so the object keeps its previous state, including its Id.
            var defaultCanvasObjectModel = await _editorService.GetPartInstrumentsCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.PartInstrumentsCanvasObjectId)
                ?? throw new InvalidOperationException("Error");

            Id = Guid.NewGuid();

            Text = "";
            // If the stored hex colour does not parse, FontColor keeps its current value instead
            // of failing.
            if (Avalonia.Media.Color.TryParse(defaultCanvasObjectModel.HexColor, out var color))
            {
                FontColor = color;
            }

            FontSize = defaultCanvasObjectModel.FontSize;
            // Fonts is filled from the same sequence before Font is picked, so the chosen font is
            // always one of the appended entries.
            Fonts.AddRange(fonts);
            // When no font name matches the default, the first font is used; an empty fonts
            // sequence makes First throw InvalidOperationException.
            Font = fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? fonts.First();
            IsBold = defaultCanvasObjectModel.IsBold;
            IsItalic = defaultCanvasObjectModel.IsItalic;
            TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
            PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
            // Inside a page template the pages and file scope are forced to the template and the
            // current file, whatever the defaults say.
            PagesToAddTo = isInPageTemplate ? PagesToAddTo.InPageTemplate : defaultCanvasObjectModel.PagesToAddTo;
            FileScope = isInPageTemplate ? FileScope.CurrentFile : defaultCanvasObjectModel.FileScope;
            // Turns the zero-based page index into a one-based page range, e.g. pageIndex 0 gives
            // "1".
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

        public override CanvasObjectModel ToModel()
        {
            // Only the font's name is stored, so a null Font cannot be converted.
            if (Font == null)
                throw new ArgumentNullException(nameof(Font));

            // Text is not copied into the model; only layout, scope and styling values are.
            var model = new PartInstrumentsCanvasObjectModel();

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
            model.HexColor = FontColor.ToHexString();
            model.FontSize = FontSize;
            model.TextAlignment = TextAlignment.FromAvalonia();
            model.IsBold = IsBold;
            model.IsItalic = IsItalic;
            model.Font = Font.Name;
            model.IsSelectable = IsSelectable;

            return model;
        }
    }
}
