using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// One known filename token: its key, what it's for, and how to resolve it.
/// </summary>
public sealed record FileNameToken(
    string Key,
    FileNameTokenCategory Category,
    Func<WorkModel, PlayerModel, FileNameNumberStyles, string?> Resolve);
