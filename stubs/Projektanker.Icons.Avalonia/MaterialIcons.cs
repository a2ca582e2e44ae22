// Stand-in for Projektanker.Icons.Avalonia's ready-made Material icons (Material{Kind}Icon), which the
// print-defaults view places with a Size.
namespace Projektanker.Icons.Avalonia;

public abstract class MaterialKindIcon : Icon
{
    protected MaterialKindIcon(string value) => Value = value;

    /// <summary>The icon's width and height; the same as FontSize.</summary>
    public double Size
    {
        get => FontSize;
        set => FontSize = value;
    }
}

public class MaterialDeleteIcon() : MaterialKindIcon("mdi-delete");

public class MaterialPaperIcon() : MaterialKindIcon("mdi-paper");

public class MaterialAlertCircleIcon() : MaterialKindIcon("mdi-alert-circle");

/// <summary>{MaterialDeleteIcon Size=…} in markup: a new delete icon wherever it is used.</summary>
public class MaterialDeleteIconExtension
{
    public double Size { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider) => new MaterialDeleteIcon { Size = Size };
}
