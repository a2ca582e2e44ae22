// Stand-in for Projektanker.Icons.Avalonia.MaterialDesign: serves "mdi-" icons from the Material Design
// Icons set of Material.Icons (Material.Icons.Avalonia's data), e.g. "mdi-file-move" is
// MaterialIconKind.FileMove.
using Material.Icons;
using Projektanker.Icons.Avalonia.Models;

namespace Projektanker.Icons.Avalonia.MaterialDesign;

public class MaterialDesignIconProvider : IIconProvider, IIconReader
{
    // Every Material Design icon is drawn in a 24 by 24 box.
    private static readonly ViewBoxModel _viewBox = new(0, 0, 24, 24);

    public string Prefix => "mdi";

    public IconModel GetIcon(string value)
    {
        var name = value[(Prefix.Length + 1)..].Replace("-", "");
        if (!Enum.TryParse<MaterialIconKind>(name, ignoreCase: true, out var kind))
        {
            throw new KeyNotFoundException($"Material Design icon \"{value}\" not found!");
        }

        return new IconModel(_viewBox, new PathModel(MaterialIconDataProvider.GetData(kind)));
    }
}
