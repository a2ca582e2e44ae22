/*
 * Builds one settings row that places an instrument into a section or into none. The row offers a
 * choice list, seeds the current selection from the existing membership, and converts the
 * selection back into a membership through ToModel. Changing the selection also raises a change
 * notification for the derived Section. The row owns its choices and disposes them when it is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.ViewModels.Settings.Ensemble;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Instrument
{
    public class InstrumentMembershipRowViewModel : ReactiveObject, IDisposable
    {
        private SectionChoiceViewModel _selectedChoice;

        public InstrumentMembershipRowViewModel(EnsembleViewModel ensemble, IEnumerable<SectionModel> sections,
            InstrumentMembershipModel? membership, TranslationSource translationSource)
        {
            Ensemble = ensemble;
            IsBuiltIn = membership?.IsBuiltIn == true;

            // The null-section entry always sits at index 0, so Choices[0] is the "no section"
            // fallback.
            var choices = new List<SectionChoiceViewModel> { new(null, translationSource) };
            choices.AddRange(sections.Select(s => new SectionChoiceViewModel(s, translationSource)));
            Choices = [.. choices];

            // A null membership gives a null SectionId, which matches the null-section entry. An
            // id not found among the sections also falls back to Choices[0].
            _selectedChoice = Choices.FirstOrDefault(c => c.Section?.Id == membership?.SectionId) ?? Choices[0];
        }

        public EnsembleViewModel Ensemble { get; }
        public IReadOnlyList<SectionChoiceViewModel> Choices { get; }

        public SectionChoiceViewModel SelectedChoice
        {
            get => _selectedChoice;
            set
            {
                // Null assignments are ignored, so SelectedChoice always holds one of the choices.
                if (value != null)
                {
                    this.RaiseAndSetIfChanged(ref _selectedChoice, value);
                    this.RaisePropertyChanged(nameof(Section));
                }
            }
        }

        public SectionModel Section => SelectedChoice.Section;
        public bool IsBuiltIn { get; }
        public bool CanChangeSection => !IsBuiltIn;

        public InstrumentMembershipModel? ToModel()
        {
            var section = Section;
            // Picking the "no section" entry yields null rather than a membership, and IsBuiltIn
            // is carried over from the original membership.
            return section == null ? null : new InstrumentMembershipModel(section.Id, IsBuiltIn);
        }

        public void Dispose()
        {
            foreach (var ownership in Choices)
                ownership.Dispose();
        }
    }
}
