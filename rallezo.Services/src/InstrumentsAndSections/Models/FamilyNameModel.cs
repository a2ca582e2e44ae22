/*
 * Holds a family's Id and its names per culture as ReactiveUI objects, so each property change
 * raises a notification for bound views. FamilyModel picks a name from Names for a culture, and
 * each FamilyNameModel carries one name with its culture code and its default and plural flags.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class FamilyModel: ReactiveObject
{
    private Guid _id;
    private ObservableCollection<FamilyNameModel> _names = new();
    public Guid Id
    {
        get
        {
            return _id;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _id, value);
        }
    }
    /// <summary>
    /// Matches the culture's two-letter language, so de-AT looks for "de". With no default name in
    /// that language it falls back to the first name, and First throws when Names is empty.
    /// </summary>
    public FamilyNameModel GetName(CultureInfo culture) =>
        Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsDefault)
        ?? Names.First();
    /// <summary>
    /// Does the same lookup keyed on IsPlural instead of IsDefault, so the fallback may be a
    /// singular name.
    /// </summary>
    public FamilyNameModel GetPluralName(CultureInfo culture) =>
        Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsPlural)
        ?? Names.First();
    public ObservableCollection<FamilyNameModel> Names
    {
        get => _names;
        set => this.RaiseAndSetIfChanged(ref _names, value);
    }
}
public class FamilyNameModel: ReactiveObject
{
    /// <summary>
    /// Sets the backing fields directly, so construction raises no change notifications.
    /// </summary>
    public FamilyNameModel(Guid id,string name, string culture, bool isDefault, bool isPlural)
    {
        _id = id;
        _name = name;
        _culture = culture;
        _isDefault = isDefault;
        _isPlural = isPlural;
    }
    private string _name, _culture;
    private bool _isDefault, _isPlural;
    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }
    public string Culture
    {
        get => _culture;
        set => this.RaiseAndSetIfChanged(ref _culture, value);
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
    private Guid _id;
    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }
}
