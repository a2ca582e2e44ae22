using rallezo.ViewModels.FileNaming;
using ReactiveUI.Avalonia;

namespace rallezo.Views.FileNaming;

public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
{
}
