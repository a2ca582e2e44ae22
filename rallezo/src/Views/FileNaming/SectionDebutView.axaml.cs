/*
 * Code-behind for a section view: it loads its markup and uses a SectionViewModel from the app's
 * service provider as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Views.FileNaming;

public partial class SectionDebutView : ReactiveUserControl<SectionViewModel>
{
    public SectionDebutView()
    {
        InitializeComponent();
        DataContext = App.sp.GetRequiredService<SectionViewModel>();
    }
}
