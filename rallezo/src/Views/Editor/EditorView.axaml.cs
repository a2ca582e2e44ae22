/*
 * Connects the editor's view model to the rulers, the focus ring and the overlays, and turns key
 * presses on the page into view-model actions. While the view is active, it registers the
 * clipboard copy handler and three reactive subscriptions, and all of them are disposed together
 * when it deactivates. A tunnelling key handler skips text boxes and applies the first matching
 * shortcut, in this order: freeform drawing and placing, point editing, background points, region
 * points, the selected object, then plain nudging. Platform-modifier shortcuts resize text,
 * duplicate and zoom.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Projektanker.Icons.Avalonia;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using PanAndZoom;
using ReactiveUI;
using ReactiveUI.Avalonia;
using SelectionMode = rallezo.Domain.Entities.SelectionMode;

namespace rallezo.Views.Editor;

public partial class EditorView : ReactiveUserControl<EditorViewModel>
{
    public EditorView()
    {
        InitializeComponent();

        this.WhenActivated((Action<IDisposable> deactivation) =>
        {
            var d = new CompositeDisposable();
            deactivation(d);
            // Tying the handler to the activation disposable means copy requests reach the
            // clipboard only while this view is active.
            Interactions.Interactions.CopyCanvasObjectModel.RegisterHandler(CopyCanvasObjectModelAsync).DisposeWith(d);

            // The rulers mark the extent of a selected rectangle-selecting object, except a
            // MarkedRangeCanvasObject, and follow its position, size and visibility live. Any
            // other selection, or a hidden object, yields null and clears the mark. Switch drops
            // the previous object's stream, so an old selection's later moves never update the
            // mark. For example, a visible object at (10, 20) sized 100×50 gives Rect(10, 20, 100,
            // 50).
            Observable.Switch(this.WhenAnyValue(v => v.ViewModel!.CanvasContext.SelectedCanvasObject)
                .Select(selected => selected is RectangleSelectingCanvasObject rectangle and not MarkedRangeCanvasObject
                    ? rectangle.WhenAnyValue(o => o.X, o => o.Y, o => o.Width, o => o.Height, o => o.IsVisible,
                        (x, y, width, height, visible) => visible
                            ? (Rect?)new Rect(x, y, width, height)
                            : null)
                    : Observable.Return((Rect?)null)))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(extent => Rulers.Mark = extent)
                .DisposeWith(d);

            // Focusing the zoom border with pointer navigation lets Escape reach the key handler
            // without showing the focus ring. Leaving drawing mode calls Clear on the freeform
            // overlay.
            this.WhenAnyValue(v => v.ViewModel!.IsDrawingFreeform)
                .Subscribe(drawing =>
                {
                    if (drawing) ZoomBorder.Focus(NavigationMethod.Pointer);
                    else FreeformDrawing.Clear();
                })
                .DisposeWith(d);

            // Placing mode follows the same pattern as freeform drawing: it focuses on entry and
            // calls Clear on the placing overlay on exit.
            this.WhenAnyValue(v => v.ViewModel!.IsPlacing)
                .Subscribe(placing =>
                {
                    if (placing) ZoomBorder.Focus(NavigationMethod.Pointer);
                    else Placing.Clear();
                })
                .DisposeWith(d);
        });

        // Tunnel routing runs this handler before the focused child sees the key, so shortcuts
        // apply whichever canvas element has focus.
        AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
        // The ring appears only for keyboard focus (Tab or directional), not for focus gained by
        // clicking.
        ZoomBorder.GotFocus += (_, e) => PageFocusRing.IsVisible =
            e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
        ZoomBorder.LostFocus += (_, _) => PageFocusRing.IsVisible = false;
    }

    /// <summary>
    /// Fits the canvas size into the scroll viewer's current bounds and does nothing while there is
    /// no view model.
    /// </summary>
    public void Fit(ZoomFit fit)
    {
        if (ViewModel is { } vm)
            ZoomBorder.SetMatrix(ZoomControl.FitMatrix(fit, ScrollViewer.Bounds.Size,
                new Size(vm.CanvasWidth, vm.CanvasHeight)));
    }

    /// <summary>
    /// Tab navigation makes the GotFocus handler show the focus ring.
    /// </summary>
    public void FocusPage() => ZoomBorder.Focus(NavigationMethod.Tab);

    /// <summary>
    /// Handled is always set before any await, because the routed event finishes on the first await
    /// and a later assignment would not stop it.
    /// </summary>
    private async void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed in a text box, or in anything nested inside one, pass through, so text
        // editing never nudges or deletes objects.
        if (ViewModel is not { } vm
            || (e.Source is TextBox || e.Source is Visual v && v.FindAncestorOfType<TextBox>() != null))
            return;

        // Command on macOS, Control elsewhere.
        KeyModifiers systemControl = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Removing Shift lets each branch treat shifted and unshifted keys together and test shift
        // itself.
        switch (e.KeyModifiers &~ KeyModifiers.Shift)
        {
            case KeyModifiers.None:
                // Arrows move 1 unit, or 10 with Shift.
                int nudge = shift ? 10 : 1;
                // Guards are tried top to bottom and the first match wins, so case order is the
                // priority. Escape first cancels drawing, then placing, point editing, the
                // background point, region editing and the region, and only then deselects.
                switch (e.Key)
                {
                    case Key.Escape when !shift && vm.IsDrawingFreeform:
                        vm.CancelFreeformDrawing();
                        e.Handled = true;
                        break;
                    case Key.Escape when !shift && vm.IsPlacing:
                        vm.CancelPlacing();
                        e.Handled = true;
                        break;

                    case Key.Enter when !shift && vm.IsPlacing:
                        e.Handled = true;
                        await vm.PlaceAtDefaultAsync();
                        break;

                    // Escape only leaves point-editing mode; the object stays selected.
                    case Key.Escape
                        when !shift && vm.CanvasContext.SelectedCanvasObject is IPointEditingCanvasObject { IsEditingPoints: true } pointEditingSelected:
                        pointEditingSelected.IsEditingPoints = false;
                        e.Handled = true;
                        break;

                    case Key.Back or Key.Delete
                        when !shift && vm.CanvasContext.SelectedCanvasObject is IPointEditingCanvasObject { IsEditingPoints: true } shapeSelected:
                        shapeSelected.RemoveSelectedPoint();
                        e.Handled = true;
                        break;

                    // This case has no shift guard, so Shift+arrow moves the point by 10. For
                    // example, Shift+Left gives (-10, 0).
                    case Key.Right or Key.Down or Key.Left or Key.Up
                        when vm.CanvasContext.SelectedCanvasObject is
                             IPointEditingCanvasObject { IsEditingPoints: true, HasSelectedPoint: true } pointEditingShapeSelected:
                        var (nx, ny) = e.Key switch
                        {
                            Key.Left => (-nudge, 0),
                            Key.Right => (nudge, 0),
                            Key.Up => (0, -nudge),
                            _ => (0, nudge),
                        };
                        pointEditingShapeSelected.NudgeSelectedPoint(nx, ny);
                        e.Handled = true;
                        break;

                    // Applies only when the cut object has a selected background point; otherwise
                    // Delete falls through to later cases.
                    case Key.Back or Key.Delete
                        when !shift && vm.CanvasContext.SelectedCanvasObject is CutCanvasObject { SelectedBackgroundPoint: not null } cutSelected:
                        cutSelected.RemoveSelectedBackgroundPoint();
                        e.Handled = true;
                        break;

                    case Key.Escape
                        when !shift && vm.CanvasContext.SelectedCanvasObject is CutCanvasObject { SelectedBackgroundPoint: not null } cutPreviousSelected:
                        cutPreviousSelected.SelectedBackgroundPoint = null;
                        e.Handled = true;
                        break;

                    case Key.Right or Key.Down or Key.Left or Key.Up
                        when vm.CanvasContext.SelectedCanvasObject is CutCanvasObject { SelectedBackgroundPoint: not null } cutShapeSelected:
                        var (bx, by) = e.Key switch
                        {
                            Key.Left => (-nudge, 0),
                            Key.Right => (nudge, 0),
                            Key.Up => (0, -nudge),
                            _ => (0, nudge),
                        };
                        cutShapeSelected.NudgeSelectedBackgroundPoint(bx, by);
                        e.Handled = true;
                        break;

                    // These cases come before whole-object deletion, so Delete while editing
                    // region points removes a point and never the selected object.
                    case Key.Back or Key.Delete when !shift && vm.IsEditingRegionPoints:
                        vm.RemoveSelectedRegionPoint();
                        e.Handled = true;
                        break;

                    case Key.Escape when !shift && vm.IsEditingRegionPoints:
                        vm.IsEditingRegionPoints = false;
                        e.Handled = true;
                        break;

                    // Outside Selection mode, Delete leaves the object alone.
                    case Key.Back or Key.Delete
                        when !shift && vm.SelectionMode == SelectionMode.ObjectSelect && vm.CanvasContext.SelectedCanvasObject != null:
                        vm.DeleteSelectedCanvasObject();
                        e.Handled = true;
                        break;

                    case Key.Escape when !shift && vm.IsRegionSelectionAdornerVisible:
                        vm.ClearRegion();
                        e.Handled = true;
                        break;

                    case Key.Escape when !shift && vm.CanvasContext.SelectedCanvasObject != null:
                        vm.SelectCanvasObject(null);
                        e.Handled = true;
                        break;

                    // Arrows move a region point only while editing with a point selected;
                    // otherwise they fall through to nudging the object.
                    case Key.Right or Key.Down or Key.Left or Key.Up
                        when vm.IsEditingRegionPoints && vm.SelectedRegionPoint is { } regionPoints:
                        var (rx, ry) = e.Key switch
                        {
                            Key.Left => (-nudge, 0),
                            Key.Right => (nudge, 0),
                            Key.Up => (0, -nudge),
                            _ => (0, nudge),
                        };
                        vm.NudgeSelectedRegionPoint(rx, ry);
                        e.Handled = true;
                        break;
                    case Key.Right or Key.Down or Key.Left or Key.Up:
                        var (dx, dy) = e.Key switch
                        {
                            Key.Left => (-nudge, 0),
                            Key.Right => (nudge, 0),
                            Key.Up => (0, -nudge),
                            _ => (0, nudge),
                        };
                        // The key is handled only when the view model reports a nudge; otherwise
                        // it stays unhandled for other controls. The ring is refreshed to match
                        // keyboard focus on the page.
                        if (vm.NudgeSelectedObject(dx, dy))
                        {
                            PageFocusRing.IsVisible = ZoomBorder.IsFocused;
                            e.Handled = true;
                        }

                        break;

                    // Shift reverses the cycling direction. When the page is unfocused or no
                    // object is selected, Tab stays unhandled, so normal focus navigation leaves
                    // the page.
                    case Key.Tab:
                        if (ZoomBorder.IsFocused && vm.SelectNextObject(shift))
                        {
                            PageFocusRing.IsVisible = true;
                            e.Handled = true;
                        }

                        break;
                }

                break;

            // A when-guard is needed here because the platform modifier is only known at run time
            // and case labels must be constants.
            case var _ when (e.KeyModifiers &~ KeyModifiers.Shift) == systemControl:
                // For a selected text object: Shift+period grows and Shift+comma shrinks the font,
                // and brackets without Shift step it by ±1. Any other key falls through to the
                // general shortcuts.
                if (vm.CanvasContext.SelectedCanvasObject is TextCanvasObject text)
                {
                    var action = e.Key switch
                    {
                        Key.OemPeriod when shift => text.GrowFont,
                        Key.OemComma when shift => text.ShrinkFont,
                        Key.OemCloseBrackets when !shift => () => text.StepFont(1),
                        Key.OemOpenBrackets when !shift => () => text.StepFont(-1),
                        _ => null as Action,
                    };

                    if (action != null)
                    {
                        action();
                        e.Handled = true;
                        // Leaves the outer switch so no general shortcut also fires.
                        break;
                    }
                }

                // The general shortcuts ignore their shifted forms.
                if (!shift) switch (e.Key)
                {
                    case Key.D:
                        e.Handled = true;
                        await vm.DuplicateSelectedObjectAsync();
                        break;

                    // Main-keyboard and numeric-keypad keys behave the same.
                    case Key.OemPlus or Key.Add:
                        vm.ZoomPercentage = ZoomControl.NextStep(vm.ZoomPercentage);
                        e.Handled = true;
                        break;

                    case Key.OemMinus or Key.Subtract:
                        vm.ZoomPercentage = ZoomControl.PreviousStep(vm.ZoomPercentage);
                        e.Handled = true;
                        break;

                    case Key.D0 or Key.NumPad0:
                        Fit(ZoomFit.Page);
                        e.Handled = true;
                        break;

                    case Key.D1 or Key.NumPad1:
                        // ZoomPercentage is bound to the zoom border's ZoomY, so 1 shows the
                        // canvas unscaled.
                        vm.ZoomPercentage = 1;
                        e.Handled = true;
                        break;
                }

                break;
        }
    }

    /// <summary>
    /// Output is set first so the interaction always completes, even when any missing piece (view
    /// model, main window or clipboard) ends the copy silently. The top level comes only from a
    /// classic desktop main window; other lifetimes copy nothing.
    /// </summary>
    private async Task CopyCanvasObjectModelAsync(IInteractionContext<string, Unit> interaction)
    {
        interaction.SetOutput(Unit.Default);
        if (ViewModel == null) return;

        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        if (topLevel == null) return;

        IClipboard? clipboard = topLevel.Clipboard;
        if (clipboard == null) return;

        // The input string goes onto the clipboard under an application-specific string format,
        // not as plain text.
        var format = DataFormat.CreateStringApplicationFormat("x-rallezo-canvasobjects.json");
        var data = new DataTransfer();
        var item = DataTransferItem.Create(format, interaction.Input);
        data.Add(item);
        await clipboard.SetDataAsync(data);
    }
}
