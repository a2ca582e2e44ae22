/*
 * Pairs a work with its sections as a ReactiveUI object; assigning a different Work raises a
 * property-change notification, whereas replacing Sections does not notify subscribers.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;
using System.Collections.Generic;

namespace rallezo.Services.Integrations.Models
{
    public class FoundWorkModel : ReactiveObject
    {
        public FoundWorkModel(WorkModel work, IEnumerable<SectionModel> sections)
        {
            _work = work;
            Sections = sections;
        }

        private WorkModel _work;
        public WorkModel Work
        {
            get => _work;
            set => this.RaiseAndSetIfChanged(ref _work, value);
        }

        public IEnumerable<SectionModel> Sections { get; set; }
    }
}
