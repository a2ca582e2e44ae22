using System;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Settings.Instrumentation;

/// <summary>
/// The editor's contract with its host's loaded ensembles.
/// </summary>
public interface IQuickInstrumentationEditing
{
    /// <summary>
    /// Loads an ensemble for editing.
    /// </summary>
    Task<QuickInstrumentationEnsemble> LoadEnsembleAsync(Guid ensembleId);

    /// <summary>
    /// Builds an editor over the structure
    /// </summary>
    Task<QuickInstrumentationEditorViewModel> CreateEditorAsync(Guid ensembleId, Services.InstrumentationParsing.Model.Instrumentation structure, string text = "");
}
