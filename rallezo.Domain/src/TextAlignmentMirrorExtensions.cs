namespace rallezo.Domain.Entities;

/// <summary>
/// Extension methods for <see cref="TextAlignment"/> supporting mirroring operations.
/// </summary>
public static class TextAlignmentMirrorExtensions
{
	/// <summary>
	/// Mirrors the alignment horizontally for two-sided layouts.
	/// Swaps Left and Right alignments; any other alignment remains unchanged.
	/// </summary>
	/// <param name="textAlignment">The alignment to mirror.</param>
	/// <returns>The mirrored alignment, or the original if neither Left nor Right.</returns>
	public static TextAlignment MirrorHorizontally(this TextAlignment textAlignment) =>
		textAlignment switch
		{
			TextAlignment.Left => TextAlignment.Right,
			TextAlignment.Right => TextAlignment.Left,
			_ => textAlignment
		};
}
