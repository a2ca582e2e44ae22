/*
 * Holds one orchestra section as a bindable ReactiveUI object whose setters raise change
 * notifications. The player count and the dot-separated doubling string together drive the derived
 * IsDoublingOK flag. The section index drives four formatted number strings, and its setter
 * announces them itself. Names and abbreviations are culture-tagged collections, and GetName and
 * GetAbbreviation pick an entry from them for a given culture.
 */
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using rallezo.Domain.Entities;

namespace rallezo.Services.InstrumentsAndSections.Models
{
  public class SectionModel : ReactiveObject, ISection
  {
    protected Guid _id;

    public Guid Id
    {
      get { return _id; }
      set { this.RaiseAndSetIfChanged(ref _id, value); }
    }

    protected int _numberOfPlayersInSection = 0;

    public int NumberOfPlayersInSection
    {
      get { return _numberOfPlayersInSection; }
      set
      {
        this.RaiseAndSetIfChanged(ref _numberOfPlayersInSection, value);
        // The flag is written to its field and announced by hand rather than through its setter.
        // It is computed from the incoming value, and the notification fires even when the flag
        // did not change.
        _isDoublingOK = GetIsDoublingOK(InstrumentDoublings, value);
        this.RaisePropertyChanged(nameof(IsDoublingOK));
      }
    }


    protected string _instrumentDoublings = "";

    public string InstrumentDoublings
    {
      get { return _instrumentDoublings; }
      set
      {
        this.RaiseAndSetIfChanged(ref _instrumentDoublings, value);
        // This repeats the recomputation done for the player count, so the flag stays right
        // whichever of the two is edited last.
        _isDoublingOK = GetIsDoublingOK(value, NumberOfPlayersInSection);
        this.RaisePropertyChanged(nameof(IsDoublingOK));
      }
    }

    protected int _sectionWithinOrchestraIndex = 0;

    public int SectionWithinOrchestraIndex
    {
      get { return _sectionWithinOrchestraIndex; }
      set
      {
        this.RaiseAndSetIfChanged(ref _sectionWithinOrchestraIndex, value);
        // The four number strings below have no backing fields and read this index, so they must
        // be announced here or bound views keep the old text.
        this.RaisePropertyChanged(nameof(SectionWithinOrchestraNumber));
        this.RaisePropertyChanged(nameof(SectionWithinOrchestraNumberWith0Padding));
        this.RaisePropertyChanged(nameof(SectionWithinOrchestraNumberLetters));
        this.RaisePropertyChanged(nameof(SectionWithinOrchestraNumberLettersWithZContinuing));
      }
    }

    public string SectionWithinOrchestraNumber
    {
      get { return _sectionWithinOrchestraIndex.ToString(); }
    }

    public string SectionWithinOrchestraNumberWith0Padding
    {
      get { return FileNameNumberStyle.NumberWithPadding_0_01_001_0001.ToNumberString(_sectionWithinOrchestraIndex); }
    }

    public string SectionWithinOrchestraNumberLetters
    {
      get { return FileNameNumberStyle.CapitalLettersFromA_AA_AB_AC.ToNumberString(_sectionWithinOrchestraIndex); }
    }

    public string SectionWithinOrchestraNumberLettersWithZContinuing
    {
      get { return FileNameNumberStyle.CapitalLettersFromA_AAA_AAB_AAC_Z_ZA_ZB_ZC.ToNumberString(_sectionWithinOrchestraIndex); }
    }

    protected FamilyModel _family;


    public FamilyModel Family
    {
      get { return _family; }
      set { this.RaiseAndSetIfChanged(ref _family, value); }
    }

    protected int _sectionDisplayIndex = 0;

    public int SectionDisplayIndex
    {
      get { return _sectionDisplayIndex; }
      set { this.RaiseAndSetIfChanged(ref _sectionDisplayIndex, value); }
    }

    protected bool _isDoublingOK = true;

    public bool IsDoublingOK
    {
      get { return _isDoublingOK; }
      set { this.RaiseAndSetIfChanged(ref _isDoublingOK, value); }
    }

    /// <summary>
    /// A null or empty doubling string counts as fine. Otherwise the string is split on dots, and
    /// the number of pieces must equal the player count. For example, "A.B" with 2 players gives 2
    /// pieces and true, but with 3 players gives false. "A..B" gives 3 pieces, because the empty
    /// piece is counted.
    /// </summary>
    private bool GetIsDoublingOK(string instrumentDoublings, int numberOfPlayersInSection)
    {
      if (instrumentDoublings == null)
      {
        return true;
      }

      if (instrumentDoublings == "")
      {
        return true;
      }

      var arr = instrumentDoublings.Split(".").ToList();
      if (arr.Count() == numberOfPlayersInSection)
        return true;
      return false;
    }


    protected bool _noFirstPlayer = false;

    public bool NoFirstPlayer
    {
      get { return _noFirstPlayer; }
      set { this.RaiseAndSetIfChanged(ref _noFirstPlayer, value); }
    }

    public SectionNameModel? GetName(CultureInfo culture)
    {
      // Prefers a name whose culture matches the culture's two-letter language name and is marked
      // default. Otherwise it falls back to the first name of any culture, and First throws
      // InvalidOperationException when Names is empty.
      return Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsDefault) ?? Names.First();
    }

    private ObservableCollection<SectionNameModel> _names = new();

    public ObservableCollection<SectionNameModel> Names
    {
      get { return _names; }
      set { this.RaiseAndSetIfChanged(ref _names, value); }
    }

    public SectionAbbreviationModel? GetAbbreviation(CultureInfo culture)
    {
      // Uses the same lookup as GetName, with the same exception on an empty collection.
      return Abbreviations.FirstOrDefault(a => a.Culture == culture.TwoLetterISOLanguageName && a.IsDefault) ?? Abbreviations.First();
    }

    private ObservableCollection<SectionAbbreviationModel> _abbreviations = new();

    public ObservableCollection<SectionAbbreviationModel> Abbreviations
    {
      get { return _abbreviations; }
      set { this.RaiseAndSetIfChanged(ref _abbreviations, value); }
    }

    private bool _includeOverdubParts;

    public bool IncludeOverdubParts
    {
      get { return _includeOverdubParts; }
      set { this.RaiseAndSetIfChanged(ref _includeOverdubParts, value); }
    }
  }
}
