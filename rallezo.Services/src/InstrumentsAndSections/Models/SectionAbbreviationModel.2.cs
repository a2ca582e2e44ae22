/*
 * One localized section abbreviation: its text, a language code, a default flag and an id, all
 * supplied through the constructor. Setters raise ReactiveUI change notifications when a value
 * differs; the constructor writes the fields directly, so it raises none.
 */
using System;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class SectionAbbreviationModel : ReactiveObject
{
    public SectionAbbreviationModel(Guid id, String name, String culture, Boolean isDefault)
    {
        _id = id;
        _name = name;
        _culture = culture;
        _isDefault = isDefault;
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

    private Guid _id;
    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

}
