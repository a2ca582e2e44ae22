/*
 * Wraps a list of named items as ApplyToChoice entries and derives summary state from which are
 * chosen: a three-state "all" flag, an "any" flag, the chosen items and a localized summary text.
 * Each choice's IsChosen is observed, and any change raises notifications for all derived
 * properties, since they are computed on read and have no backing fields.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;
using ReactiveUI;
using rallezo.Lang;

namespace rallezo.ViewModels.Printing
{
    public sealed class ApplyToChoices : ReactiveObject
    {
        private readonly TranslationSource _translations;

        public ApplyToChoices(IEnumerable<(string Name, object Item)> items, TranslationSource translations)
        {
            _translations = translations;
            foreach (var item in items)
            {
                var choice = new ApplyToChoice(item.Name, item.Item);
                // The subscription fires once right away for each choice, so the derived
                // properties are notified during construction as well.
                choice.WhenAnyValue(c => c.IsChosen).Subscribe(_ => ChoiceChanged());
                Choices.Add(choice);
            }
        }

        public ObservableCollection<ApplyToChoice> Choices { get; } = new ObservableCollection<ApplyToChoice>();

        /// <summary>
        /// Returns true when every choice is chosen, null when some are, and false when none are;
        /// an empty list reads as true because All holds over no items.
        /// </summary>
        public bool? AllChosen
        {
            get =>
                Choices.All(c => c.IsChosen)
                    ? true
                    : Choices.Any(c => c.IsChosen)
                        ? null
                        : false;
            set
            {
                // Setting null, as a three-state checkbox can, is treated like false and clears
                // every choice.
                var v = value == true;
                foreach (var c in Choices)
                {
                    c.IsChosen = v;
                }
            }
        }

        public bool AnyChosen => Choices.Any(c => c.IsChosen);

        public IEnumerable<object> Chosen => Choices.Where(c => c.IsChosen).Select(c => c.Item!);

        public string Text
        {
            get
            {
                var c = Choices.Where(c => c.IsChosen).ToList();
                // With three choices all chosen the text is "ApplyToAllSections"; with only one
                // choice in total that is chosen, the Count > 1 test sends it to the
                // single-section text with its name; with none chosen the count "0" goes into
                // "ApplyToSections".
                return c.Count == Choices.Count && c.Count > 1 ? _translations["ApplyToAllSections"]
                    : c.Count == 1 ? _translations.GetStringWithLiteralArguments("ApplyToSection", new[] { c[0].Name })
                    : _translations.GetStringWithLiteralArguments("ApplyToSections", new[] { c.Count.ToString() });
            }
        }

        private void ChoiceChanged()
        {
            this.RaisePropertyChanged(nameof(AllChosen));
            this.RaisePropertyChanged(nameof(AnyChosen));
            this.RaisePropertyChanged(nameof(Text));
        }
    }
}
