/*
 * Keys for where default text is placed: which pages get it, its location, the total style and
 * four margins in millimeters. The members match DeskNumberPlacementSettings one for one, and only
 * the class-name prefix keeps the two sets of keys apart.
 */
namespace rallezo.Services.Settings;

public static class DefaultTextPlacementSettings
{
    public const string PagesToAddTo            = "DefaultTextPlacementSettings.PagesToAddTo";
    public const string Location                = "DefaultTextPlacementSettings.Location";
    public const string TotalStyle              = "DefaultTextPlacementSettings.TotalStyle";
    public const string LeftMarginMillimeters   = "DefaultTextPlacementSettings.LeftMarginMillimeters";
    public const string TopMarginMillimeters    = "DefaultTextPlacementSettings.TopMarginMillimeters";
    public const string RightMarginMillimeters  = "DefaultTextPlacementSettings.RightMarginMillimeters";
    public const string BottomMarginMillimeters = "DefaultTextPlacementSettings.BottomMarginMillimeters";
}
