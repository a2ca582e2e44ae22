using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing;

/// <summary>One row segment a template element feeds, for the per-element "see sections" hints.</summary>
public sealed record ShorthandSlot(
    int Index,
    Guid SourceSectionId,
    int SegmentIndex,
    int Position,
    SegmentKind Kind,
    LocatorKind Locator,
    int GroupIndex);

/// <summary>One entry of the built-in shorthand catalogue (blueprint: Built-in shorthand catalogue).</summary>
public sealed record CatalogueShorthand(
    string Key,
    string Name,
    string Example,
    bool IsChoosable,
    bool UsesSeparatorSettings,
    Guid EnsembleId,
    Func<ParsingSchemeDefinition> Create)
{
    /// <summary>The template elements, derived by walking the definition itself (DEC-BT07).</summary>
    public IReadOnlyList<ShorthandSlot> Slots => ShorthandCatalogue.SlotsOf(Create());
}

/// <summary>
/// The built-in shorthands an ensemble can take its instrumentation notation from.
/// </summary>
public static class ShorthandCatalogue
{
    public static IReadOnlyList<CatalogueShorthand> All { get; } =
    [
        new("daniels-orchestra", BuiltInSchemes.DanielsOrchestraScheme.Name, "2 2 2 2 - 4 3 3 1 - Timp+2 - hp - str",
            true, true, rallezo.Domain.Entities.BuiltInEnsembles.SymphonyOrchestraId,
            () => BuiltInSchemes.DanielsOrchestraScheme.Create()),
        new("chinese-orchestra", BuiltInSchemes.ChineseOrchestraScheme.Name, "121.211.1111.0110 - 22442 - Timp+4 - 86442",
            true, false, Ensembles.BuiltIn.ChineseOrchestra.EnsembleId,
            BuiltInSchemes.ChineseOrchestraScheme.Create),
    ];

    /// <summary>The shorthands offered to choose from.</summary>
    public static IEnumerable<CatalogueShorthand> Choosable => All.Where(s => s.IsChoosable);

    /// <summary>The shorthand with the key, or null for no key or an unknown one.</summary>
    public static CatalogueShorthand? Find(string? key) =>
        key is null ? null : All.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// One slot per target of each segment, numbered in document order.
    /// </summary>
    public static IReadOnlyList<ShorthandSlot> SlotsOf(ParsingSchemeDefinition definition)
    {
        var slots = new List<ShorthandSlot>();
        for (var segmentIndex = 0; segmentIndex < definition.Segments.Count; segmentIndex++)
        {
            var segment = definition.Segments[segmentIndex];
            for (var position = 0; position < segment.Targets.Count; position++)
            {
                slots.Add(new ShorthandSlot(slots.Count, segment.Targets[position], segmentIndex, position,
                    segment.Kind, segment.Locator.Kind, segment.Locator.GroupIndex));
            }
        }

        return slots;
    }
}
