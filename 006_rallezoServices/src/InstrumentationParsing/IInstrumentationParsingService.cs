/*
 * Converts between an instrumentation string and sections; parsing fills the collection the caller
 * passes in, and Initialise is a separate setup call.
 */
using rallezo.Services.InstrumentsAndSections.Models;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace rallezo.Services.InstrumentationParsing;
public interface IInstrumentationParsingService
{
    string BuildInstrumentationString(ObservableCollection<SectionModel> Sections);
    Task BuildSectionsList(string instrumentation, ObservableCollection<SectionModel> Sections);
    void Initialise();
}
