using System.Globalization;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>
/// Turns sections' part specs into numbered players.
/// </summary>
public interface IPlayerBuilder
{
    /// <summary>Builds the players of all the given sections and numbers them per orchestra.</summary>
    IReadOnlyList<PlayerModel> Build(IEnumerable<SectionModel> sections,
        PlayerBuildSettings settings, int orchestraStartNumber, CultureInfo culture);
}
