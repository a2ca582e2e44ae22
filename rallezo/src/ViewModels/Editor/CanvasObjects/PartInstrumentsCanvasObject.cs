/*
 * Places a text object for a part's instrument names, with its look and position taken from the
 * stored default part-instruments object. InitialiseAsync fetches that default through the editor
 * service, copies its font, colour, alignment, anchor, scope and size onto the inherited
 * properties and starts with empty text. SetText later supplies the words, and ToModel writes the
 * current state back as a model for saving.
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

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class PartInstrumentsCanvasObject : TextCanvasObject
{
    public PartInstrumentsCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
    }

    public void SetText(string partInstruments)
    {
        Text = partInstruments;
    }

    public override async Task InitialiseAsync(IEnumerable<FontFamilyModel> fonts, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        // Every new object reads the same default record by its fixed ID and gets a fresh Guid; if
        // no default is stored, initialisation fails with InvalidOperationException.
        PartInstrumentsCanvasObjectModel? defaultCanvasObjectModel = await _editorService.GetPartInstrumentsCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.PartInstrumentsCanvasObjectId) ?? throw new InvalidOperationException("Error");
        Id = Guid.NewGuid();
        Text = "";

        // If the stored hex string does not parse, FontColor keeps the value it already had.
        if (Avalonia.Media.Color.TryParse(defaultCanvasObjectModel.HexColor, out Avalonia.Media.Color _fontColor))
        {
            FontColor = _fontColor;
        }

        FontSize = defaultCanvasObjectModel.FontSize;
        Fonts.AddRange(fonts);
        // Falls back to the first supplied font when the stored font name is not among them; an
        // empty font list makes First throw.
        Font = fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? fonts.First();

        IsBold = defaultCanvasObjectModel.IsBold;
        IsItalic = defaultCanvasObjectModel.IsItalic;
        TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
        PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
        // Inside a page template the object is always tied to a specified page and applies to all
        // files, whatever the default says.
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.CurrentPage : defaultCanvasObjectModel.PagesToAddTo;
        FileScope = isInPageTemplate ? FileScope.MultipleFiles : defaultCanvasObjectModel.FileScope;
        // pageIndex is zero-based while the range is one-based, so index 0 is stored as "1".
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

    public override CanvasObjectModel ToModel()
    {
        // Text is not copied into the model; a null Font throws ArgumentNullException instead of
        // saving an object without a font.
        PartInstrumentsCanvasObjectModel model = new()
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
            HexColor = FontColor.ToHexString(),
            FontSize = FontSize,
            TextAlignment = TextAlignment.FromAvalonia(),
            IsBold = IsBold,
            IsItalic = IsItalic,
            Font = Font?.Name ?? throw new ArgumentNullException(nameof(Font)),
            IsSelectable = IsSelectable,
        };

        return model;
    }
}
