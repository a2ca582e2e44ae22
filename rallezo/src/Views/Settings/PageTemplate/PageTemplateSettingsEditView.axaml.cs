/*
 * Passes each fit request from the zoom control on to the editor preview.
 */
using Avalonia.Controls;
using rallezo.Controls;
using rallezo.ViewModels.Settings.PageTemplate;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.PageTemplate;

public partial class PageTemplateSettingsEditView : ReactiveUserControl<PageTemplateSettingsEditViewModel>
{
	public PageTemplateSettingsEditView()
	{
		InitializeComponent();
		// This must follow InitializeComponent, which assigns the named Zoom and EditorView
		// controls.
		Zoom.FitRequested += fit => EditorView.Fit(fit);
	}
}
