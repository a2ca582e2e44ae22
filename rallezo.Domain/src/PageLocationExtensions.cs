namespace rallezo.Domain.Entities;

public enum PageLocation
{
    TopLeft,          // Relative left, relative top
    TopCenter,        // Center X, relative top
    TopRight,         // Relative right, relative top
    RightCenter,      // Relative right, center Y
    BottomRight,      // Relative right, relative bottom
    BottomCenter,     // Center X, relative bottom
    BottomLeft,       // Relative left, relative bottom
    LeftCenter,       // Relative left, center Y
    Center            // Center X, center Y
}

/// <summary>
/// Extension methods for <see cref="PageLocation"/> providing predicates, transformations, and translation keys.
/// </summary>
public static class PageLocationExtensions
{
	#region Predicates

	/// <summary>True if the location is in the top row (TopLeft, TopCenter, or TopRight).</summary>
	public static bool IsTop(this PageLocation pageLocation) =>
		pageLocation is PageLocation.TopLeft or PageLocation.TopCenter or PageLocation.TopRight;

	/// <summary>True if the location is in the right column (TopRight, RightCenter, or BottomRight).</summary>
	public static bool IsRight(this PageLocation pageLocation) =>
		pageLocation is PageLocation.TopRight or PageLocation.RightCenter or PageLocation.BottomRight;

	/// <summary>True if the location is in the bottom row (BottomLeft, BottomCenter, or BottomRight).</summary>
	public static bool IsBottom(this PageLocation pageLocation) =>
		pageLocation is PageLocation.BottomLeft or PageLocation.BottomCenter or PageLocation.BottomRight;

	/// <summary>True if the location is in the left column (TopLeft, LeftCenter, or BottomLeft).</summary>
	public static bool IsLeft(this PageLocation pageLocation) =>
		pageLocation is PageLocation.TopLeft or PageLocation.LeftCenter or PageLocation.BottomLeft;

	/// <summary>True if the location is at horizontal center (TopCenter, BottomCenter, or Center).</summary>
	public static bool IsCenterX(this PageLocation pageLocation) =>
		pageLocation is PageLocation.TopCenter or PageLocation.BottomCenter or PageLocation.Center;

	/// <summary>True if the location is at vertical center (LeftCenter, RightCenter, or Center).</summary>
	public static bool IsCenterY(this PageLocation pageLocation) =>
		pageLocation is PageLocation.LeftCenter or PageLocation.RightCenter or PageLocation.Center;

	#endregion

	#region Mirroring

	/// <summary>Returns the mirrored location for two-sided layouts (Left↔Right swap).</summary>
	public static PageLocation MirrorHorizontally(this PageLocation pageLocation) =>
		pageLocation switch
		{
			PageLocation.TopLeft => PageLocation.TopRight,
			PageLocation.TopRight => PageLocation.TopLeft,
			PageLocation.LeftCenter => PageLocation.RightCenter,
			PageLocation.RightCenter => PageLocation.LeftCenter,
			PageLocation.BottomLeft => PageLocation.BottomRight,
			PageLocation.BottomRight => PageLocation.BottomLeft,
			_ => pageLocation
		};

	#endregion

	#region Translation Keys

	/// <summary>Returns the translation key for the horizontal component of the location (Left, CenterX, or Right).</summary>
	public static string RelativeXLabelTranslationKey(this PageLocation pageLocation) =>
		pageLocation.IsRight() ? "Right" :
		pageLocation.IsCenterX() ? "CenterX" :
		"Left";

	/// <summary>Returns the translation key for the vertical component of the location (Top, CenterY, or Bottom).</summary>
	public static string RelativeYLabelTranslationKey(this PageLocation pageLocation) =>
		pageLocation.IsBottom() ? "Bottom" :
		pageLocation.IsCenterY() ? "CenterY" :
		"Top";

	#endregion
}
