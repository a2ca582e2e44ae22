/*
 * Describes an instrument with its family, its section memberships and its localized names and
 * abbreviations. Every property except UIC raises change notifications. Both lookups match the
 * culture's two-letter language code against entries flagged as default, and fall back to the
 * first entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    [Serializable]
    public class InstrumentModel : ReactiveObject
    {
        private ObservableCollection<InstrumentAbbreviationModel> _abbreviations =
            new ();
        private Guid _id;
        private ObservableCollection<InstrumentNameModel> _names =
            new ();
        private FamilyModel _family;
        private IReadOnlyList<InstrumentMembershipModel> _memberships;

        public Guid Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }
        public int UIC { get; set; }

        public FamilyModel Family { get => _family; set => this.RaiseAndSetIfChanged(ref _family, value); }

        public IReadOnlyList<InstrumentMembershipModel> Memberships
        { get => _memberships; set => this.RaiseAndSetIfChanged(ref _memberships, value); }

        public InstrumentAbbreviationModel GetAbbreviation(CultureInfo culture)
        {
            // Example: with fr-FR the key is "fr". A French abbreviation that is not marked
            // default is passed over, and the first abbreviation is returned instead. An empty
            // collection makes First throw.
            return Abbreviations.FirstOrDefault(a =>
                a.Culture == culture.TwoLetterISOLanguageName &&
                a.IsDefault)
                ?? Abbreviations.First();
        }

        public ObservableCollection<InstrumentAbbreviationModel> Abbreviations
        { get => _abbreviations; set => this.RaiseAndSetIfChanged(ref _abbreviations, value); }

        public InstrumentNameModel GetName(CultureInfo culture)
        {
            // Uses the same selection rule as GetAbbreviation, so an empty Names collection also
            // throws.
            return Names.FirstOrDefault(n =>
                n.Culture == culture.TwoLetterISOLanguageName &&
                n.IsDefault)
                ?? Names.First();
        }

        public ObservableCollection<InstrumentNameModel> Names
        { get => _names; set => this.RaiseAndSetIfChanged(ref _names, value); }
    }

}
