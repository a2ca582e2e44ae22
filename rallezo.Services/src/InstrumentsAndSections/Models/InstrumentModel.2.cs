/*
 * An instrument with ordering, family, section and localized abbreviations and names, exposed as
 * ReactiveUI properties so views track changes. GetAbbreviation and GetName pick the entry whose
 * Culture equals the culture's two-letter language code and that is flagged default. PlayerModel
 * calls both through an abbreviation's Instrument link when it rewrites part text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

[Serializable]
public class InstrumentModel : ReactiveObject
{
    public InstrumentModel()
    {
    }

    private Guid _id;
    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    private int _displayIndex;

    public int DisplayIndex
    {
        get => _displayIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _displayIndex, value);
        }
    }

    /// <summary>
    /// Plain auto-property; unlike the other properties it raises no change notification.
    /// </summary>
    public int UIC { get; set; }

    private FamilyModel _family;

    public FamilyModel Family
    {
        get => _family;
        set => this.RaiseAndSetIfChanged(ref _family, value);
    }


    private SectionModel _section;
    public SectionModel Section
    {
        get => _section;
        set => this.RaiseAndSetIfChanged(ref _section, value);
    }

    private ObservableCollection<InstrumentAbbreviationModel> _abbreviations = new ObservableCollection<InstrumentAbbreviationModel>();

    /// <summary>
    /// For a French culture ("fr") this returns the first abbreviation with Culture "fr" and
    /// IsDefault true; otherwise the first abbreviation of any culture, throwing if the collection
    /// is empty.
    /// </summary>
    public InstrumentAbbreviationModel GetAbbreviation(System.Globalization.CultureInfo culture) =>
        Abbreviations.FirstOrDefault(a => a.Culture == culture.TwoLetterISOLanguageName && a.IsDefault == true) ?? Abbreviations.First();

    public ObservableCollection<InstrumentAbbreviationModel> Abbreviations
    {
        get => _abbreviations;
        set => this.RaiseAndSetIfChanged(ref _abbreviations, value);
    }

    private ObservableCollection<InstrumentNameModel> _names = new ObservableCollection<InstrumentNameModel>();

    /// <summary>
    /// Same lookup as GetAbbreviation but over Names, with the same fallback to the first entry.
    /// </summary>
    public InstrumentNameModel GetName(System.Globalization.CultureInfo culture) =>
        Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsDefault == true) ?? Names.First();

    public ObservableCollection<InstrumentNameModel> Names
    {
        get => _names;
        set => this.RaiseAndSetIfChanged(ref _names, value);
    }
}
