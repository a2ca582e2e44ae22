/*
 * Keeps the editable list of instruments for the instrument settings tab. InitialiseAsync fills
 * Instruments from the instruments service, and SaveData writes that same collection back. A
 * DynamicData pipeline set up in the constructor mirrors each add, remove or clear on Instruments
 * into InstrumentViewModels, wrapping every model in an InstrumentViewModel.
 * RemoveInstrumentCommand removes an item from Instruments, and the pipeline then drops its
 * wrapper.
 */
using Avalonia.Styling;
using DynamicData;
using DynamicData.Binding;
using rallezo.Infrastructure.Extensions;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Text.Json.Serialization;

namespace rallezo.ViewModels.Settings.Instrument;

public class InstrumentSettingsViewModel: SettingsTabViewModelBase
{
	private readonly IInstrumentsService _instrumentsService;
	private ReadOnlyObservableCollection<InstrumentViewModel> _instrumentViewModels;
	private ObservableCollection<InstrumentModel> _instruments = [];

	public InstrumentSettingsViewModel(IInstrumentsService instrumentsService, TranslationSource translationSource)
		: base(translationSource, "InstrumentSettings", "InstrumentSettingsToolTip")
	{
		_icon = "ins-violin";
		_instrumentsService = instrumentsService;
		this.RemoveInstrumentCommand = ReactiveCommand.Create<InstrumentModel>(RemoveInstrument);

		// The pipeline watches this particular collection instance, so the list must be changed in
		// place and never replaced.
		Instruments
			.ToObservableChangeSet()
			.Transform(i => new InstrumentViewModel(i, _translationSource))
			.Bind(out _instrumentViewModels)
			.Subscribe();
	}
	public ReadOnlyObservableCollection<InstrumentViewModel> InstrumentViewModels => _instrumentViewModels;
	public ObservableCollection<InstrumentModel> Instruments => _instruments;

	public override async Task InitialiseAsync()
	{
		var instruments = (await _instrumentsService.LoadInstrumentsAsync())
			.ToObservableCollection();

		// Clearing and refilling the existing collection keeps the bound InstrumentViewModels in
		// step. Assigning a new collection would leave the pipeline tracking the old one.
		Instruments.Clear();
		Instruments.AddRange(instruments);
	}
	public override async Task SaveData()
	{
		await _instrumentsService.SaveInstrumentsAsync(Instruments);
	}
	public ReactiveCommand<InstrumentModel, Unit> RemoveInstrumentCommand { get; set; }
	/// <summary>
	/// If the instrument is not in the list, Remove returns false and nothing changes.
	/// </summary>
	public void RemoveInstrument(InstrumentModel instrument)
	{
		Instruments.Remove(instrument);
	}
}
