/*
 * Holds one localized name of a section as an observable model. It stores the text, a culture
 * code, and flags marking it as the default or plural form, which SectionModel filters on when it
 * looks up names. Only IsBuiltIn is fixed at construction, and every other value can be changed
 * and raises a notification.
 */
using System.Linq.Expressions;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class SectionNameModel(Guid id, string name, string culture, bool isDefault, bool isPlural, bool isBuiltIn = false) : ReactiveObject
{
    public bool IsBuiltIn { get; } = isBuiltIn;

    private string _name = name;
    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

    private string _culture = culture;
    public string Culture { get => _culture; set => this.RaiseAndSetIfChanged(ref _culture, value); }
    private bool _isDefault = isDefault;
    public bool IsDefault
    {
        get => _isDefault;
        set => this.RaiseAndSetIfChanged(ref _isDefault, value);
    }
    private bool _isPlural = isPlural;
    public bool IsPlural
    {
        get => _isPlural;
        set => this.RaiseAndSetIfChanged(ref _isPlural, value);
    }
    private Guid _id = id;
    public Guid Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }
}
