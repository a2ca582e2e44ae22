/*
 * Builds the text label for a cut marker on a scanned page. Place measures the text with Measure,
 * then lets Box centre a padded box on the marker just above its topmost stroke, and adds any
 * offset last. Handle gives the top-centre point of a placed label.
 */
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using rallezo.Domain.Entities;
using rallezo.Services.TextAndNumbering;

namespace rallezo.Services.Editor;

/// A placed cut-page label: its text, its box in image pixels, and the typeface
/// and size it is measured and drawn in.
public sealed record CutPageLabel(
	string Text,
	double X,
	double Y,
	double Width,
	double Height,
	Typeface Typeface,
	double FontSize
);

/// Where a cut-page label sits, derived from the marker's own geometry: centred on
/// the marker and clear of its highest stroke.
public static class CutLabels
{
	/// The breathing room between the line and whatever sits on it.
	public const double Gap = 2;

	/// Added to the measured width, the height is left alone.
	private const double Slack = 1;

	/// The label for a marker, placed above it and moved by <paramref name="offset"/>,
	/// or <c>null</c> for an unlabelled one.
	public static CutPageLabel? Place(string text, LinePoint marker, bool isStart, CutMarkerStyle style, double markerHeight, Typeface typeface, double fontSize, LinePoint? offset = null)
	{
		// Empty or whitespace-only text gets no label at all, so callers must handle null.
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}

		var (width, height) = Measure(text, typeface, fontSize);
		// The offset is added after placement, so it moves the label relative to its computed spot
		// rather than replacing it.
		var (ox, oy, w, h) = Box(marker, isStart, style, markerHeight, width, height);
		return new CutPageLabel(
			text,
			ox + (offset?.X ?? 0),
			oy + (offset?.Y ?? 0),
			w,
			h,
			typeface,
			fontSize);
	}

	/// The point the label hangs from: midway along its top edge.
	public static LinePoint Handle(CutPageLabel label) => new(label.X + label.Width / 2, label.Y);

	/// The laid-out size of a string: its width including trailing whitespace and
	/// its line height, laid out with <see cref="TextBoxLayout"/>.
	public static (double Width, double Height) Measure(string text, Typeface typeface, double fontSize)
	{
		// Infinite width means the text is never wrapped to fit. The layout is disposed once its
		// size has been read.
		using var layout = TextBoxLayout.Create(text, typeface, fontSize, Avalonia.Media.TextAlignment.Center, double.PositiveInfinity);
		return (layout.WidthIncludingTrailingWhitespace, layout.Height);
	}

	/// The box centred on the marker's position, above the highest stroke (the head
	/// for a start, the longer tail point for an end).
	public static (double X, double Y, double Width, double Height) Box(LinePoint marker, bool isStart, CutMarkerStyle style, double markerHeight, double textWidth, double textHeight)
	{
		// Image Y grows downward, so the smallest Y across all stroke points is the top of the
		// drawn marker.
		var outermost = CutGeometry.GetMarker(marker, isStart, style, markerHeight).SelectMany(stroke => stroke).Min(point => point.Y);
		// The 12 is 6 pixels of padding on each side. The Slack pixel is added only to the width.
		var width = textWidth + 12 + Slack;
		var height = textHeight + 12;
		// The text band ends Gap above the marker's top, with 6 pixels of padding above it. For
		// marker.X 100, top 50, text 40×14: the width is 53, X is 73.5 and Y is 50−2−14−6 = 28, so
		// the text spans 34–48.
		return (marker.X - (width / 2), outermost - Gap - textHeight - 6, width, height);
	}
}
