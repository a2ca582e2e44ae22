/*
 * Places a text object that shows part numbers or, for the desk-numbers object, a sample desk
 * number. It is set up from the stored default part-numbers object like the other text objects,
 * plus a total style and a fraction-bar display. Changing either of those re-renders the preview
 * for the desk-numbers object, and choosing a preview kind always does, by running a one-file
 * sample through CopyLabelPlanner. SetText writes real part numbers, and ToModel saves both extra
 * settings.
 */
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.Printing;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Utilities.Extensions;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class PartNumbersCanvasObject : TextCanvasObject
{
    public PartNumbersCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
    }

    private TotalStyle _totalStyle;
    public TotalStyle TotalStyle
    {
        get => _totalStyle;
        set
        {
            // Only the desk-numbers object re-renders here; for other objects Text stays whatever
            // SetText last wrote.
            this.RaiseAndSetIfChanged(ref _totalStyle, value);
            if (IsDeskNumber)
            {
                ShowPreview();
            }
        }
    }

    private FractionBarDisplayType _fractionBarDisplayType;
    public FractionBarDisplayType FractionBarDisplayType
    {
        get => _fractionBarDisplayType;
        set
        {
            this.RaiseAndSetIfChanged(ref _fractionBarDisplayType, value);
            if (IsDeskNumber)
            {
                ShowPreview();
            }
        }
    }

    /// <summary>
    /// True only when Id equals the stored desk-numbers default ID; InitialiseAsync assigns a fresh
    /// Guid, so objects created through it report false.
    /// </summary>
    public bool IsDeskNumber => Id == DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId;

    private DeskNumberPreview _previewAs;
    public DeskNumberPreview PreviewAs
    {
        get => _previewAs;
        set
        {
            // Unlike the two setters above, this one runs the preview for any object, so picking a
            // preview kind overwrites Text even on a part-numbers object.
            this.RaiseAndSetIfChanged(ref _previewAs, value);
            ShowPreview();
        }
    }

    public void ShowPreview()
    {
        // Plans a single sample file and takes the text of its first label; if the plan returned
        // no labels, the index would throw.
        Text = CopyLabelPlanner.Plan([PreviewLabel(PreviewAs, TotalStyle, FractionBarDisplayType)]).Labels[0].Text;
    }

    /// <summary>
    /// Builds two numbering schemes, a plain running desk number with a "Desk " prefix and a part
    /// number with no prefix, both carrying the chosen total style and fraction bar, then wraps one
    /// of them in a sample file.
    /// </summary>
    private static CopyLabelFile PreviewLabel(DeskNumberPreview preview, TotalStyle showTotalOn, FractionBarDisplayType fractionBar)
    {
        CopyNumbering deskNumber = new(CopyNumberStyle.CopyNumberDesk, CopyPartNumberSource.CopyPartNumberInEnsemble, CopyFirstCopy.CopyFirstCopyPlain, CopyCombinedParts.CopyCombinedEachPlayer, CopyExtraCopies.CopyExtraAdditions, null, "Desk ", Total: CopyTotal.Played, ShowTotalOn: showTotalOn, FractionBar: fractionBar);
        CopyNumbering partNumber = new(CopyNumberStyle.CopyNumberPart, CopyPartNumberSource.CopyPartNumberInEnsemble, CopyFirstCopy.CopyFirstCopyPlain, CopyCombinedParts.CopyCombinedEachPlayer, CopyExtraCopies.CopyExtraAdditions, null, "", ShowTotalOn: showTotalOn, FractionBar: fractionBar);

        // Each preview kind maps to one fixed sample; any unlisted value, including the default
        // enum value, falls back to the desk-number sample. The part-copy case uses a
        // with-expression, so only that sample's copy of partNumber switches to an overall total.
        return preview switch
        {
            DeskNumberPreview.DeskNumberPreviewLastDesk => new CopyLabelFile("preview", deskNumber, null, null, null, 0, null, null, 1, null, 8, 1, 8),
            DeskNumberPreview.DeskNumberPreviewPartCopy => new CopyLabelFile("preview", partNumber with { Total = CopyTotal.Overall }, null, 10, null, 0, null, null, 1, 24, 2, 1, 2),
            DeskNumberPreview.DeskNumberPreviewSubNumberedPart => new CopyLabelFile("preview", partNumber, null, 2, null, 1, "a", null, 1, null, 1, 1, null),
            _ => new CopyLabelFile("preview", deskNumber, null, null, null, 0, null, null, 1, null, 1, 1, 8),
        };
    }

    public void SetText(int partNumber, int totalNumParts, FractionBarDisplayType fractionBarDisplayType, string prefix = "")
    {
        // The wording depends on the current TotalStyle, so changing TotalStyle afterwards does
        // not update text already set here.
        Text = TotalStyle.GetNumberText(partNumber, totalNumParts, fractionBarDisplayType, prefix);
    }

    public override async Task InitialiseAsync(IEnumerable<FontFamilyModel> fonts, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        // Fails with InvalidOperationException when no default part-numbers record is stored.
        PartNumbersCanvasObjectModel? defaultCanvasObjectModel = await _editorService.GetPartNumbersCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.PartNumbersCanvasObjectId) ?? throw new InvalidOperationException("Error");
        Id = Guid.NewGuid();
        Text = "";

        if (Avalonia.Media.Color.TryParse(defaultCanvasObjectModel.HexColor, out Avalonia.Media.Color _fontColor))
        {
            FontColor = _fontColor;
        }

        FontSize = defaultCanvasObjectModel.FontSize;
        Fonts.AddRange(fonts);
        Font = fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? fonts.First();

        IsBold = defaultCanvasObjectModel.IsBold;
        IsItalic = defaultCanvasObjectModel.IsItalic;
        TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
        PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.CurrentPage : defaultCanvasObjectModel.PagesToAddTo;
        FileScope = isInPageTemplate ? FileScope.MultipleFiles : defaultCanvasObjectModel.FileScope;
        // Converts the zero-based pageIndex to a one-based page number, so index 2 becomes "3".
        SpecifiedPageRange = (pageIndex + 1).ToString();
        SpecifiedFullFileName = fullFileName;

        Width = defaultCanvasObjectModel.WidthPdfUnits;
        Height = defaultCanvasObjectModel.HeightPdfUnits;
        RelativeX = defaultCanvasObjectModel.RelativeXPdfUnits;
        RelativeY = defaultCanvasObjectModel.RelativeYPdfUnits;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        IsInPageTemplate = isInPageTemplate;

        // Assigned after Id gets its fresh Guid, so IsDeskNumber is false and these setters do not
        // overwrite the empty text with a preview.
        TotalStyle = defaultCanvasObjectModel.TotalStyle;
        FractionBarDisplayType = defaultCanvasObjectModel.FractionBarDisplayType;
    }

    public override CanvasObjectModel ToModel()
    {
        // Like the instrument object, this saves layout and style but not Text, and throws when
        // Font is null.
        PartNumbersCanvasObjectModel model = new()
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
            TotalStyle = TotalStyle,
            FractionBarDisplayType = FractionBarDisplayType,
            IsBold = IsBold,
            IsItalic = IsItalic,
            Font = Font?.Name ?? throw new ArgumentNullException(nameof(Font)),
            IsSelectable = IsSelectable,
        };

        return model;
    }
}
