/*
 * One localized abbreviation, with Culture "en" and Name empty until set, linked back to its
 * owning instrument. PlayerModel finds Name inside part text and replaces it with the linked
 * instrument's abbreviation or name.
 */
using System;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class InstrumentAbbreviationModel : ReactiveObject  
{
    public InstrumentAbbreviationModel()
    {
    }

    string _name = "";
    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    string _culture = "en";
    public string Culture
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

    /// <summary>
    /// Must be set before PlayerModel uses this abbreviation, because that code dereferences it;
    /// the setter raises no change notification.
    /// </summary>
    private InstrumentModel _instrument;

    public InstrumentModel Instrument
    {
        get => _instrument;
        set => _instrument = value;
    }
}
