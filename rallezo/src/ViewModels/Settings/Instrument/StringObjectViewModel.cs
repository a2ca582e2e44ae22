/*
 * Editable localized name entry with its text, culture, default and plural flags and an id. A
 * validation rule reports the localized NameRequired message whenever the name is invalid.
 */
using System;
using System.Reactive.Linq;
using rallezo.Lang;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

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

        // Every new entry starts with a fresh random id. The public setter lets a caller replace
        // it with an existing one.
        Id = Guid.NewGuid();
        IsDefault = false;

        // Null counts as valid, so a new row shows no error before any input. Only an empty string
        // fails, for example after the text is cleared.
        var isNameValid =
            this.WhenAnyValue(x => x.Name)
               .Select(x => x is null || x.Length > 0);

        this
            .ValidationRule(
                vm => vm.Name,
                isNameValid,
                valid => valid,
                valid => _translationSource["NameRequired"]);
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

    /// <summary>
    /// True for built-in rows, which can't be edited.
    /// </summary>
    public bool IsBuiltIn { get; init; }

    /// <summary>
    /// Inverse of <see cref="IsBuiltIn"/>.
    /// </summary>
    public bool CanEdit => !IsBuiltIn;

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }
}
