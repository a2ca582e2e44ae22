/*
 * Avalonia reactive user control, typed to PageTemplateSettingsViewModel, whose whole visual
 * layout comes from its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.Views;
using ReactiveUI.Avalonia;
using ReactiveUI;

namespace rallezo.Views.Settings.PageTemplate;

public partial class PageTemplateSettingsView : ReactiveUserControl<PageTemplateSettingsViewModel>
{
    public PageTemplateSettingsView()
    {
        // Builds the control tree declared in the XAML, so named controls exist only after this
        // call.
        this.InitializeComponent();
    }
}
