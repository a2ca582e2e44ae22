/*
 * Avalonia user control showing a FileSettingsViewModel, typed for ReactiveUI view binding.
 */
using Avalonia;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.File;

namespace rallezo.Views.Settings.File;

public partial class FileSettingsView : ReactiveUserControl<FileSettingsViewModel>
{
    public FileSettingsView()
    {
        // Builds the controls declared in markup, so run it before touching any named control.
        InitializeComponent();
    }
}
