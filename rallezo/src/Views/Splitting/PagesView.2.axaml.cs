/*
 * Code-behind for a reactive Avalonia control typed to SplittingViewModel.
 */
using rallezo.Controls;
using rallezo.ViewModels.Splitting;
using ReactiveUI.Avalonia;
namespace rallezo.Views.Splitting
{
    public partial class PagesView : ReactiveUserControl<SplittingViewModel>
    {
        public PagesView()
        {
            // Builds the control tree from the paired XAML markup.
            InitializeComponent();
        }
    }
}
