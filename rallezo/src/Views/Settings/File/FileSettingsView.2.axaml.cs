/*
 * Code-behind for a ReactiveUI user control typed to FileSettingsViewModel; its constructor only
 * loads the control's markup.
 */
using rallezo.ViewModels.Settings.File;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.File;

public partial class FileSettingsView : ReactiveUserControl<FileSettingsViewModel>
{
    public FileSettingsView()
    {
        InitializeComponent();
    }
}
