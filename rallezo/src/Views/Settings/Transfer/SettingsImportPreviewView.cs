/*
 * Avalonia view for SettingsImportPreviewViewModel, with its layout defined in markup and built
 * when the control is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.ViewModels.Settings.Transfer;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Transfer
{
    public partial class SettingsImportPreviewView : ReactiveUserControl<SettingsImportPreviewViewModel>
    {
        public SettingsImportPreviewView()
        {
            // Loads the paired markup; controls named there stay unavailable until this call runs.
            InitializeComponent();
        }
    }
}
