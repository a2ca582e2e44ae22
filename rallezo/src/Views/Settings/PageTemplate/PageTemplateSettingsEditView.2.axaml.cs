/*
 * Code-behind for a ReactiveUI user control typed to its edit view model; it only loads the
 * markup.
 */
using Avalonia.Interactivity;

namespace rallezo.Views.Settings.PageTemplate {
    public partial class PageTemplateSettingsEditView : global::ReactiveUI.Avalonia.ReactiveUserControl<rallezo.ViewModels.Settings.PageTemplate.PageTemplateSettingsEditViewModel>
    {
        public PageTemplateSettingsEditView()
        {
            // Loads the markup, building the drop handler, converters and item templates; without
            // it the control stays empty.
            InitializeComponent();
        }
    }
}
