/*
 * User control typed to the splitting view model; it loads its markup and registers for ReactiveUI
 * activation.
 */
using ReactiveUI.Avalonia;
using ReactiveUI;

namespace rallezo.Views.Splitting;

public partial class SplittingView : ReactiveUserControl<ViewModels.Splitting.SplittingViewModel>
{
    public SplittingView()
    {
        InitializeComponent();
        // The empty block subscribes to nothing, so deactivation has nothing to dispose.
        this.WhenActivated(disposables => { });
    }
}
