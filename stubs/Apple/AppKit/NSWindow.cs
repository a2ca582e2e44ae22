/*
 * Stands in for AppKit's NSApplication, NSWindow, NSView and NSButton. Nothing is drawn: Avalonia
 * draws the app's windows here, so a stand-in window has no title bar or buttons of its own. A
 * view keeps its frame and, when asked to, posts a frame-change notification on each change.
 */
using CoreGraphics;
using Foundation;

namespace AppKit;

public class NSApplication : NSObject
{
    public static NSApplication SharedApplication { get; } = new();

    /// <summary>
    /// There is no Objective-C runtime to load.
    /// </summary>
    public static void Init()
    {
    }
}

[Flags]
public enum NSWindowStyle : ulong
{
    FullScreen = 1 << 14,
}

public enum NSWindowButton : ulong
{
    CloseButton = 0,
    MiniaturizeButton = 1,
    ZoomButton = 2,
}

public class NSWindow : NSObject
{
    public static NSString DidResizeNotification { get; } = new("NSWindowDidResizeNotification");
    public static NSString DidEndLiveResizeNotification { get; } = new("NSWindowDidEndLiveResizeNotification");
    public static NSString DidBecomeKeyNotification { get; } = new("NSWindowDidBecomeKeyNotification");
    public static NSString DidResignKeyNotification { get; } = new("NSWindowDidResignKeyNotification");
    public static NSString DidExitFullScreenNotification { get; } = new("NSWindowDidExitFullScreenNotification");
    public static NSString DidChangeBackingPropertiesNotification { get; } = new("NSWindowDidChangeBackingPropertiesNotification");

    public CGRect Frame { get; }

    public NSWindowStyle StyleMask { get; }

    public NSButton? StandardWindowButton(NSWindowButton b) => null;
}

public class NSView : NSObject
{
    private CGRect _frame;

    public static NSString FrameChangedNotification { get; } = new("NSViewFrameDidChangeNotification");

    public NSView? Superview { get; }

    public bool PostsFrameChangedNotifications { get; set; }

    public CGRect Frame
    {
        get => _frame;
        set
        {
            _frame = value;

            if (PostsFrameChangedNotifications)
            {
                NSNotificationCenter.DefaultCenter.Post(FrameChangedNotification, this);
            }
        }
    }

    public void SetFrameOrigin(CGPoint newOrigin)
    {
        Frame = _frame with { X = newOrigin.X, Y = newOrigin.Y };
    }
}

public class NSButton : NSView
{
}
