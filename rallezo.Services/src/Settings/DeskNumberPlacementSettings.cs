/*
 * Keys for placing desk numbers: which pages, the location, the total style and left, top, right
 * and bottom margins in millimeters. The member names mirror DefaultTextPlacementSettings, so
 * picking the wrong class still compiles but reads the other feature's values.
 */
namespace rallezo.Services.Settings;

public static class DeskNumberPlacementSettings
{
    public const string PagesToAddTo            = "DeskNumberPlacementSettings.PagesToAddTo";
    public const string Location                = "DeskNumberPlacementSettings.Location";
    public const string TotalStyle              = "DeskNumberPlacementSettings.TotalStyle";
    public const string LeftMarginMillimeters   = "DeskNumberPlacementSettings.LeftMarginMillimeters";
    public const string TopMarginMillimeters    = "DeskNumberPlacementSettings.TopMarginMillimeters";
    public const string RightMarginMillimeters  = "DeskNumberPlacementSettings.RightMarginMillimeters";
    public const string BottomMarginMillimeters = "DeskNumberPlacementSettings.BottomMarginMillimeters";
}
