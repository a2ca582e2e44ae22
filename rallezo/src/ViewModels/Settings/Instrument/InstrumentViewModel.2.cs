/*
 * Wraps one InstrumentModel for display, exposing its name, abbreviation, section name and family
 * plural name as strings in the translation source's current culture. Each string is an output
 * property fed by an observable on CurrentCulture, so a culture change recomputes all four.
 */
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json.Serialization;

namespace rallezo.ViewModels.Settings.Instrument;

public class InstrumentViewModel: ReactiveObject
{
	private TranslationSource _translationSource;
	private ObservableAsPropertyHelper<string> _name;
	private ObservableAsPropertyHelper<string> _abbreviation;
	private ObservableAsPropertyHelper<string> _section;
	private ObservableAsPropertyHelper<string> _family;

	public InstrumentViewModel(InstrumentModel instrumentModel, TranslationSource translationSource)
	{
		_translationSource = translationSource;
		InstrumentModel = instrumentModel;

		// WhenAnyValue emits the current culture at once, so Name already holds a value when the
		// constructor finishes.
		_name = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
			.Select(c => instrumentModel.GetName(c).Name)
			.ToProperty(this, vm => vm.Name);

		_abbreviation = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
			.Select(c => instrumentModel.GetAbbreviation(c).Name)
			.ToProperty(this, vm => vm.Abbreviation);

		_section = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
			.Select(c => instrumentModel.Section.GetName(c).Name)
			.ToProperty(this, vm => vm.Section);

		// Only the family text falls back to an empty string when the plural name is null. The
		// other three pass a null name through unchanged.
		_family = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
			.Select(c => instrumentModel.Family.GetPluralName(c).Name ?? "")
			.ToProperty(this, vm => vm.Family);


	}

	public InstrumentModel InstrumentModel { get; }
	public string Name => _name.Value;
	public string Abbreviation => _abbreviation.Value;
	public string Section => _section.Value;
	public string Family => _family.Value;
}
