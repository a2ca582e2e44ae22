// Stand-in for Projektanker.Icons.Avalonia.FontAwesome: the "fa" icon set. No served package carries
// the FontAwesome glyph outlines, so every "fa-…" name gives a blank placeholder: an icon with an
// empty path, which takes its place in the layout and draws nothing.
using Projektanker.Icons.Avalonia.Models;

namespace Projektanker.Icons.Avalonia.FontAwesome;

public class FontAwesomeIconProvider : IIconProvider, IIconReader
{
    private static readonly IconModel _placeholder = new(new ViewBoxModel(0, 0, 512, 512), new PathModel(""));

    public string Prefix => "fa";

    public IconModel GetIcon(string value) => _placeholder;
}
