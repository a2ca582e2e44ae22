using System.Text.Json;
using System.Text.Json.Serialization;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Segments;

namespace rallezo.Services.InstrumentationParsing.Persistence;

/// <summary>
/// Converts parsing schemes between their stored rows and the engine's definitions, and an
/// ensemble's shorthand matches to and from their stored text.
/// </summary>
/// <remarks>
/// A segment row keeps its kind and doubling style by name, its targets as comma-separated ids,
/// and its locator and options as JSON; the options' type follows from the kind.
/// </remarks>
public static class InstrumentationParsingSchemeMapper
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The engine's definition of a stored scheme, its segments in their order.</summary>
    public static ParsingSchemeDefinition ToEngine(this InstrumentationParsingScheme scheme) => new(
        scheme.Name,
        scheme.PrimarySeparators,
        scheme.SecondarySeparators,
        scheme.TertiarySeparators,
        scheme.LeftBrackets,
        scheme.RightBrackets,
        scheme.Segments.OrderBy(s => s.Order).Select(ToEngine).ToArray());

    /// <summary>
    /// The stored rows of a definition, with the given ids for the scheme and, in order, its
    /// segments.
    /// </summary>
    public static InstrumentationParsingScheme ToEntity(
        ParsingSchemeDefinition definition, Guid schemeId, IReadOnlyList<Guid> segmentIds, Guid ensembleId)
    {
        var scheme = new InstrumentationParsingScheme
        {
            Id = schemeId,
            EnsembleId = ensembleId,
            Name = definition.Name,
            PrimarySeparators = [.. definition.PrimarySeparators],
            SecondarySeparators = [.. definition.SecondarySeparators],
            TertiarySeparators = [.. definition.TertiarySeparators],
            LeftBrackets = [.. definition.LeftBrackets],
            RightBrackets = [.. definition.RightBrackets],
        };
        for (var i = 0; i < definition.Segments.Count; i++)
        {
            var segment = definition.Segments[i];
            scheme.Segments.Add(new InstrumentationParsingSegment
            {
                Id = segmentIds[i],
                SchemeId = schemeId,
                Order = i,
                Kind = segment.Kind.ToString(),
                Locator = JsonSerializer.Serialize(segment.Locator, Json),
                Targets = string.Join(",", segment.Targets),
                Options = segment.Options is null ? null : JsonSerializer.Serialize(segment.Options, segment.Options.GetType(), Json),
                DoublingStyle = segment.DoublingStyle?.ToString(),
            });
        }

        return scheme;
    }

    /// <summary>The matched section ids in slot order, as stored on an ensemble.</summary>
    public static string SerializeMatches(IReadOnlyList<Guid> matches) => string.Join(",", matches);

    /// <summary>
    /// The matched section ids in slot order; an entry that is not an id reads as
    /// <see cref="Guid.Empty"/>, an unmatched slot.
    /// </summary>
    public static IReadOnlyList<Guid> DeserializeMatches(string? matches) =>
        string.IsNullOrWhiteSpace(matches)
            ? []
            : matches.Split(',').Select(m => Guid.TryParse(m, out var id) ? id : Guid.Empty).ToArray();

    private static ParsingSegmentDefinition ToEngine(InstrumentationParsingSegment segment)
    {
        var kind = Enum.Parse<SegmentKind>(segment.Kind);
        return new ParsingSegmentDefinition(
            kind,
            JsonSerializer.Deserialize<SegmentLocator>(segment.Locator, Json)
                ?? throw new InvalidOperationException($"Segment {segment.Id} has no locator."),
            segment.Targets.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Guid.Parse).ToArray(),
            string.IsNullOrWhiteSpace(segment.Options) || OptionsType(kind) is not { } type
                ? null
                : (SegmentOptions?)JsonSerializer.Deserialize(segment.Options, type, Json),
            string.IsNullOrWhiteSpace(segment.DoublingStyle) ? null : Enum.Parse<DoublingStyleKind>(segment.DoublingStyle));
    }

    private static Type? OptionsType(SegmentKind kind) => kind switch
    {
        SegmentKind.InstrumentList => typeof(InstrumentListOptions),
        SegmentKind.CountedKeyword => typeof(CountedKeywordOptions),
        SegmentKind.CompoundPattern => typeof(CompoundPatternOptions),
        SegmentKind.StringsVector => typeof(StringsVectorOptions),
        SegmentKind.Regex => typeof(RegexSegmentOptions),
        SegmentKind.DigitVector => typeof(DigitVectorOptions),
        _ => null,
    };
}
