using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using FluentAvalonia.UI.Windowing;
using ReactiveUI;
using System;
using System.Reactive.Disposables;

namespace rallezo.Controls;

/// <summary>
/// Window base that also implements IViewFor, so ReactiveUI activation and WhenActivated work on a
/// FluentAvalonia FAAppWindow.
/// </summary>
public class ReactiveAppWindow<TModel> : FAAppWindow, IViewFor<TModel>
  where TModel : class
{

  private TModel? _viewModel;
  public TModel? ViewModel
  {
    get => _viewModel;
    set => SetAndRaise(ViewModelProperty, ref _viewModel, value);
  }

  /// <summary>
  /// Non-generic IViewFor setter casts, so assigning a model of another type throws
  /// InvalidCastException.
  /// </summary>
  object? IViewFor.ViewModel { get => ViewModel; set => ViewModel = (TModel?)value; }

  public static readonly DirectProperty<ReactiveAppWindow<TModel>, TModel?> ViewModelProperty =
      AvaloniaProperty.RegisterDirect<ReactiveAppWindow<TModel>, TModel?>(nameof(ViewModel), x => (TModel?)x.ViewModel, (x, v) => x.ViewModel = v);

  private readonly CompositeDisposable _waiter = new();

  protected override void OnInitialized()
  {
    base.OnInitialized();

    // A window given no icon keeps none: Avalonia 12 cannot read the icon out of the executable,
    // so the system shows its own icon for the application.

    // Empty activation block still subscribes the window to activation, which ReactiveUI views
    // need before WhenActivated handlers elsewhere run.
    this.WhenActivated((Action<IDisposable> d) => { });
  }

  protected override void OnClosing(WindowClosingEventArgs e)
  {
    _waiter.Dispose();
    base.OnClosing(e);
  }
}
