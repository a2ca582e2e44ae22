using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Doubling;

/// <summary>
/// A customer's doubling notation: how written instruments map to player
/// positions, in both directions.
/// </summary>
public interface IDoublingStyle
{
    /// <summary>Reads a doubled string into player positions.</summary>
    IReadOnlyList<PlayerSpec> Parse(string text);

    /// <summary>Writes player positions back as the doubled string.</summary>
    string Format(IReadOnlyList<PlayerSpec> players);

    /// <summary>How many players a written string asks for. The default counts "."-separated players.</summary>
    int CountPlayers(string text) => text.Split('.').Length;

    /// <summary>
    /// The bracket a sheet prints before a player's words; none by default.
    /// </summary>
    string? PreferredLeftBracket => null;

    /// <summary>The bracket a sheet prints after a player's words; none by default.</summary>
    string? PreferredRightBracket => null;

    /// <summary>
    /// Why <paramref name="text"/> is not a valid doubling string, or null
    /// when it is fine.
    /// </summary>
    string? GetProblem(string text) => null;
}
