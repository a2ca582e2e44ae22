/*
 * Icon provider for names with the "cus" prefix. GetIcon checks a per-instance cache first. On a
 * miss, GetIconFromResource opens Assets/Icons/<identifier>.svg through GetIconResourceStream,
 * which throws KeyNotFoundException when no stream is obtained. It then pulls the viewBox and path
 * data out with regular expressions and builds an IconModel, which is cached under the full name.
 */
using Avalonia.Platform;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace rallezo.IconProviders;

public class CustomIconProvider : IIconProvider, IIconReader
{
	private const string _cusProviderPrefix = "cus";
	private static readonly string _resourceNameTemplate = "avares://rallezo/Assets/Icons/{0}.svg";
	/// <summary>
	/// Accepts only digits, dots and spaces, so a viewBox containing minus signs does not match and
	/// yields an empty string.
	/// </summary>
	private static readonly Regex _viewBoxRegex = new Regex("viewBox=\"([0-9. ]+)\"");
	/// <summary>
	/// Without Singleline the greedy .+ stops at the line end, so the capture runs to the last
	/// quote on the line of the first "&lt;path d=".
	/// </summary>
	private static readonly Regex _pathRegex = new Regex("<path d=\"(.+)\"");

	public string Prefix { get => _cusProviderPrefix; }

	private readonly Dictionary<string, IconModel?> _icons = [];

	public IconModel? GetIcon(string value)
	{
		if(_icons.TryGetValue(value, out var icon))
		{
			return icon;
		}

		icon = GetIconFromResource(value);
		// The result is stored before it is returned, so each name is parsed only once per
		// provider instance.
		return _icons[value] = icon;
	}

	private static IconModel? GetIconFromResource(string value)
	{
		using Stream stream = GetIconResourceStream(value);
		using TextReader textReader = new StreamReader(stream);
		string? svgContent = textReader.ReadToEnd();

		string? viewBoxString = _viewBoxRegex.Match(svgContent).Groups[1].Value;
		string? pathString = _pathRegex.Match(svgContent).Groups[1].Value;

		string[]? viewBox = viewBoxString.Split(' ');

		// viewBox numbers are parsed with invariant culture and truncated, so "0 0 24.5 24" gives
		// 0, 0, 24, 24.
		return new (
			new(
				(int)float.Parse(viewBox[0], CultureInfo.InvariantCulture),
				(int)float.Parse(viewBox[1], CultureInfo.InvariantCulture),
				(int)float.Parse(viewBox[2], CultureInfo.InvariantCulture),
				(int)float.Parse(viewBox[3], CultureInfo.InvariantCulture)
			),
			new(
				pathString
			)
		);
	}

	private static Stream GetIconResourceStream(string value)
	{
		if(!TryGetIconResourceStream(value, out Stream stream))
		{
			throw new KeyNotFoundException($"Custom Icon \"{value}\" not found!");
		}

		return stream;
	}

	private static bool TryGetIconResourceStream(string value, out Stream stream)
	{
		stream = null;
		// The name must be longer than the prefix plus one separator character, and "cus-home"
		// yields the identifier "home".
		if(value.Length <= _cusProviderPrefix.Length + 1)
		{
			return false;
		}

		string? identifier = value.Substring(_cusProviderPrefix.Length + 1);
		Uri? uri = new Uri(string.Format(_resourceNameTemplate, identifier));
		stream = AssetLoader.Open(uri);
		return stream != null;
	}
}
