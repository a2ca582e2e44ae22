/*
 * Avalonia view for the page-template settings edit view model, with its markup loaded at
 * construction.
 */
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;
using System.Reactive.Disposables;

namespace rallezo.Views.Settings.PageTemplate;

public partial class PageTemplateSettingsEditView : ReactiveUserControl<rallezo.ViewModels.Settings.PageTemplate.PageTemplateSettingsEditViewModel>
{
    public PageTemplateSettingsEditView()
    {
        // Builds the AXAML-declared controls; named controls are unset before this call.
        InitializeComponent();
    }
}
