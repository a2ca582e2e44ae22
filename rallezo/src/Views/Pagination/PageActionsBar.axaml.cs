/*
 * Fades a row of page action buttons in and out over its parent card, and sends their clicks to
 * commands on the enclosing pagination view model. Pointer events on the parent and a focus
 * subscription on the page model both feed UpdateShown. Host handlers and subscriptions exist only
 * while the control is attached, and every visual change goes through style classes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using rallezo.ViewModels.Pagination;
using ReactiveUI;

namespace rallezo.Views.Pagination;

public partial class PageActionsBar : UserControl
{
    /// <summary>
    /// Host width under which the bar switches to its compact buttons: about the width the five
    /// full-size buttons need.
    /// </summary>
    private const double CompactBelow = 160;

    private Control? _host;
    private bool _hovered;
    private bool _attached;
    private bool _suppressed;
    private IDisposable? _focusWatch;
    private IDisposable? _builtWatch;

    public PageActionsBar()
    {
        InitializeComponent(true);
    }

    // =======================================================================
    //  Startup configuration
    // =======================================================================

    /// <summary>
    /// When false, the foldout ("remove foldout") button is hidden.
    /// </summary>
    public bool ShowFoldout
    {
        get => GetValue(ShowFoldoutProperty);
        set => SetValue(ShowFoldoutProperty, value);
    }

    // =======================================================================
    //  Reactions
    // =======================================================================

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ShowFoldoutProperty)
        {
            // The noFoldout class drives a style that hides the button with the foldout class, so
            // turning ShowFoldout off removes that button from the row.
            Classes.Set("noFoldout", ShowFoldout == false);
        }
    }

    /// <summary>
    /// While true, the bar stays hidden even when the pointer rests over the card.
    /// </summary>
    public bool IsSuppressed
    {
        get => _suppressed;
        set
        {
            // Visibility is recomputed at once, so suppressing the bar hides it even while the
            // pointer is still over the card.
            _suppressed = value;
            UpdateShown();
        }
    }

    // =======================================================================
    //  Visibility
    // =======================================================================

    private ViewModels.Pagination.PageThumbnailViewModel? Page
        => DataContext as ViewModels.Pagination.PageThumbnailViewModel;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Hover is tracked on the direct parent because the hidden bar is not hit-test visible and
        // could never receive the pointer itself.
        _host = Parent as Control;
        if (_host is not null)
        {
            _host.PointerEntered += OnHostPointerEntered;
            _host.PointerExited += OnHostPointerExited;
            _host.SizeChanged += OnHostSizeChanged;
            // Before layout the host width can still be zero, so zero is excluded and the bar does
            // not start out compact.
            Classes.Set("compact", _host.Bounds.Width > 0 && _host.Bounds.Width < CompactBelow);
        }

        _attached = true;
        WatchPage();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        if (_host is not null)
        {
            _host.PointerEntered -= OnHostPointerEntered;
            _host.PointerExited -= OnHostPointerExited;
            _host.SizeChanged -= OnHostSizeChanged;
            _host = null;
        }

        // Disposing the subscriptions here stops a detached bar from reacting to page changes, and
        // WatchPage creates them again on the next attach.
        _focusWatch?.Dispose();
        _focusWatch = null;
        _builtWatch?.Dispose();
        _builtWatch = null;
        _attached = false;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        WatchPage();
    }

    private void WatchPage()
    {
        // A data context set before attaching is picked up later by OnAttachedToVisualTree, so
        // nothing is subscribed while detached; old subscriptions are disposed first so a replaced
        // page stops updating this bar.
        if (!_attached) return;

        _focusWatch?.Dispose();
        _focusWatch = Page?.PageModel.WhenAnyValue(m => m.HasKeyboardFocus)
            .Subscribe(_ => UpdateShown());

        _builtWatch?.Dispose();
        // The whole bar stays disabled until the page reports that it is built.
        _builtWatch = Page?.WhenAnyValueUnsafe(p => p.IsBuilt)
            .Subscribe(built => IsEnabled = built);
    }

    private void OnHostPointerEntered(object? sender, PointerEventArgs e)
    {
        _hovered = true;
        UpdateShown();
    }

    private void OnHostPointerExited(object? sender, PointerEventArgs e)
    {
        _hovered = false;
        UpdateShown();
    }

    private void OnHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Classes.Set("compact", e.NewSize.Width < CompactBelow);
    }

    private void UpdateShown()
    {
        // The shown class sets opacity and hit testing, and it needs an unsuppressed bar plus
        // either hover or keyboard focus on the page.
        Classes.Set("shown",
            _suppressed == false
            && (_hovered || Page?.PageModel.HasKeyboardFocus == true));
    }

    // =======================================================================
    //  Actions
    // =======================================================================

    private void OnAction(object? sender, RoutedEventArgs e)
    {
        // Every button routes here, and its Tag names the action.
        var tag = (sender as Control)?.Tag as string;
        if (tag is null ||
            Page is not { } page ||
            this.FindAncestorOfType<PaginationView>()?
                .DataContext is not PaginationViewModel pagination)
            return;

        // For example, Delete on a page with PageIndex 3 pairs DeletePageCommand with a boxed 3,
        // while an unknown tag yields null and nothing runs.
        var invocation = tag switch
        {
            "MoveEarlier" => (pagination.MovePageEarlierCommand, (object)page.PageIndex),
            "MoveLater" => (pagination.MovePageLaterCommand, (object)page.PageIndex),
            "Duplicate" => (pagination.DuplicatePageCommand, (object)page.PageIndex),
            "Delete" => (pagination.DeletePageCommand, (object)page.PageIndex),
            "RemoveFoldout" => (pagination.RemovePageFoldoutCommand, (object)page.PageIndex),
            _ => ((System.Windows.Input.ICommand, object)?)null
        };

        if (invocation is { Item1: { } command, Item2: { } parameter }
            && command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }
}
