/*
 * Answers the shared platform questions for macOS: this is never a packaged Windows app, and the
 * title-bar double-click action comes from the user's global defaults.
 */
using AppKit;
using Foundation;
using rallezo.Services.CrossPlatform;

namespace rallezo.Services.Mac.CrossPlatform;

public class MacCrossPlatformService : ICrossPlatformService
{
    public bool IsPackagedWindowsApp()
    {
        return false;
    }

    public TitleBarDoubleClickAction GetTitleBarDoubleClickAction()
    {
        var defaults = NSUserDefaults.StandardUserDefaults;

        // A miniaturise setting that is absent or not numeric is passed as null.
        return TitleBarDoubleClick.FromMacSettings(
            defaults.StringForKey("AppleActionOnDoubleClick"),
            (defaults["AppleMiniaturizeOnDoubleClick"] as NSNumber)?.BoolValue
        );
    }

    public static void InsitialiseAppKit()
    {
        NSApplication.Init();
    }
}
