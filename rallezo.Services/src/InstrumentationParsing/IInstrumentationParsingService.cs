/*
 * Converts between an instrumentation string and sections; parsing fills the collection the caller
 * passes in, and Initialise is a separate setup call.
 */
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace rallezo.Services.InstrumentationParsing;
public interface IInstrumentationParsingService
{
    string BuildInstrumentationString(ObservableCollection<SectionModel> Sections);
    Task BuildSectionsList(string instrumentation, ObservableCollection<SectionModel> Sections);
    void Initialise(Guid? ensembleId = null, PartDesignationWords? designations = null, string? overdubAbbreviation = null);
    /// <summary>Whether the ensemble writes its instrumentation as text at all.</summary>
    Task<bool> HasTextNotationAsync();
    /// <summary>The instrumentation the text gives, or null when it is blank or can't be read.</summary>
    Task<Instrumentation?> ParseAsync(string instrumentation);
    void ApplyTo(Instrumentation instrumentation, ObservableCollection<SectionModel> sections);
    Task<string> FormatAsync(Instrumentation instrumentation);
}
