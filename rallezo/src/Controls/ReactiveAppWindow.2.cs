using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FluentAvalonia.UI.Windowing;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using FluentAvalonia.UI.Controls;

namespace rallezo.Controls;

/// <summary>
/// Window base that keeps ViewModel and DataContext in step, so either can be set and the other
/// follows.
/// </summary>
public class ReactiveAppWindow<TViewModel> : AppWindow, IViewFor<TViewModel> where TViewModel : class
{
    /// <summary>
    /// The view model dependency property.
    /// </summary>
    public static readonly StyledProperty<TViewModel> ViewModelProperty =
        AvaloniaProperty.Register<ReactiveAppWindow<TViewModel>, TViewModel>(
            nameof(ViewModel),
            default(TViewModel));

    public ReactiveAppWindow()
    {
        // An empty activation block still hooks up activation, so anything that relies on this
        // view being activated works for the window.
        this.WhenActivated(disposables => { });


        // Subscribing fires at once with the current DataContext, so ViewModel starts in step with
        // it.
        this.GetObservable(DataContextProperty)
            .Subscribe(OnDataContextChanged);

        this.GetObservable(ViewModelProperty).Subscribe(OnViewModelChanged);
    }

    /// <summary>
    /// Gets or sets the ViewModel.
    /// </summary>
    public TViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (TViewModel?)value;
    }

    /// <summary>
    /// Any DataContext that is not a TViewModel, null included, clears ViewModel.
    /// </summary>
    private void OnDataContextChanged(object? value)
    {
        // Handle the case where the parent view is unsetting the DataContext.
        // In a XAML scenario, this means the DataContext is changed to null, where in a programmatic scenario
        // this would be set to UnsetValue.
        // In this case, unset the ViewModel (which will in turn clear the DataContext), which allows us to
        // re-bind the DataContext on a different parent view.
        if (value is TViewModel viewModel)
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
}
