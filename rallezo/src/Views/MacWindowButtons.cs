/*
 * Keeps the macOS window buttons inside a custom top bar. It moves the native title bar, the
 * buttons' row view and each button whenever AppKit may have moved them back. The constructor
 * subscribes to window notifications and places the buttons at once. Each placement also
 * subscribes once to frame changes of every view it touches. A flag stops placement from running
 * inside itself, since its own frame assignments raise notifications synchronously. Nothing moves
 * after Dispose or in full screen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AppKit;
using Avalonia.Controls;
using Avalonia.Platform;
using CoreGraphics;
using Foundation;

namespace rallezo.Views;

/// <summary>
/// Pins the window's close, miniaturise and zoom buttons into a top bar
/// <c>barHeight</c> tall and centres them vertically in it.
/// </summary>
/// <remarks>
/// macOS owns the title-bar buttons and may move them back whenever the window
/// changes. <see cref="Place"/> therefore runs again on every resize, key change,
/// backing change and frame change of the views involved.
/// </remarks>
internal sealed class MacWindowButtons : IDisposable
{

    private readonly NSWindow _window;
    private readonly NFloat _barHeight;
    /// <summary>
    /// Holds every notification token, for the window and for each view, so Dispose can remove them
    /// all. When it is empty, Place treats the object as disposed.
    /// </summary>
    private readonly List<NSObject> _observers = [];
    /// <summary>
    /// Gives each view at most one frame-change observer, however often Place runs.
    /// </summary>
    private readonly HashSet<NSView> _watched = [];
    private bool _placing;

    private MacWindowButtons(NSWindow window, double barHeight)
    {
        _window = window;
        _barHeight = (NFloat)barHeight;

        var centre = NSNotificationCenter.DefaultCenter;

        // Resize covers maximising and snapping. The backing change matters when the
        // window moves between a Retina display and one that is not.
        NSString[] notifications =
        [
            NSWindow.DidResizeNotification,
            NSWindow.DidEndLiveResizeNotification,
            NSWindow.DidBecomeKeyNotification,
            NSWindow.DidResignKeyNotification,
            NSWindow.DidExitFullScreenNotification,
            NSWindow.DidChangeBackingPropertiesNotification,
        ];

        foreach (var name in notifications)
        {
            // Each observer is filtered to this window, so notifications from other windows do not
            // trigger placement.
            _observers.Add(centre.AddObserver(name, _ => Place(), _window));
        }

        Place();
        // Runs again on a later main-thread pass, catching layout that AppKit applies after this
        // constructor returns.
        NSApplication.SharedApplication.BeginInvokeOnMainThread(Place);
    }

    public static MacWindowButtons? Attach(Window window, double barHeight)
    {
        // On other platforms, or for a window without a native NSWindow pointer, this returns
        // null, so callers must handle having no instance.
        if (window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle { NSWindow: not 0 } handle)
        {
            return null;
        }

        return ObjCRuntime.Runtime.GetNSObject<NSWindow>(handle.NSWindow) is { } nsWindow
            ? new MacWindowButtons(nsWindow, barHeight)
            : null;
    }

    /// <summary>
    /// Moves the buttons and their two parent views, which are the native hit targets
    /// for window dragging.
    /// </summary>
    public void Place()
    {
        // In full screen the buttons are left where AppKit puts them; the exit-full-screen
        // notification places them again afterwards.
        if (_placing || _observers.Count == 0 || _window.StyleMask.HasFlag(NSWindowStyle.FullScreen))
        {
            return;
        }

        _placing = true;
        try
        {
            PlaceButtons();
        }
        finally
        {
            _placing = false;
        }
    }

    private void PlaceButtons()
    {
        NSButton?[] buttons =
        [
            _window.StandardWindowButton(NSWindowButton.CloseButton),
            _window.StandardWindowButton(NSWindowButton.MiniaturizeButton),
            _window.StandardWindowButton(NSWindowButton.ZoomButton),
        ];

        // The row is the close button's superview, and the title bar is the row's superview.
        // Without a close button or that hierarchy, nothing is moved.
        var buttonRow = buttons[0]?.Superview;
        if (buttonRow?.Superview is not { } titlebar)
        {
            return;
        }

        Watch(titlebar);
        Watch(buttonRow);

        foreach (var button in buttons)
        {
            if (button is not null)
            {
                Watch(button);
            }
        }

        // Into the top bar. Only a frame that differs is assigned, since every
        // assignment raises another frame-change notification.
        var barTop = _window.Frame.Height - _barHeight;
        // AppKit's y axis runs upward, so the bar's bottom edge sits at window height minus bar
        // height. A 700-point window with a 38-point bar gives 662.
        var titlebarFrame = titlebar.Frame;
        if (titlebarFrame.Height != _barHeight || titlebarFrame.Y != barTop)
        {
            titlebar.Frame = new CGRect(titlebarFrame.X, barTop, titlebarFrame.Width, _barHeight);
        }

        // The row must be as tall as the bar: its frame is the hit target for the
        // buttons.
        var rowFrame = buttonRow.Frame;
        // Zero is the row's bottom in the title bar's own coordinates, so the row fills the bar
        // exactly.
        if (rowFrame.Height != _barHeight || rowFrame.Y != 0)
        {
            buttonRow.Frame = new CGRect(rowFrame.X, 0, rowFrame.Width, _barHeight);
        }

        // Vertically centred within that row.
        foreach (var button in buttons)
        {
            if (button is null)
            {
                continue;
            }

            var buttonFrame = button.Frame;
            // Math.Round rounds halves to even. A 39-point bar and a 14-point button give 12.5,
            // which becomes 12, keeping the origin on a whole point.
            var centredY = (NFloat)Math.Round((_barHeight - buttonFrame.Height) / 2);
            if (buttonFrame.Y != centredY)
            {
                button.SetFrameOrigin(new CGPoint(buttonFrame.X, centredY));
            }
        }
    }

    private void Watch(NSView view)
    {
        if (_watched.Add(view))
        {
            // Turned on here so frame changes of this view reach the observer added next.
            view.PostsFrameChangedNotifications = true;
            _observers.Add(NSNotificationCenter.DefaultCenter
                .AddObserver(NSView.FrameChangedNotification, _ => Place(), view));
        }
    }

    public void Dispose()
    {
        // With every observer removed, no more placement is triggered. The cleared list makes any
        // later Place call return early.
        foreach (var observer in _observers)
        {
            NSNotificationCenter.DefaultCenter.RemoveObserver(observer);
        }
        _observers.Clear();
        _watched.Clear();
    }

}
