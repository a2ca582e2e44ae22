/*
 * A validated view model for one text entry, with its culture, a plural flag, a default flag and
 * an id. Each new instance gets a fresh random Guid and starts with IsDefault false. A validation
 * rule marks Name invalid, with the translated NameRequired message, when it is empty.
 */
using rallezo.Lang;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace rallezo.ViewModels.Settings.Instrument;

public class StringObjectViewModel : ReactiveValidationObject
{
	private readonly TranslationSource _translationSource;
	private string _name;
	private bool _isDefault;
	private bool _isPlural;
	private string _culture;
	private Guid _id;

	public StringObjectViewModel(TranslationSource translationSource)
	{
		_translationSource = translationSource;
		this.Id = Guid.NewGuid();
		IsDefault = false;

		// Only an empty string fails this check. A Name that was never set (null) counts as valid,
		// and so does " ". For example, "" gives false, while null and "Violin" give true.
		IObservable<bool> nameNotEmpty = this.WhenAnyValue(x => x.Name)
			.Select(x => x == null || x.Length > 0);

		this.ValidationRule(
			vm => vm.Name,
			nameNotEmpty,
			valid => valid,    // Property that indicates whether the string is valid
			valid => _translationSource["NameRequired"]);    // Message shown when the name is empty

	}

	public string Name
	{
		get => _name;
		set => this.RaiseAndSetIfChanged(ref _name, value);
	}

	public bool IsDefault
	{
		get => _isDefault;
		set => this.RaiseAndSetIfChanged(ref _isDefault, value);
	}
	public bool IsPlural
	{
		get => _isPlural;
		set => this.RaiseAndSetIfChanged(ref _isPlural, value);
	}
	public string Culture
	{
		get => _culture;
		set => this.RaiseAndSetIfChanged(ref _culture, value);
	}

	public Guid Id
	{
		get => _id;
		set => this.RaiseAndSetIfChanged(ref _id, value);
	}
}
