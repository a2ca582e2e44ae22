/*
 * Settings tab for default print options. It holds the persisted section print models and paper
 * list, projects each section into a SectionPrintViewModel, and lets one selected paper or print
 * type be pushed to every section at once. InitialiseAsync loads papers, sections and the bumper
 * horn flag from the print and settings services; SaveData writes the flag and the sections back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using rallezo.Domain.Entities;
using rallezo.Interfaces;
using rallezo.Lang;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Printer;

[Serializable]
public class PrintDefaultSettingsViewModel : SettingsTabViewModelBase, ISettingsTabViewModelBase
{
	private readonly IPrintService	_printService;
	private readonly ISettingsService	_settingsService;
	private ReadOnlyObservableCollection<SectionPrintViewModel> _sectionViewModels = default!;
	private PaperModel?							_selectedPaperModel;
	private PrintType								_selectedPrintType;
	private bool _bumperHorn;

	private ObservableCollection<SectionPrintModel> _sections = [];

	[JsonProperty]
	public ObservableCollection<SectionPrintModel>	Sections
	{
		get => _sections;
		set => _sections = value;
	}

	public ReadOnlyObservableCollection<SectionPrintViewModel> SectionViewModels => _sectionViewModels;

	private ObservableCollection<PaperModel>		_paperModels = [];

	[JsonProperty]
	public ObservableCollection<PaperModel>		PaperModels
	{
		get => _paperModels;
		set => this.RaiseAndSetIfChanged(ref _paperModels, value);
	}

	public PaperModel? SelectedPaperModel
	{
		get => _selectedPaperModel;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedPaperModel, value);
			// SetAllPaperModels runs even when the value is unchanged. It overwrites every
			// section's PrintedPageSize, and a null selection sets each one to null.
			SetAllPaperModels(value);
		}
	}
	public PrintType SelectedPrintType
	{
		get => _selectedPrintType;
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedPrintType, value);
			// Likewise copies the chosen print type onto every section, replacing any per-section
			// choice.
			SetAllPrintTypes(value);
		}
	}

	private void SetAllPaperModels(PaperModel? selectedPaperModel)
	{
		foreach (SectionPrintModel printModel in Sections)
		{
			printModel.PrintedPageSize = selectedPaperModel;
		}
	}

	private void SetAllPrintTypes(PrintType selectedPrintType)
	{
		foreach (SectionPrintModel printModel in Sections)
		{
			printModel.SelectedPrintType = selectedPrintType;
		}
	}

	public PrintDefaultSettingsViewModel(
		ISettingsService	settingsService,
		IPrintService printService,
		TranslationSource	translationSource)
		: base(translationSource, "PrintDefaultSettings", "PrintDefaultSettingsToolTip")
	{
		this._icon				= "mdi-printer";
		this._settingsService	= settingsService;
		_printService			= printService;

		// Each section added to this collection, including those added later in InitialiseAsync,
		// gets a SectionPrintViewModel in SectionViewModels.
		Sections.ToObservableChangeSet()
			.Transform(s => new SectionPrintViewModel(_translationSource, s))
			.Bind(out _sectionViewModels)
			.Subscribe();
	}

	[JsonProperty] public bool BumperHorn
	{
		get => _bumperHorn;
		set => this.RaiseAndSetIfChanged(ref _bumperHorn, value);
	}

	public override async Task InitialiseAsync()
	{
		// Papers are appended before sections, so paper choices exist by the time the section view
		// models appear. Repeated calls append to the existing items rather than replacing them.
		IEnumerable<PaperModel> paperModels	= await _printService.LoadPapersAsync(false);

		PaperModels.AddRange(paperModels);

		IEnumerable<SectionPrintModel> printModel = await _printService.LoadSectionPrintSettingsAsync();
		Sections.AddRange(printModel);

		BumperHorn = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintBumperHorn");
	}

	public override async Task SaveData()
	{
		// Uses the same setting key that InitialiseAsync reads, so the flag round-trips.
		await _settingsService.UpdateSettingAsync<bool>("PrintSettings.PrintBumperHorn", BumperHorn);

		await _printService.SaveSectionPrintSettingsAsync(Sections);
	}
}
