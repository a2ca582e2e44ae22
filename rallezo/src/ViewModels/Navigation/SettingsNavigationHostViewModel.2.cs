/*
 * Hosts the settings screens and switches the shown content between the settings navigator and
 * editors for instruments, page templates and sections. Each handler resolves an editor from the
 * service provider, prepares it for a new or existing model, listens for the first OK or Cancel,
 * then shows the editor. When that first result arrives, an OK result is merged into the matching
 * settings list by Id. Then the related settings tab is selected and content returns to the
 * settings navigator.
 */
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services.Editor.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.ViewModels.Settings.Section;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;

namespace rallezo.ViewModels.Navigation
{
	public class SettingsNavigationHostViewModel : NavigationHostViewModelBase
	{
		private readonly IServiceProvider _serviceProvider;
		private SettingsNavigationViewModel _settingsNavigationViewModel;

		public SettingsNavigationViewModel SettingsNavigationViewModel => _settingsNavigationViewModel;

		public SettingsNavigationHostViewModel(
            IServiceProvider serviceProvider,
            SettingsNavigationViewModel settingsNavigationViewModel
        ) : base(settingsNavigationViewModel)
		{
			_serviceProvider = serviceProvider;
            _settingsNavigationViewModel = settingsNavigationViewModel;

			AddOrEditInstrumentCommand = ReactiveCommand.Create<InstrumentModel>(AddOrEditInstrument!);
			AddOrEditPageTemplateCommand = ReactiveCommand.CreateFromTask<CanvasTemplateModel>(AddOrEditPageTemplate!);
			EditSectionCommand = ReactiveCommand.Create<SectionModel>(EditSection!);
        }

		public ReactiveCommand<InstrumentModel, Unit> AddOrEditInstrumentCommand { get; set; }
		/// <summary>
		/// A null instrument, including a command run with a null parameter, opens the editor in
		/// create mode; otherwise the given model is edited.
		/// </summary>
		public void AddOrEditInstrument(InstrumentModel instrument = null!)
		{
			InstrumentSettingsEditViewModel instrumentSettingsEditViewModel = _serviceProvider.GetRequiredService<InstrumentSettingsEditViewModel>();

			if (instrument is null)
				instrumentSettingsEditViewModel.Create();
			else
				instrumentSettingsEditViewModel.Edit(instrument);

			// Cancel is mapped to null so both buttons share one stream, and Take(1) handles only
			// the first of them before ending the subscription. The subscription is made before
			// the editor is shown, so no OK or Cancel is missed.
			instrumentSettingsEditViewModel.OKCommand.Merge(instrumentSettingsEditViewModel.CancelCommand.Select(_ => (InstrumentModel)null!)).Take(1).Subscribe(instrument => {
				if(instrument is not null)
				{
					// An instrument whose Id is already listed is updated in place, copying names,
					// family, section and abbreviations onto the listed object so the same
					// instance stays in the list; e.g. saving Id 7 when Id 7 is present edits that
					// entry, while an unknown Id is appended.
					if (_settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments.Any(i => i.Id == instrument.Id))
					{
						InstrumentModel vmInstrument = _settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments.First(i => i.Id == instrument.Id);
						vmInstrument.Names = instrument.Names;
						vmInstrument.Family = instrument.Family;
						vmInstrument.Section = instrument.Section;
						vmInstrument.Abbreviations = instrument.Abbreviations;
					}
					else
					{
						_settingsNavigationViewModel.InstrumentSettingsViewModel.Instruments.Add(instrument);
					}
				}

				// Runs for Cancel too: the instrument tab is reselected before the navigator is
				// shown again.
				_settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.InstrumentSettingsViewModel;
				ContentViewModel = _settingsNavigationViewModel;
			});

			ContentViewModel = instrumentSettingsEditViewModel;
		}

		public ReactiveCommand<CanvasTemplateModel, Unit> AddOrEditPageTemplateCommand { get; set; }

		/// <summary>
		/// Create and Edit are awaited before listening for the result, so the editor is fully
		/// prepared before it is shown.
		/// </summary>
		public async Task AddOrEditPageTemplate(CanvasTemplateModel canvasTemplateModel = null!)
		{
			PageTemplateSettingsEditViewModel pageTemplateSettingsEditViewModel = _serviceProvider.GetRequiredService<PageTemplateSettingsEditViewModel>();

			if (canvasTemplateModel is null)
				await pageTemplateSettingsEditViewModel.Create();
			else
				await pageTemplateSettingsEditViewModel.Edit(canvasTemplateModel);

            pageTemplateSettingsEditViewModel.OKCommand.Merge(pageTemplateSettingsEditViewModel.CancelCommand.Select(_ => (CanvasTemplateModel)null!)).Take(1).Subscribe((canvasTemplate) =>
            {
                if (canvasTemplate is not null)
                {
                    if (_settingsNavigationViewModel.PageTemplateSettingsViewModel.CanvasTemplates.Any(ct => ct.Id == canvasTemplate.Id))
                    {
                        CanvasTemplateModel vmCanvasTemplate = _settingsNavigationViewModel.PageTemplateSettingsViewModel.CanvasTemplates.First(i => i.Id == canvasTemplate.Id);
                        // Only the canvas objects, display name and template type are copied onto
                        // the listed template.
                        vmCanvasTemplate.CanvasObjects = canvasTemplate.CanvasObjects;
                        vmCanvasTemplate.DisplayName = canvasTemplate.DisplayName;
                        vmCanvasTemplate.TemplateType = canvasTemplate.TemplateType;
                    }
                    else
                    {
                        _settingsNavigationViewModel.PageTemplateSettingsViewModel.CanvasTemplates.Add(canvasTemplate);
                    }
                }

                _settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.PageTemplateSettingsViewModel;
                ContentViewModel = _settingsNavigationViewModel;
            });

            ContentViewModel = pageTemplateSettingsEditViewModel;
		}

		public ICommand EditSectionCommand { get; }
		/// <summary>
		/// Sections can only be edited here, with no create path, though an OK result with an
		/// unlisted Id is still appended to the list.
		/// </summary>
		public void EditSection(SectionModel section)
		{
			EditSectionViewModel editSectionViewModel = _serviceProvider.GetRequiredService<EditSectionViewModel>();

			editSectionViewModel.Edit(section);

			editSectionViewModel.OKCommand.Merge(editSectionViewModel.CancelCommand.Select(_ => (SectionModel)null!)).Take(1).Subscribe(section => {
				if (section is not null)
				{
					if (_settingsNavigationViewModel.SectionSettingsViewModel.Sections.Any(i => i.Id == section.Id))
					{
						SectionModel vmSection = _settingsNavigationViewModel.SectionSettingsViewModel.Sections.First(i => i.Id == section.Id);
						vmSection.Names = section.Names;
						vmSection.Family = section.Family;
						vmSection.Abbreviations = section.Abbreviations;
					}
					else
					{
						_settingsNavigationViewModel.SectionSettingsViewModel.Sections.Add(section);
					}
				}

				_settingsNavigationViewModel.SelectedTabViewModel = _settingsNavigationViewModel.SectionSettingsViewModel;
				ContentViewModel = _settingsNavigationViewModel;
			});

			ContentViewModel = editSectionViewModel;			
		}
	}
}
