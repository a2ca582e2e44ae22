/*
 * Dialog state for entering a separator. The Regex attribute limits Separator to whitespace and
 * punctuation, and CanSave tracks whether any text has been entered.
 */
using rallezo.Lang;
using rallezo.Validation;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace rallezo.ViewModels.Settings.Instrumentation;


public class AddSeparatorDialogViewModel : ViewModelBase
{
	private string _separator = string.Empty;

	public AddSeparatorDialogViewModel()
	{
		// Separator starts as an empty string, so CanSave first emits false.
		CanSave = this.WhenAnyValue(x => x.Separator)
			.Select(s => s.Length > 0);
	}

	/// <summary>
	/// The pattern also accepts an empty string, so emptiness is handled by CanSave. For example,
	/// ", " matches, but "a" does not.
	/// </summary>
	[Regex(@"^[\s\p{P}]*$", ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = nameof(Resources.SeparatorCharactersError))]
	public string Separator
	{
		get => _separator;
		set => this.RaiseAndSetIfChanged(ref _separator, value);
	}

	public IObservable<bool> CanSave { get; }
}
