/*
 * Code-behind for the page-template settings view, typed to its view model; the constructor loads
 * the markup.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.PageTemplate;

namespace rallezo.Views.Settings.PageTemplate;

public partial class PageTemplateSettingsView : ReactiveUserControl<PageTemplateSettingsViewModel>
{
    public PageTemplateSettingsView()
    {
        InitializeComponent();
    }
}
