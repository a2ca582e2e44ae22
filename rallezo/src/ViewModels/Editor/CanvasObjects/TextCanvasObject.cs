/*
 * Keeps a text box's text and style as reactive properties, and derives from them a brush, a font
 * style, a font weight, an overflow flag and clip geometries for the view. The constructor wires
 * these together: seven layout inputs are merged into one stream and paired with the latest text,
 * and every change runs TextBoxLayout.Fit to get an overflow flag and the rectangles of the lines
 * that stay visible. The rectangles are wrapped in ClipLines, whose geometry the view reads
 * through TextClip and EditedTextClip. InitialiseAsync fills the properties from the saved
 * defaults, and ToModel turns them back into a record, throwing while Font is still null.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using Avalonia;
using Avalonia.Media;
using DynamicData;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Utilities.Extensions;
using rallezo.Lang;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using FontStyle = Avalonia.Media.FontStyle;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public partial class TextCanvasObject : RectangleSelectingCanvasObject
{
    public TextCanvasObject(
        ISettingsService settingsService,
        IEditorService editorService,
        TranslationSource translationSource)
        : base(settingsService, editorService, translationSource)
    {
        FontDisplayColorObservable =
            this.WhenAnyValue(vm => vm.FontColor)
                .Select(fontColor => new SolidColorBrush(fontColor));

        FontStyleObservable =
            this.WhenAnyValue(vm => vm.IsItalic)
                .Select(isItalic => isItalic
                    ? FontStyle.Italic
                    : FontStyle.Normal);

        FontWeightObservable =
            this.WhenAnyValue(vm => vm.IsBold)
                .Select(isBold => isBold
                    ? FontWeight.Bold
                    : FontWeight.Normal);

        // Any change to font, size, bold, italic, alignment, width or height emits one tuple, so
        // the text is fitted again whenever one of them changes.
        var layout = this.WhenAnyValue(
            vm => vm.Font,
            vm => vm.FontSize,
            vm => vm.IsBold,
            vm => vm.IsItalic,
            vm => vm.TextAlignment,
            vm => vm.Width,
            vm => vm.Height,
            (font, fontSize, isBold, isItalic, alignment, width, height) =>
                (font, fontSize, isBold, isItalic, alignment, width, height));

        // Fitting the stored Text gives both the overflow flag and the visible lines that TextClip
        // uses.
        IObservable<(bool Overflow, IReadOnlyList<Rect> Visible)> fit = ComputeLayout(
            this.WhenAnyValue(vm => vm.Text));

        _isOverflowing = fit
            .Select(f => f.Overflow)
            .ToProperty(this, vm => vm.IsOverflowing);

        _textClip = fit
            .Select(f => new ClipLines(f.Visible))
            .ToProperty(this, nameof(TextClip));

        // EditedText defaults to the same Text stream, but it is virtual, so an override can feed
        // a different stream that gets its own clip, independent of TextClip.
        _editedTextClip =
            ComputeLayout(EditedText)
                .Select(f => new ClipLines(f.Visible))
                .ToProperty(this, nameof(EditedTextClip));

        // CombineLatest emits only once both the text and the layout have produced a value. With
        // no font chosen it yields (false, null), so IsOverflowing is false and the clip geometry
        // is null.
        IObservable<(bool Overflow, IReadOnlyList<Rect> Visible)> ComputeLayout(IObservable<string> text) =>
            text.CombineLatest(
                layout,
                (string value, (
                    FontFamilyModel? font,
                    double fontSize,
                    bool isBold,
                    bool isItalic,
                    TextAlignment alignment,
                    double width,
                    double height) l) =>
                    l.font is not { } f
                        ? (false, null)
                        : TextBoxLayout.Fit(
                            value,
                            new TypefaceModel(f, FontStyleExtensions.FromBooleans(l.isBold, l.isItalic)).TypeFace,
                            l.fontSize,
                            l.alignment,
                            l.width,
                            l.height));
    }

    private readonly ObservableAsPropertyHelper<bool> _isOverflowing;
    public bool IsOverflowing => _isOverflowing.Value;

    private readonly ObservableAsPropertyHelper<ClipLines?> _textClip;
    public Geometry? TextClip => _textClip.Value?.Clip;
    private readonly ObservableAsPropertyHelper<ClipLines?> _editedTextClip;
    public Geometry? EditedTextClip => _editedTextClip.Value?.Clip;

    protected virtual IObservable<string> EditedText => this.WhenAnyValue(vm => vm.Text);

    /// <summary>
    /// Value equality over the visible rectangles lets an unchanged layout compare equal to the
    /// previous one instead of counting as new.
    /// </summary>
    private sealed class ClipLines(IReadOnlyList<Rect>? visible) : IEquatable<ClipLines>
    {
        private readonly IReadOnlyList<Rect>? _visible = visible;
        private Geometry? _clip;

        /// <summary>
        /// The geometry is built on first read and cached. An empty or null list gives null. For
        /// example, two visible lines give a GeometryGroup with two RectangleGeometry children.
        /// </summary>
        public Geometry? Clip =>
            _visible is not { Count: > 0 }
                ? null
                : _clip ??= new GeometryGroup()
                {
                    Children = [.. _visible.Select(rect => new RectangleGeometry(rect))]
                };

        /// <summary>
        /// Two null lists are equal and a null list never equals a non-null one. Otherwise the
        /// rectangles must match element by element, in order.
        /// </summary>
        public bool Equals(ClipLines? other) =>
            other is not null
            && (_visible is not null
                ? other._visible is not null && _visible.SequenceEqual(other._visible)
                : other._visible is null);

        public override bool Equals(object? obj) => Equals(obj as ClipLines);

        /// <summary>
        /// The hash uses only the count, or -1 for null, which stays consistent with Equals because
        /// equal sequences always have equal counts.
        /// </summary>
        public override int GetHashCode() => _visible?.Count ?? -1;
    }

    public virtual async Task InitialiseAsync(
        IEnumerable<FontFamilyModel> fonts,
        double canvasWidth,
        double canvasHeight,
        int pageIndex,
        string fullFileName,
        bool isInPageTemplate = false)
    {
        // A missing default record stops initialisation with an exception before any property is
        // set.
        var defaultCanvasObjectModel = await _editorService.GetTextCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.TextCanvasObjectId);

        if (defaultCanvasObjectModel is null)
        {
            throw new InvalidOperationException("Error");
        }

        Id = Guid.NewGuid();
        Text = "";
        // If the saved hex does not parse, FontColor keeps its Black default.
        if (Color.TryParse(defaultCanvasObjectModel.HexColor, out Color color))
        {
            FontColor = color;
        }
        FontSize = defaultCanvasObjectModel.FontSize;
        // The fonts are appended to the existing collection. Font is matched by name, falling back
        // to the first font, and First throws if the collection is empty.
        Fonts.AddRange(fonts);
        Font = Fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? Fonts.First();
        // These are set after Font because the Font setter may clear bold and italic; this order
        // keeps the saved styles from being overwritten.
        IsBold = defaultCanvasObjectModel.IsBold;
        IsItalic = defaultCanvasObjectModel.IsItalic;
        TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
        PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
        // Inside a page template the box is always limited to this page and this file, ignoring
        // the saved scope.
        PagesToAddTo = isInPageTemplate
            ? PagesToAddTo.CurrentPage
            : defaultCanvasObjectModel!.PagesToAddTo;
        FileScope = isInPageTemplate
            ? FileScope.SingleFile
            : defaultCanvasObjectModel!.FileScope;
        // The page range is 1-based text, so a pageIndex of 0 is stored as "1".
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

    [Reactive]
    private string _text = string.Empty;

    [Reactive]
    private bool _isEditing;

    [Reactive]
    private Color _fontColor = Colors.Black;

    public IObservable<IBrush> FontDisplayColorObservable { get; }

    [Reactive]
    private ObservableCollection<FontFamilyModel> _fonts = [];

    private FontFamilyModel? _font;

    public FontFamilyModel? Font
    {
        get => _font;
        set
        {
            // After the new font is stored, bold and italic are cleared whenever the font is null
            // or lacks that style. The backing fields are written directly and the change is then
            // raised by hand.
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

    private double _fontSize = 1;

    public double FontSize
    {
        get => _fontSize;
        // The value is clamped by FontSizes.Clamp before the change check, so an out-of-range size
        // is stored in its clamped form.
        set => this.RaiseAndSetIfChanged(ref _fontSize, FontSizes.Clamp(value));
    }

    /// <summary>
    /// GrowFont, ShrinkFont and StepFont all compute the new size through FontSizes and assign it
    /// through the clamping setter.
    /// </summary>
    public void GrowFont() => FontSize = FontSizes.Grow(FontSize);

    public void ShrinkFont() => FontSize = FontSizes.Shrink(FontSize);

    public void StepFont(int points) => FontSize = FontSizes.Step(FontSize, points);

    [Reactive]
    private bool _isItalic;

    [Reactive]
    private TextAlignment _textAlignment;

    public IObservable<FontStyle> FontStyleObservable { get; }

    [Reactive]
    private bool _isBold;

    public IObservable<FontWeight> FontWeightObservable { get; }

    /// <summary>
    /// Throws when no font is set. Otherwise the record stores the font by name, the colour as a
    /// hex string and the alignment converted from its Avalonia form.
    /// </summary>
    public override CanvasObjectModel ToModel()
    {
        if (Font is null)
        {
            throw new ArgumentNullException(nameof(Font));
        }

        return new TextCanvasObjectModel
        {
            Id = Id,
            Text = Text,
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
            Font = Font.Name,
            IsSelectable = IsSelectable
        };
    }
}
