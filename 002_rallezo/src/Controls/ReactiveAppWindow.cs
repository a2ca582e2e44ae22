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
/// FluentAvalonia AppWindow.
/// </summary>
public class ReactiveAppWindow<TModel> : AppWindow, IViewFor<TModel>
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

    //set default icon
    if (Icon is null)
    {
      // Used only when no icon was set, so the window falls back to the executable's own icon.
      string localPath = Environment.ProcessPath!;

      Icon = Avalonia.Controls.WindowIcon.ExtractIconFromExecutable(localPath);
    }

    // Empty activation block still subscribes the window to activation, which ReactiveUI views
    // need before WhenActivated handlers elsewhere run.
    this.WhenActivated(d => { });
  }

  protected override void OnClosing(WindowClosingEventArgs e)
  {
    _waiter.Dispose();
    base.OnClosing(e);
  }
}
