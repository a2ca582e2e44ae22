/*
 * Wraps a found work for the user interface with either its sections or a parsed instrumentation;
 * only Work raises change notifications, so replacing Sections goes unseen by bindings.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;

using ReactiveUI;

namespace rallezo.Services.Integrations.Models;

public class FoundWorkModel : ReactiveObject
{
    private WorkModel _work;

    public FoundWorkModel(WorkModel work, IEnumerable<SectionModel> sections)
    {
        _work = work;
        Sections = sections;
    }

    /// <summary>
    /// Results built from an instrumentation start with an empty section list.
    /// </summary>
    public FoundWorkModel(WorkModel work, Instrumentation structure) : this(work, [])
    {
        Structure = structure;
    }

    /// <summary>
    /// The instrumentation the match produced, if any.
    /// </summary>
    public Instrumentation? Structure { get; }

    public WorkModel Work
    {
        get => _work;
        set => this.RaiseAndSetIfChanged(ref _work, value);
    }

    public IEnumerable<SectionModel> Sections { get; set; }
}
