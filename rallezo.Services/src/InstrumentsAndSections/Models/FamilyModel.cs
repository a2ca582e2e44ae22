/*
 * Holds a family's id and its localized names, and picks one name for a culture by comparing each
 * name's Culture with the culture's two-letter ISO language name. Setters raise ReactiveUI change
 * notifications so bound views update.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class FamilyModel : ReactiveObject
{
    public FamilyModel() { }

    private Guid _id;
    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }


    private ObservableCollection<FamilyNameModel> _names = new ObservableCollection<FamilyNameModel>();


    /// <summary>
    /// Returns the default name for the culture's language; when none matches it falls back to the
    /// first name, and throws if Names is empty.
    /// </summary>
    public FamilyNameModel GetName(System.Globalization.CultureInfo culture) =>
        Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsDefault == true) ?? Names.First();

    /// <summary>
    /// Matches on IsPlural instead of IsDefault; the fallback is the first name in the list, which
    /// need not be plural.
    /// </summary>
    public FamilyNameModel GetPluralName(System.Globalization.CultureInfo culture) =>
        Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsPlural == true) ?? Names.First();

    public ObservableCollection<FamilyNameModel> Names
    {
        get => _names;
        set => this.RaiseAndSetIfChanged(ref _names, value);
    }

}
