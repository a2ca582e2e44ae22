/*
 * One localized instrument name, with Name empty and Culture "en" until set;
 * InstrumentModel.GetName chooses among these by Culture and IsDefault. Each setter raises a
 * ReactiveUI notification only when the new value differs from the old one.
 */
using System;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class InstrumentNameModel : ReactiveObject  
{
    public InstrumentNameModel()
    {
    }
    private String _name = "";
    public String Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private String _culture = "en";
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
