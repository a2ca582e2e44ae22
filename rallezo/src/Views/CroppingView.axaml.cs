/*
 * Code-behind for the cropping screen. It turns the zoom control's fit requests into a view
 * matrix, mirrors the view model's crop rectangle onto the rulers while the view is active, and
 * handles keys in two tunnelling handlers. The control-wide handler maps the platform command key,
 * with or without Shift, to view-model commands and zoom changes. The page handler moves or
 * resizes the crop box with arrow keys. The page focus ring is shown only for keyboard focus and
 * after arrow edits.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using rallezo.Controls;
using rallezo.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class CroppingView : ReactiveUserControl<CroppingViewModel>
{
    public CroppingView()
    {
        InitializeComponent();

        Zoom.FitRequested += Fit;

        this.WhenActivated((Action<IDisposable> deactivation) =>
        {
            var disposable = new CompositeDisposable();
            deactivation(disposable);
            // Any change to one of the four properties emits a new rect. ObserveOn moves the ruler
            // update onto the UI thread, and DisposeWith ends the subscription when the view
            // deactivates.
            var _ = this.WhenAnyValue(
                view => view.ViewModel!.X,
                view => view.ViewModel!.Y,
                view => view.ViewModel!.Width,
                view => view.ViewModel!.Height,
                (x, y, width, height) => new Avalonia.Rect(x, y, width, height))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(extent => Rulers.Mark = extent)
                .DisposeWith(disposable);
        });

        // Tunnelling runs this control's handler before the border's. A shortcut it marks handled
        // therefore never reaches OnPageKeyDown.
        AddHandler(KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Tunnel);
        ZoomBorder.AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);

        // Pointer clicks give focus without the ring; only Tab or directional navigation shows it.
        ZoomBorder.GotFocus += (_, e) => PageFocusRing.IsVisible = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
        ZoomBorder.LostFocus += (_, _) => PageFocusRing.IsVisible = false;
    }

    private void Fit(ZoomFit fit)
    {
        // Without a view model there is no image size to fit against, so the request is ignored.
        if (ViewModel is { } viewModel)
        {
            ZoomBorder.SetMatrix(
                ZoomControl.FitMatrix(
                    fit,
                    viewSize: ScrollViewer.Bounds.Size,
                    pageSize: new Size(
                        width: viewModel.ImageWidth,
                        height: viewModel.ImageHeight)),
                false);
        }
    }

    private void OnShortcutKeyDown(object sender, KeyEventArgs e)
    {
        // The command key is Meta on macOS and Control elsewhere.
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        // Masking out Shift requires exactly the command key, plus optional Shift. For example,
        // Ctrl+Alt+K fails the test and nothing happens.
        if (ViewModel is { } viewModel && (e.KeyModifiers & ~KeyModifiers.Shift) == modifier)
        {
            var withShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // Shift picks the alternate action: K crops and Shift+K uncrops, R rotates clockwise
            // and Shift+R anticlockwise. D does nothing without Shift.
            ICommand? command = e.Key switch
            {
                Key.D when withShift => viewModel.DeskewCommand,
                Key.K when withShift => viewModel.UnCropCommand,
                Key.K => viewModel.CropCommand,
                Key.R when withShift => viewModel.RotateAntiClockwiseCommand,
                Key.R => viewModel.RotateClockwiseCommand,
                _ => null
            };

            if (command is { } c)
            {
                if (c.CanExecute(null))
                {
                    c.Execute(null);
                }

                // The key is consumed even when the command cannot execute, so a disabled shortcut
                // does not fall through to other handlers.
                e.Handled = true;

                return;
            }

            // The fit and zoom shortcuts below accept no Shift.
            if (withShift)
            {
                return;
            }

            if (e.Key is Key.D0 or Key.NumPad0)
            {
                Fit(ZoomFit.Page);
                e.Handled = true;

                return;
            }

            // A null from this switch leaves the key unhandled, so it continues routing.
            if (e.Key switch
                {
                    Key.Add or Key.OemPlus => ZoomControl.NextStep(viewModel.ZoomPercentage),
                    Key.Subtract or Key.OemMinus => ZoomControl.PreviousStep(viewModel.ZoomPercentage),
                    Key.D1 or Key.NumPad1 => (double?)1,
                    _ => null
                } is { } percentage)
            {
                viewModel.ZoomPercentage = percentage;
                e.Handled = true;
            }
        }
    }

    private void OnPageKeyDown(object sender, KeyEventArgs e)
    {
        // Any command or Control modifier makes arrows pass through; only Shift and Alt are
        // allowed.
        if (ViewModel is { } viewModel && (e.KeyModifiers & ~(KeyModifiers.Shift | KeyModifiers.Alt)) == KeyModifiers.None)
        {
            // Shift+Left gives a step of 10, so dx is -10.
            var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                ? 10d
                : 1d;

            (double dx, double dy) = e.Key switch
            {
                Key.Left => (-step, 0d),
                Key.Right => (step, 0d),
                Key.Up => (0d, -step),
                Key.Down => (0d, step),
                _ => (0d, 0d)
            };

            // Keys other than arrows give (0, 0) and are left unhandled.
            if (dx is not 0 || dy is not 0)
            {
                // Alt changes only Width and Height, and the origin stays put. Without Alt, only X
                // and Y change.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                {
                    (viewModel.Width, viewModel.Height) = CropBoxKeys.Resize(
                        viewModel.X,
                        viewModel.Y,
                        viewModel.Width,
                        viewModel.Height,
                        dx,
                        dy,
                        viewModel.ImageWidth,
                        viewModel.ImageHeight);
                }
                else
                {
                    (viewModel.X, viewModel.Y) = CropBoxKeys.Move(
                        viewModel.X,
                        viewModel.Y,
                        viewModel.Width,
                        viewModel.Height,
                        dx,
                        dy,
                        viewModel.ImageWidth,
                        viewModel.ImageHeight);
                }

                // After an arrow edit the ring is shown even if focus came from a pointer click.
                PageFocusRing.IsVisible = true;
                e.Handled = true;
            }
        }
    }
}
