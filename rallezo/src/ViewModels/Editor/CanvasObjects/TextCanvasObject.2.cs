/*
 * Backs a text object placed on an editor canvas. It holds the text and font settings, seeds them
 * from a stored default model in InitialiseAsync, and converts them back to a
 * TextCanvasObjectModel in ToModel. The constructor derives brush, font style and font weight
 * observables from FontColor, IsItalic and IsBold, so a view can bind to ready-made Avalonia
 * values. The Font setter keeps bold and italic consistent with what the chosen family supports.
 * InitialiseAsync must run before ToModel, because ToModel needs a non-null Font.
 */
using Avalonia.Media;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering.Models;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using rallezo.Services.Canvas;
using rallezo.Services.Extensions;
using rallezo.Utilities.Extensions;
using ReactiveUI;
using rallezo.Lang;


namespace rallezo.ViewModels.Editor.CanvasObjects
{
    public partial class TextCanvasObject : RectangleSelectingCanvasObject
    {
        private bool _isEditing;
        private string _text = string.Empty;
        private Color _fontColor = Colors.Black;
        private ObservableCollection<FontFamilyModel> _fonts = [];
        private FontFamilyModel? _font;
        private double _fontSize;
        private bool _isItalic;
        private TextAlignment _textAlignment;
        private bool _isBold;

        public TextCanvasObject(
            ISettingsService settingsService,
            IEditorService editorService,
            TranslationSource translationSource
        ) : base(settingsService, editorService, translationSource)
        {
            // Each observable emits once for the current value and again after every change. For
            // example, a black FontColor yields a black SolidColorBrush.
            FontDisplayColorObservable = this.WhenAnyValue(vm => vm.FontColor)
                .Select(fontColor => new SolidColorBrush(fontColor));

            FontStyleObservable = this.WhenAnyValue(vm => vm.IsItalic)
                .Select(isItalic => isItalic ? FontStyle.Italic : FontStyle.Normal);

            FontWeightObservable = this.WhenAnyValue(vm => vm.IsBold)
                .Select(isBold => isBold ? FontWeight.Bold : FontWeight.Normal);
        }

        /// <summary>
        /// Fills every property from the stored default text object and the caller's context, and
        /// gives the object a fresh Id. Fonts must be non-empty, because Font falls back to
        /// Fonts.First().
        /// </summary>
        public virtual async Task InitialiseAsync(
            IEnumerable<FontFamilyModel> fonts,
            double canvasWidth,
            double canvasHeight,
            int pageIndex,
            string fullFileName,
            bool isInPageTemplate = false
        )
        {
            TextCanvasObjectModel defaultCanvasObjectModel =
                await _editorService.GetTextCanvasObjectModelByIdAsync(
                    DefaultCanvasObjectSettings.TextCanvasObjectId
                )
                ?? throw new InvalidOperationException("Error");

            Id = Guid.NewGuid();
            Text = "";
            // If the stored hex colour does not parse, FontColor keeps its previous value, which
            // is black for a new object.
            if (Color.TryParse(defaultCanvasObjectModel.HexColor, out var color))
                FontColor = color;
            FontSize = defaultCanvasObjectModel.FontSize;
            // AddRange appends to the existing collection, so a second call would list every font
            // twice.
            Fonts.AddRange(fonts);
            // The font is chosen before IsBold and IsItalic are assigned. The stored defaults are
            // therefore applied even if the Font setter has just cleared them.
            Font =
                    Fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault()
                    ?? Fonts.First();
            IsBold = defaultCanvasObjectModel.IsBold;
            IsItalic = defaultCanvasObjectModel.IsItalic;
            TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
            PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
            // Inside a page template, the object is always limited to specified pages of the
            // current file, whatever the default says.
            PagesToAddTo = isInPageTemplate
                ? Domain.Entities.PagesToAddTo.Specified
                : defaultCanvasObjectModel.PagesToAddTo;
            FileScope = isInPageTemplate
                ? Domain.Entities.FileScope.CurrentFile
                : defaultCanvasObjectModel.FileScope;
            // The page index is zero-based, while the range is one-based: index 0 becomes "1".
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

        public string Text
        {
            get => _text;
            set => this.RaiseAndSetIfChanged(ref _text, value);
        }

        public bool IsEditing
        {
            get => _isEditing;
            set => this.RaiseAndSetIfChanged(ref _isEditing, value);
        }

        public Color FontColor
        {
            get => _fontColor;
            set => this.RaiseAndSetIfChanged(ref _fontColor, value);
        }

        public IObservable<IBrush> FontDisplayColorObservable { get; }

        public ObservableCollection<FontFamilyModel> Fonts
        {
            get => _fonts;
            set => this.RaiseAndSetIfChanged(ref _fonts, value);
        }

        /// <summary>
        /// Setting null, or a family that lacks a bold or italic style, clears that flag directly
        /// on the field and notifies the view. Assigning IsBold or IsItalic later does not recheck
        /// the font.
        /// </summary>
        public FontFamilyModel? Font
        {
            get => _font;
            set
            {
                // The checks below run even when the same font is set again, so they can raise
                // notifications each time.
                this.RaiseAndSetIfChanged(ref _font, value);
                if (Font is null || !Font.HasBoldStyle)
                {
                    _isBold = false;
                    this.RaisePropertyChanged(nameof(IsBold));
                }
                if (Font is null || !Font.HasItalicStyle)
                {
                    _isItalic = false;
                    this.RaisePropertyChanged(nameof(IsItalic));
                }
            }
        }

        public double FontSize
        {
            get => _fontSize;
            set => this.RaiseAndSetIfChanged(ref _fontSize, value);
        }

        public bool IsItalic
        {
            get => _isItalic;
            set => this.RaiseAndSetIfChanged(ref _isItalic, value);
        }

        public TextAlignment TextAlignment
        {
            get => _textAlignment;
            set => this.RaiseAndSetIfChanged(ref _textAlignment, value);
        }

        public IObservable<FontStyle> FontStyleObservable { get; }

        public bool IsBold
        {
            get => _isBold;
            set => this.RaiseAndSetIfChanged(ref _isBold, value);
        }

        public IObservable<FontWeight> FontWeightObservable { get; }

        /// <summary>
        /// Reads every property back into a new TextCanvasObjectModel, converting the colour to hex
        /// and the alignment to the model's type.
        /// </summary>
        public override CanvasObjectModel ToModel()
        {
            // A missing Font is rejected because the model stores only the font's name.
            if (Font is null) { throw new ArgumentNullException(nameof(Font)); }
            TextCanvasObjectModel model = new()
            {
                Id = Id,
                Text = Text,
                WidthDeviceIndependentPixels = Width,
                HeightDeviceIndependentPixels = Height,
                RelativeXDeviceIndependentPixels = RelativeX,
                RelativeYDeviceIndependentPixels = RelativeY,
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
                Font = Font.Name,
                IsSelectable = IsSelectable
            };
            return model;
        }
    }
}
