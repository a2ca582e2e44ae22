/*
 * Icon provider for names with the "ins" prefix. An instrument name is looked up in _iconMap to
 * get a file code, and Assets/Icons/Instruments/<code in lower case>.svg is read. Its viewBox and
 * path data are extracted with regular expressions into an IconModel, which is cached per name.
 * Reading a missing name throws instead of returning null.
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

internal class InstrumentIconProvider : IIconProvider, IIconReader
{
	private const string _cusProviderPrefix = "ins";
	private static readonly string _resourceNameTemplate = "avares://rallezo/Assets/Icons/Instruments/{0}.svg";
	/// <summary>
	/// Unlike the "cus" provider, this pattern admits minus signs, so viewBoxes with negative
	/// origins are matched.
	/// </summary>
	private static readonly Regex _viewBoxRegex = new Regex("viewBox=\"([0-9. -]+)\"");
	/// <summary>
	/// Singleline lets '.' match line breaks, so other attributes before d= and a path that spans
	/// several lines still match.
	/// </summary>
	private static readonly Regex _pathRegex = new Regex("<path.*d=\"(.+)\"", RegexOptions.Singleline);

	public string Prefix { get => _cusProviderPrefix; }

	private readonly Dictionary<string, IconModel?> _icons = [];

	public IconModel? GetIcon(string value)
	{
		if(_icons.TryGetValue(value, out var icon))
		{
			return icon;
		}

		icon = GetIconFromResource(value);
		// Stores the result first, so each name is loaded only once per provider instance.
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

		// viewBox values are parsed with invariant culture and truncated toward zero before they
		// form the IconModel bounds.
		return new(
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
			throw new KeyNotFoundException($"Instrument Icon \"{value}\" not found!");
		}

		return stream;
	}

	private static bool TryGetIconResourceStream(string value, out Stream stream)
	{
		stream = null;
		// Names no longer than the prefix plus one character are rejected before the map lookup.
		if(value.Length <= _cusProviderPrefix.Length + 1)
		{
			return false;
		}

		// The map key is the full name with its prefix, so "ins-viola" resolves to "f15f", and a
		// name missing from the map makes the indexer throw KeyNotFoundException.
		string identifier = _iconMap[value].ToLower();
		Uri uri = new Uri(string.Format(_resourceNameTemplate, identifier));
		stream = AssetLoader.Open(uri);
		return stream != null;
	}

    /// <summary>
    /// Maps each supported name to the file name of its SVG, and "ins-violin" and "ins-viola" share
    /// one file.
    /// </summary>
    private static Dictionary<string, string> _iconMap = new()
	{
		{ "ins-flute", "F124" },
		{ "ins-oboe", "F13D" },
		{ "ins-clarinet", "F14F" },
		{ "ins-saxophone", "F14E" },
		{ "ins-bassoon", "F109" },
		{ "ins-horn", "F12C" },
		{ "ins-trumpet", "F15C" },
		{ "ins-trombone", "F15B" },
		{ "ins-tuba", "F15D" },
		{ "ins-timpani", "F159" },
		{ "ins-triangle", "F15A" },
		{ "ins-drum", "F11C" },
		{ "ins-drum-kit", "F11D" },
		{ "ins-side-drum", "F152" },
		{ "ins-tambourine", "F155" },
		{ "ins-guitar", "F15E" },
		{ "ins-harp", "F12B" },
		{ "ins-piano", "F13F" },
		{ "ins-violin", "F15F" },
		{ "ins-viola", "F15F" },
		{ "ins-cello", "F11B" },
		{ "ins-bass", "F10F" }
	};
}
