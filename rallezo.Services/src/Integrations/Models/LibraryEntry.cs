using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.Integrations.Models;

/// <summary>
/// One line of a library catalogue's instrumentation, before it is matched to the ensemble's
/// sections.
/// </summary>
/// <param name="Name">The instrument or section the line names, if any.</param>
/// <param name="Number">How many players, when the line says.</param>
/// <param name="Detail">The line's instruments as written, such as "fl.picc".</param>
/// <param name="Role">The role section the line belongs to, whatever it names.</param>
/// <param name="IsExtra">Whether the line goes to the Extra section.</param>
/// <param name="IsOptional">Whether the line is dropped when the ensemble has no section for it.</param>
/// <param name="Players">The players, when the catalogue lists them itself.</param>
public sealed record LibraryEntry(
    string? Name,
    int? Number = null,
    string? Detail = null,
    SectionRole? Role = null,
    bool IsExtra = false,
    bool IsOptional = false,
    IReadOnlyList<PlayerSpec>? Players = null);
