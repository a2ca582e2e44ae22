using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Persistence;

/// <summary>
/// A loaded parsing scheme, and whether it uses the separator settings.
/// </summary>
public sealed record LoadedParsingScheme(ParsingSchemeDefinition Scheme, bool UsesSeparatorSettings);

/// <summary>
/// The separator and bracket sets of a parsing scheme.
/// </summary>
public sealed record SchemePunctuation(
    IReadOnlyList<string> PrimarySeparators,
    IReadOnlyList<string> SecondarySeparators,
    IReadOnlyList<string> TertiarySeparators,
    IReadOnlyList<string> LeftBrackets,
    IReadOnlyList<string> RightBrackets);
