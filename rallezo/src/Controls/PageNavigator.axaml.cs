/*
 * Keeps an editable page-number box in sync with the view model's files context and turns typed
 * input into page jumps. Each DataContext change replaces the subscription to SelectedFile and
 * PageNumber, which refreshes the box unless it has focus. Attaching to the visual tree adds a
 * tunnel key handler on the top level for the focus shortcut, and detaching removes it. Enter
 * parses the text and calls GoToPageNumber, then both Enter and Escape reset the text and move
 * focus away.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ReactiveUI;

using rallezo.Services.FileNaming.Models;
using rallezo.Context;
using rallezo.ViewModels;

namespace rallezo.Controls;

public partial class PageNavigator : UserControl
{

    public PageNavigator()
    {
        InitializeComponent();

        // Select all text on focus so the user can start typing to replace it
        PageNumberBox.GotFocus += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(PageNumberBox.SelectAll);

        // Restore label on LostFocus so Escape and clicking elsewhere both reset the display
        PageNumberBox.LostFocus += (_, _) => ShowPageNumber();

        PageNumberBox.KeyDown += OnPageNumberKeyDown;
    }

    // Captured subscription to PageNumber/SelectedFile so it can be disposed when DataContext changes
    private IDisposable? _pageNumberSubscription;

    private ContainsFilesTabViewModelBase? ViewModel =>
        DataContext as ContainsFilesTabViewModelBase;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Dispose any previous subscription before making a new one
        _pageNumberSubscription?.Dispose();

        // With no matching view model the subscription is null and the box is never refreshed;
        // otherwise WhenAnyValue emits the current values at once, so the box fills as soon as the
        // context is set.
        _pageNumberSubscription = ViewModel?.FilesContext
            .WhenAnyValue(f => f.SelectedFile, f => f.PageNumber)
            .Subscribe(_ =>
            {
                // Don't overwrite what the user is actively typing
                if (!PageNumberBox.IsFocused)
                    ShowPageNumber();
            });
    }

    #region Ctrl+G / Cmd+G global shortcut

    // Holds a reference to the top-level visual so we can attach a handler there
    private TopLevel? _topLevel;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Attach to the window-level visual root during the tunnel phase (before child handlers),
        // so Ctrl+G / Cmd+G is captured even if a child element normally swallows it
        _topLevel = TopLevel.GetTopLevel(this);
        _topLevel?.AddHandler(
            InputElement.KeyDownEvent,
            OnTopLevelKeyDown,
            RoutingStrategies.Tunnel);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Removing the handler here lets a later attach register on whatever top level the control
        // then belongs to.
        _topLevel?.RemoveHandler(InputElement.KeyDownEvent, OnTopLevelKeyDown);
        _topLevel = null;
        base.OnDetachedFromVisualTree(e);
    }

    private void OnTopLevelKeyDown(object? sender, KeyEventArgs e)
    {
        var focusModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // Modifiers must match exactly, so Ctrl+Shift+G does nothing; hidden or disabled
        // navigators never take the shortcut.
        if (e.Key == Key.G && e.KeyModifiers == focusModifier && IsEffectivelyVisible && PageNumberBox.IsEnabled)
        {
            PageNumberBox.Focus(NavigationMethod.Tab);
            e.Handled = true;
        }
    }

    #endregion

    // Handles Enter (commit and defocus) and Escape (discard and defocus)
    private void OnPageNumberKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Text that is not an integer, such as "abc" or an empty box, is ignored, and
                // LeaveBox then restores the current page; a parsed number is passed on with no
                // range check here.
                if (int.TryParse(PageNumberBox.Text?.Trim(), out var page))
                    ViewModel?.GoToPageNumber(page);
                LeaveBox();
                e.Handled = true;
                break;

            case Key.Escape:
                LeaveBox();
                e.Handled = true;
                break;
        }
    }

    // Returns focus to the top-level and resets the display to the actual page number
    private void LeaveBox()
    {
        // The text is reset before moving focus, so it is restored even when there is no top level
        // to take focus.
        ShowPageNumber();
        TopLevel.GetTopLevel(this)?.Focus(NavigationMethod.Unspecified);
    }

    private void ShowPageNumber()
    {
        var files = ViewModel?.FilesContext;
        // With PageNumber 3 the box shows "3"; with no selected file it is blank.
        PageNumberBox.Text = files?.SelectedFile == null ? string.Empty : files.PageNumber.ToString();
    }
}
