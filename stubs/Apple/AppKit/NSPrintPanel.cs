/*
 * Stands in for AppKit's NSPrintPanel. No panel is shown: running it accepts the print info as it
 * is and answers OK.
 */
namespace AppKit;

[Flags]
public enum NSPrintPanelOptions : long
{
    ShowsPaperSize = 1 << 2,
    ShowsOrientation = 1 << 3,
    ShowsPageSetupAccessory = 1 << 8,
}

public enum NSPanelButtonType : long
{
    Ok = 1,
}

public class NSPrintPanel : Foundation.NSObject
{
    public static NSPrintPanel PrintPanel => new();

    public string? DefaultButtonTitle { get; set; }

    public NSPrintPanelOptions Options { get; set; }

    public nint RunModalWithPrintInfo(NSPrintInfo printInfo) => (nint)NSPanelButtonType.Ok;
}
