/*
 * Creates a text canvas object for part numbers from stored defaults and converts it back into a
 * persistable model. InitialiseAsync fills the shared text, placement and scope properties, then
 * the numbering options TotalStyle and FractionBarDisplayType. SetText formats a part number and
 * total into Text using TotalStyle. ToModel writes the same values, including both numbering
 * options, into a new PartNumbersCanvasObjectModel.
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
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects
{
    public class PartNumbersCanvasObject : TextCanvasObject
    {
        /// <summary>
        /// Backing fields for the numbering options; their setters use RaiseAndSetIfChanged, which
        /// raises a change notification only when the value actually differs.
        /// </summary>
        private TotalStyle _totalStyle;
        private FractionBarDisplayType _fractionBarDisplayType;

        public PartNumbersCanvasObject(ISettingsService settingsService, IEditorService editorService,
                                TranslationSource translationSource) : base(settingsService, editorService, translationSource)
        {
        }

        public TotalStyle TotalStyle
        {
            get => _totalStyle;
            set => this.RaiseAndSetIfChanged(ref _totalStyle, value);
        }

        public FractionBarDisplayType FractionBarDisplayType
        {
            get => _fractionBarDisplayType;
            set => this.RaiseAndSetIfChanged(ref _fractionBarDisplayType, value);
        }

        /// <summary>
        /// True only while Id equals the fixed desk-numbers id. InitialiseAsync always gives a
        /// fresh Guid, so a newly initialised object reports false until Id is assigned that value.
        /// </summary>
        public bool IsDeskNumber
        {
            get => this.Id == DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId;
        }

        /// <summary>
        /// The text is produced by TotalStyle.GetNumberText from the arguments. The
        /// fractionBarDisplayType parameter is passed through, not the FractionBarDisplayType
        /// property. The prefix defaults to empty.
        /// </summary>
        public void SetText(int partNumber, int totalNumParts, FractionBarDisplayType fractionBarDisplayType, string prefix = "")
        {
            Text = TotalStyle.GetNumberText(partNumber, totalNumParts, fractionBarDisplayType, prefix);
        }

        public override async Task InitialiseAsync(IEnumerable<FontFamilyModel> fonts, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
        {
            // Defaults come from the part-numbers id, not the desk-numbers id. A missing default
            // throws before anything is assigned.
            var defaultCanvasObjectModel = await _editorService.GetPartNumbersCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.PartNumbersCanvasObjectId)
                ?? throw new InvalidOperationException("Error");

            Id = Guid.NewGuid();

            Text = "";
            // An unparsable hex colour leaves FontColor unchanged.
            if (Avalonia.Media.Color.TryParse(defaultCanvasObjectModel.HexColor, out var color))
            {
                FontColor = color;
            }

            FontSize = defaultCanvasObjectModel.FontSize;
            Fonts.AddRange(fonts);
            // Falls back to the first font when no name matches the default; First throws
            // InvalidOperationException on an empty sequence.
            Font = fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? fonts.First();
            IsBold = defaultCanvasObjectModel.IsBold;
            IsItalic = defaultCanvasObjectModel.IsItalic;
            TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
            PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
            // In a page template, the defaults for pages and file scope are overridden with the
            // template and the current file.
            PagesToAddTo = isInPageTemplate ? PagesToAddTo.InPageTemplate : defaultCanvasObjectModel.PagesToAddTo;
            FileScope = isInPageTemplate ? FileScope.CurrentFile : defaultCanvasObjectModel.FileScope;
            // Zero-based index to one-based range text, e.g. pageIndex 2 gives "3".
            SpecifiedPageRange = (pageIndex + 1).ToString();
            SpecifiedFullFileName = fullFileName;
            Width = defaultCanvasObjectModel.WidthDeviceIndependentPixels;
            Height = defaultCanvasObjectModel.HeightDeviceIndependentPixels;
            RelativeX = defaultCanvasObjectModel.RelativeXDeviceIndependentPixels;
            RelativeY = defaultCanvasObjectModel.RelativeYDeviceIndependentPixels;
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            IsInPageTemplate = isInPageTemplate;
            // The numbering options go through the notifying setters, so bound views see the
            // default style once initialisation finishes.
            TotalStyle = defaultCanvasObjectModel.TotalStyle;
            FractionBarDisplayType = defaultCanvasObjectModel.FractionBarDisplayType;
        }

        public override CanvasObjectModel ToModel()
        {
            // Font is stored by name, so it must have been set, normally by InitialiseAsync.
            if (Font == null)
                throw new ArgumentNullException(nameof(Font));

            var model = new PartNumbersCanvasObjectModel();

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
            // These two fields are what distinguish this model from the part-instruments one; Text
            // itself is not stored.
            model.TotalStyle = TotalStyle;
            model.FractionBarDisplayType = FractionBarDisplayType;
            model.IsBold = IsBold;
            model.IsItalic = IsItalic;
            model.Font = Font.Name;
            model.IsSelectable = IsSelectable;

            return model;
        }
    }
}
