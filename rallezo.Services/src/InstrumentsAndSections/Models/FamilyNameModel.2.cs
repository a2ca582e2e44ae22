/*
 * One localized family name: its text, a language code that FamilyModel compares with
 * CultureInfo.TwoLetterISOLanguageName, and the flags FamilyModel's lookups use to choose the
 * default or the plural form. Each setter notifies listeners only when the value actually changes.
 */
using System;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class FamilyNameModel : ReactiveObject
{
    /// <summary>
    /// Fields are written directly, so construction raises no change notifications.
    /// </summary>
    public FamilyNameModel(Guid id, String name, String culture, Boolean isDefault, Boolean isPlural)
    {
        _id = id;
        _name = name;
        _culture = culture;
        _isDefault = isDefault;
        _isPlural = isPlural;
    }

    private String _name;
    public String Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private String _culture;
    public String Culture
    {
        get => _culture;
        set => this.RaiseAndSetIfChanged(ref _culture, value);
    }

    private Boolean _isDefault;
    public Boolean IsDefault
    {
        get => _isDefault;
        set => this.RaiseAndSetIfChanged(ref _isDefault, value);
    }

    private Boolean _isPlural;

    public Boolean IsPlural
    {
        get => _isPlural;
        set => this.RaiseAndSetIfChanged(ref _isPlural, value);
    }

    private Guid _id;
    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

}
