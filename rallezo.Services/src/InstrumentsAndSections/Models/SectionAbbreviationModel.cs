/*
 * Holds one editable section abbreviation with its culture and default flag. Every property except
 * IsBuiltIn raises change notifications, while IsBuiltIn is fixed when the object is built.
 */
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    public class SectionAbbreviationModel : ReactiveObject
    {
        private string _name;
        private string _culture;
        private bool _isDefault;
        private Guid _id;

        /// <summary>
        /// Assigns the backing fields directly, so construction raises no notifications; isBuiltIn
        /// defaults to false.
        /// </summary>
        public SectionAbbreviationModel(Guid id, string name, string culture, bool isDefault, bool isBuiltIn = false)
        {
            IsBuiltIn = isBuiltIn;
            _id = id;
            _name = name;
            _culture = culture;
            _isDefault = isDefault;
        }

        public bool IsBuiltIn { get; }

        public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

        public string Culture { get => _culture; set => this.RaiseAndSetIfChanged(ref _culture, value); }

        public bool IsDefault { get => _isDefault; set => this.RaiseAndSetIfChanged(ref _isDefault, value); }

        public Guid Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }
    }
}
