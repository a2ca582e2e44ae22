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
/// FluentAvalonia FAAppWindow; ViewModel and DataContext are kept in step, so either can be set and
/// the other follows.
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
      AvaloniaProperty.RegisterDirect<ReactiveAppWindow<TModel>, TModel?>(nameof(ViewModel), x => x.ViewModel, (x, v) => x.ViewModel = v);

  private readonly CompositeDisposable _waiter = new();

  public ReactiveAppWindow()
  {
        // Subscribing fires at once with the current DataContext, so ViewModel starts in step with
        // it.
        this.GetObservable(DataContextProperty)
            .Subscribe(OnDataContextChanged);

        this.GetObservable(ViewModelProperty).Subscribe(OnViewModelChanged);
  }

    /// <summary>
    /// Any DataContext that is not a TModel, null included, clears ViewModel.
    /// </summary>
    private void OnDataContextChanged(object? value)
    {
        if (value is TModel viewModel)
        {
            ViewModel = viewModel;
        }
        else
        {
            ViewModel = null;
        }
    }
   
    /// <summary>
    /// Setting DataContext here raises OnDataContextChanged, which sets ViewModel to the same
    /// instance; the equality check ends that loop.
    /// </summary>
    private void OnViewModelChanged(object? value)
    {
        // Handle the case where the View's ViewModel is being unset by the user.
        // Unset the DataContext in that case, this allows it to be bound to a new parent view later.
        if (value == null)
        {
           ClearValue(DataContextProperty);
           return;
        }

        // If the DataContext is not the ViewModel, then update it to be the ViewModel.
        // This means that if someone sets the view model via XAML or binding, it will
        // update the DataContext as well.
        if (DataContext != value)
        {
            DataContext = value;
        }
    }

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
