/*
 * Holds one localized abbreviation of an instrument. Its culture code defaults to "en", and a flag
 * marks it as the default for that culture.
 */
using System;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    public class InstrumentAbbreviationModel : ReactiveObject
    {
        private Guid _id;
        private InstrumentModel _instrument;
        private bool _isDefault;
        private string _name = "";
        private string _culture = "en";

        
        public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
        public string Culture { get => _culture; set => this.RaiseAndSetIfChanged(ref _culture, value); }
        public bool IsDefault { get => _isDefault; set => this.RaiseAndSetIfChanged(ref _isDefault, value); }
        public Guid Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }
        /// <summary>
        /// Unlike the other properties, this setter raises no change notification.
        /// </summary>
        public InstrumentModel Instrument { get => _instrument; set => _instrument = value; }
    }
}
