/*
 * Code-behind that ties the file naming markup to a ReactiveUI control typed to
 * FileNamingViewModel.
 */
namespace rallezo.Views.FileNaming
{
    public partial class FileNamingView : global::ReactiveUI.Avalonia.ReactiveUserControl<global::rallezo.ViewModels.FileNaming.FileNamingViewModel>
    {
        public FileNamingView()
        {
            // Loads the markup and its shared resources, such as the converters, brush, font and
            // button template.
            InitializeComponent();
        }
    }
}
