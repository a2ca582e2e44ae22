/*
 * Bitmap built from an asset URI that disposes the asset stream once the base constructor has
 * consumed it.
 */
using Avalonia.Media.Imaging;
using System;

namespace rallezo.IconProviders;
public class BitmapExtensions : Bitmap
{
	public BitmapExtensions(Uri uri)
		: this(Avalonia.Platform.AssetLoader.Open(uri)) { }

	private BitmapExtensions(System.IO.Stream stream)
		: base(stream) { stream.Dispose(); }
}
