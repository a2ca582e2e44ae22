/*
 * Holds one localized instrument name, flagged either as its culture's default or as a plural
 * form. The culture code defaults to "en", and every property raises change notifications.
 * InstrumentModel.GetName chooses among these by Culture and IsDefault.
 */
using System;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    public class InstrumentNameModel : ReactiveObject
    {
        private bool _isDefault;
        private bool _isPlural;
        private Guid _id;
        private string _name = "";
        private string _culture = "en";

        public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
        public string Culture { get => _culture; set => this.RaiseAndSetIfChanged(ref _culture, value); }
        public bool IsDefault { get => _isDefault; set => this.RaiseAndSetIfChanged(ref _isDefault, value); }
        public bool IsPlural { get => _isPlural; set => this.RaiseAndSetIfChanged(ref _isPlural, value); }
        public Guid Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }
    }
}
